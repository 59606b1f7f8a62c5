/*
 * Tests the dish's effect on orbital power beams. They check that the mod's patches are in place,
 * that a captured beam stays with a 25000 W output, and that each way of release ends the beam 120
 * ticks later. They also check that fire and shaking stop only on a working dish, and cover the
 * inspect string and the save and load round trip. The def is loaded once, and each test builds
 * its own map. The tick counter and Find.Maps are static and shared by all tests, so tests measure
 * ticks relative to Now.
 */
using System;
using System.IO;
using HarmonyLib;
using OrbitalAbsorptionDish;
using RimWorld;
using Verse;
using Xunit;

public class DishTests
{
    static readonly ThingDef DishDef = LoadedModManager.LoadMod(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."))["OrbitalAbsorptionDish"];
    readonly Map map = new Map();
    static int Now => Find.TickManager.TicksGame;

    Building Dish(int x = 0, Action<Building> before = null)
    {
        var dish = (Building)ThingMaker.MakeThing(DishDef);
        before?.Invoke(dish);
        return (Building)GenSpawn.Spawn(dish, new IntVec3(x, 0, 0), map);
    }

    PowerBeam Beam(int x)
    {
        var beam = (PowerBeam)ThingMaker.MakeThing(ThingDefOf.PowerBeam);
        beam.duration = 200;
        return (PowerBeam)GenSpawn.Spawn(beam, new IntVec3(x, 0, 0), map);
    }

    static void Tick(int n = 1)
    {
        for (int i = 0; i < n; i++) Find.TickManager.DoSingleTick();
    }

    /// <summary>
    /// Reads a private field by name from the object's runtime type. A wrong name leaves
    /// AccessTools returning null, and GetValue then throws.
    /// </summary>
    static T Field<T>(object o, string name) => (T)AccessTools.Field(o.GetType(), name).GetValue(o);
    static CompPowerTrader Power(Building dish) => dish.GetComp<CompPowerTrader>();

    [Fact]
    public void ModLoadAppliesBothPatches()
    {
        // Each patched method must carry a prefix registered under the mod's Harmony id.
        // GetPatchInfo gives null for an unpatched method, which fails the test.
        foreach (var m in new[] { AccessTools.Method(typeof(PowerBeam), "StartRandomFireAndDoFlameDamage"), AccessTools.Method(typeof(CompCameraShaker), "CompTick") })
            Assert.Contains(Harmony.GetPatchInfo(m).Prefixes, p => p.owner == "RaldeRix.OrbitalAbsorptionDish");
    }

    [Fact]
    public void CaptureKeepsBeamAndOutputs25000W()
    {
        var dish = Dish();
        Tick();
        Assert.True(Power(dish).PowerOn);
        Assert.Equal(0f, Power(dish).PowerOutput);
        // The asserts show that a beam at x=8 lies off the dish and changes nothing, while one at
        // x=3 is captured.
        Beam(8);
        Tick();
        Assert.Equal(0f, Power(dish).PowerOutput);
        var beam = Beam(3);
        Tick(250);
        Assert.True(beam.Spawned);
        // A captured beam is stretched to int.MaxValue. The asserted sky hold equals int.MaxValue
        // / 2 in integer division: 2147483647 / 2 = 1073741823.
        Assert.Equal(int.MaxValue, beam.duration);
        Assert.Equal(int.MaxValue, Field<int>(beam.GetComp<CompOrbitalBeam>(), "totalDuration"));
        Assert.Equal(1073741823, Field<int>(beam.GetComp<CompAffectsSky>(), "holdDuration"));
        Assert.Equal(25000f, Power(dish).PowerOutput);
    }

    [Fact]
    public void FlickOffEndsBeamAndSky120TicksLater()
    {
        var dish = Dish();
        var beam = Beam(0);
        Tick(300);
        dish.GetComp<CompFlickable>().SwitchIsOn = false;
        // After flick-off, both comps' end ticks must be exactly 120 ticks away. The sky's end is
        // its start plus fade-in, hold and fade-out; the orbital comp's end is start plus total
        // duration.
        var end = Now + 120;
        var sky = beam.GetComp<CompAffectsSky>();
        Assert.Equal(end, Field<int>(sky, "autoAnimationStartTick") + Field<int>(sky, "fadeInDuration") + Field<int>(sky, "holdDuration") + Field<int>(sky, "fadeOutDuration"));
        var orbital = beam.GetComp<CompOrbitalBeam>();
        Assert.Equal(end, Field<int>(orbital, "startTick") + Field<int>(orbital, "totalDuration"));
        // The beam survives 119 ticks and dies on the 120th, when OrbitalStrike's elapsed ticks
        // reach its duration.
        Tick(119);
        Assert.True(beam.Spawned);
        Tick();
        Assert.True(beam.Destroyed);
        // The dish drops to 0 W only on the tick after the beam is destroyed.
        Tick();
        Assert.Equal(0f, Power(dish).PowerOutput);
    }

    [Theory]
    [InlineData("breakdown")]
    [InlineData("despawn")]
    [InlineData("beam lost")]
    public void OtherReleasesEndBeam120TicksLater(string how)
    {
        var dish = Dish();
        var beam = Beam(1);
        Tick(10);
        if (how == "breakdown") dish.GetComp<CompBreakdownable>().DoBreakdown();
        if (how == "despawn") dish.DeSpawn();
        // Moving the beam to x=50 takes it off the dish. The extra tick lets the dish notice the
        // loss before the 120 ticks are counted.
        if (how == "beam lost") { beam.DeSpawn(); GenSpawn.Spawn(beam, new IntVec3(50, 0, 0), map); Tick(); }
        var end = Now + 120;
        while (!beam.Destroyed) Tick();
        // The loop stops on the tick the beam is destroyed, which must be exactly the release tick
        // plus 120.
        Assert.Equal(end, Now);
    }

    [Fact]
    public void NoFireAndNoShakeOnAbsorbingDish()
    {
        var dish = Dish();
        var onDish = Beam(0);
        // A bare ThingDef makes a plain Thing, so the rock under the control beam shows flame
        // damage.
        var rock = GenSpawn.Spawn(ThingMaker.MakeThing(new ThingDef()), new IntVec3(10, 0, 0), map);
        var beside = Beam(10);
        Tick(50);
        Assert.Equal(1000, dish.HitPoints);
        Assert.Equal(0, onDish.GetComp<CompCameraShaker>().shakes);
        // The beam beside the dish must still burn and shake, so the patches affect only a beam on
        // an absorbing dish.
        Assert.True(rock.HitPoints < 1000);
        Assert.True(beside.GetComp<CompCameraShaker>().shakes > 0);
    }

    [Fact]
    public void DishOffOrBrokenDoesNotAbsorb()
    {
        var off = Dish(0, d => d.GetComp<CompFlickable>().SwitchIsOn = false);
        var broken = Dish(10, d => d.GetComp<CompBreakdownable>().DoBreakdown());
        // A plain Building with no dish comps is a third control that must not absorb.
        var plain = (Building)GenSpawn.Spawn(ThingMaker.MakeThing(new ThingDef { thingClass = typeof(Building) }), new IntVec3(20, 0, 0), map);
        var beams = new[] { Beam(0), Beam(10), Beam(20) };
        Tick(5);
        Assert.False(Power(off).PowerOn || Power(broken).PowerOn);
        foreach (var b in new[] { off, broken, plain }) Assert.True(b.HitPoints < 1000);
        foreach (var b in beams) Assert.True(b.GetComp<CompCameraShaker>().shakes > 0);
        var despawned = (PowerBeam)ThingMaker.MakeThing(ThingDefOf.PowerBeam);
        // For a beam that was never spawned, both prefixes must return true so the original
        // methods run.
        Assert.True(PowerBeam_StartRandomFireAndDoFlameDamage_Patch.Prefix(despawned));
        Assert.True(CompCameraShaker_CompTick_Patch.Prefix(despawned.GetComp<CompCameraShaker>()));
    }

    [Fact]
    public void InspectStringShowsBeamState()
    {
        var dish = Dish();
        // The expected text changes with no beam, with a locked beam at 25000 W, and is empty once
        // the dish is despawned.
        Assert.Equal("未检测到轨道能量束", dish.GetInspectString());
        Beam(0);
        Tick();
        Assert.Equal("轨道能量束锁定中：25000 W", dish.GetInspectString());
        dish.DeSpawn();
        Assert.Equal("", dish.GetInspectString());
    }

    [Fact]
    public void SaveAndLoadKeepBothValues()
    {
        var dish = Dish();
        Beam(0);
        Tick();
        var saved = Scribe.Save(dish.ExposeData);
        var loaded = (Building)ThingMaker.MakeThing(DishDef);
        Scribe.Load(saved, loaded.ExposeData);
        var comp = loaded.GetComp<CompPowerPlant_OrbitalAbsorption>();
        // One tick of capture sets efficiency to 1 and the tracking flag to true. Both must
        // survive the save into a freshly made dish.
        Assert.Equal(1f, Field<float>(comp, "currentEfficiency"));
        Assert.True(Field<bool>(comp, "wasTrackingLastTick"));
    }
}
