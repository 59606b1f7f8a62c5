/*
 * Runs a console walkthrough of the mod on one map. It loads the mod's defs, places a dish with a
 * beam on it and a second beam beside a rock, then ends a beam in four ways: flick off, breakdown,
 * despawn and beam lost. After each step it prints power, beam state, hit points, shake count and
 * the inspect string. All steps share one tick counter, so the printed ticks add up. For the
 * despawn case, the dish data saved before release is loaded into a fresh dish and saved again.
 */
using System;
using System.IO;
using RimWorld;
using Verse;

static class Program
{
    /// <summary>
    /// Constructing the map adds it to Find.Maps, which is how DoSingleTick reaches the things
    /// spawned on it.
    /// </summary>
    static readonly Map map = new Map();
    static ThingDef dishDef;
    static int TicksGame => Find.TickManager.TicksGame;

    static void Main()
    {
        // Goes four directory levels up from the build output to the mod root. The indexer throws
        // if no def has this name.
        dishDef = LoadedModManager.LoadMod(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."))["OrbitalAbsorptionDish"];
        var dish = Dish(0);
        Show("dish without beam", dish);
        var rock = Spawn(new ThingDef(), 10);
        var beam = Beam(0);
        var beside = Beam(10);
        // The 250 ticks exceed the beam's 200-tick duration, so the beam beside the dish has ended
        // by the time this prints.
        Tick(250);
        Show("beam on dish, 250 ticks (duration 200)", dish, beam);
        Console.WriteLine($"beside: beam ended {beside.Destroyed}, rock HP {rock.HitPoints}, shakes {beside.GetComp<CompCameraShaker>().shakes}");

        var x = 20;
        foreach (var (name, release) in new (string, Action<Building, PowerBeam>)[]
        {
            ("flick off", (d, b) => d.GetComp<CompFlickable>().SwitchIsOn = false),
            ("breakdown", (d, b) => d.GetComp<CompBreakdownable>().DoBreakdown()),
            ("despawn", (d, b) => d.DeSpawn()),
            ("beam lost", (d, b) => { b.DeSpawn(); GenSpawn.Spawn(b, new IntVec3(b.Position.x + 5, 0, 0), map); Tick(1); }),
        })
        {
            x += 10;
            // Flick off reuses the first dish and beam at x=0. Each other case gets a new pair
            // further right: x runs 40, 50, 60 for breakdown, despawn and beam lost.
            var d = name == "flick off" ? dish : Dish(x);
            var b = name == "flick off" ? beam : Beam(x);
            Tick(10);
            // Saving happens before release, while the dish still tracks its beam.
            var saved = Scribe.Save(d.ExposeData);
            release(d, b);
            var now = TicksGame;
            while (!b.Destroyed) Tick(1);
            // After the wait loop, TicksGame is the tick the beam died on. This extra tick lets
            // the dish update its output, so the printed end tick is TicksGame - 1.
            Tick(1);
            Show($"{name} at tick {now}: beam ended at tick {TicksGame - 1}", d, b);
            if (name != "despawn") continue;
            var loaded = (Building)ThingMaker.MakeThing(dishDef);
            Scribe.Load(saved, loaded.ExposeData);
            Console.WriteLine($"  saved {saved}, loaded and saved again {Scribe.Save(loaded.ExposeData)}");
        }
    }

    static Thing Spawn(ThingDef def, int x) => GenSpawn.Spawn(ThingMaker.MakeThing(def), new IntVec3(x, 0, 0), map);

    static Building Dish(int x) => (Building)Spawn(dishDef, x);

    static PowerBeam Beam(int x)
    {
        // The duration must be set before spawning because OrbitalStrike and its comps read it in
        // SpawnSetup. Left at 0, the beam would die on its first tick.
        var beam = (PowerBeam)ThingMaker.MakeThing(ThingDefOf.PowerBeam);
        beam.duration = 200;
        return (PowerBeam)GenSpawn.Spawn(beam, new IntVec3(x, 0, 0), map);
    }

    static void Tick(int n)
    {
        for (int i = 0; i < n; i++) Find.TickManager.DoSingleTick();
    }

    static void Show(string what, Building dish, PowerBeam beam = null)
    {
        var power = dish.GetComp<CompPowerTrader>();
        Console.WriteLine($"[{TicksGame}] {what}: {power.PowerOutput} W, PowerOn {power.PowerOn}, beam alive {beam?.Spawned ?? false}, dish HP {dish.HitPoints}, shakes {beam?.GetComp<CompCameraShaker>().shakes ?? 0}, inspect: {dish.GetInspectString()}");
    }
}
