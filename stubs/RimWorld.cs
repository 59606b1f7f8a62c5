// Stand-in for RimWorld (RimWorld namespace): the beam and the comps that the mod uses.
using System.Linq;
using Verse;

namespace RimWorld
{
    public class OrbitalStrike : ThingWithComps
    {
        public int duration;
        private int startTick;

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            startTick = Find.TickManager.TicksGame;
            base.SpawnSetup(map, respawningAfterLoad);
        }

        public override void Tick()
        {
            base.Tick();
            if (Find.TickManager.TicksGame - startTick >= duration) Destroy();
        }
    }

    public class PowerBeam : OrbitalStrike
    {
        public override void Tick()
        {
            base.Tick();
            if (!Destroyed) StartRandomFireAndDoFlameDamage();
        }

        /// <summary>
        /// In this stub, each other thing on the beam's own cell loses 1 hit point per call and
        /// nothing burns, unlike RimWorld, which starts fires and deals flame damage to things
        /// around the beam.
        /// </summary>
        private void StartRandomFireAndDoFlameDamage()
        {
            foreach (var t in Map.thingGrid.ThingsListAtFast(Position).Where(t => t != this)) t.HitPoints -= 1;
        }
    }

    public static class ThingDefOf
    {
        public static readonly ThingDef PowerBeam = new ThingDef
        {
            defName = "PowerBeam",
            thingClass = typeof(PowerBeam),
            comps = { new CompProperties { compClass = typeof(CompOrbitalBeam) }, new CompProperties { compClass = typeof(CompAffectsSky) }, new CompProperties { compClass = typeof(CompCameraShaker) } },
        };
    }

    public class CompOrbitalBeam : ThingComp
    {
        private int startTick, totalDuration;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            startTick = Find.TickManager.TicksGame;
            totalDuration = ((OrbitalStrike)parent).duration;
        }
    }

    public class CompAffectsSky : ThingComp
    {
        private int autoAnimationStartTick, fadeInDuration = 30, holdDuration, fadeOutDuration = 60;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            autoAnimationStartTick = Find.TickManager.TicksGame;
            holdDuration = ((OrbitalStrike)parent).duration - fadeInDuration - fadeOutDuration;
        }
    }

    public class CompCameraShaker : ThingComp
    {
        public int shakes;
        /// <summary>
        /// This stub only counts its ticks, unlike RimWorld, whose CompTick shakes the camera.
        /// </summary>
        public override void CompTick() => shakes++;
    }

    public class CompProperties_Power : CompProperties
    {
        public float basePowerConsumption;
        public float PowerConsumption => basePowerConsumption;
    }

    public class CompPowerTrader : ThingComp
    {
        public CompProperties_Power Props => (CompProperties_Power)props;
        public bool PowerOn { get; set; }
        public float PowerOutput { get; set; }
        public override void PostSpawnSetup(bool respawningAfterLoad) => SetUpPowerVars();
        public virtual void SetUpPowerVars() => PowerOutput = -Props.PowerConsumption;

        public override void ReceiveCompSignal(string signal)
        {
            if (signal == "FlickedOff" || signal == "Breakdown") PowerOn = false;
        }
    }

    public class CompPowerPlant : CompPowerTrader { }

    public class CompProperties_Flickable : CompProperties
    {
        public CompProperties_Flickable() { compClass = typeof(CompFlickable); }
    }

    public class CompFlickable : ThingComp
    {
        private bool switchOn = true;

        public bool SwitchIsOn
        {
            get => switchOn;
            set
            {
                if (switchOn == value) return;
                switchOn = value;
                parent.BroadcastCompSignal(value ? "FlickedOn" : "FlickedOff");
            }
        }
    }

    public class CompProperties_Breakdownable : CompProperties
    {
        public CompProperties_Breakdownable() { compClass = typeof(CompBreakdownable); }
    }

    public class CompBreakdownable : ThingComp
    {
        public bool BrokenDown { get; private set; }

        public void DoBreakdown()
        {
            BrokenDown = true;
            parent.BroadcastCompSignal("Breakdown");
        }
    }

    public static class ThingUtility
    {
        public static bool IsBrokenDown(this Thing t) => (t as ThingWithComps)?.GetComp<CompBreakdownable>()?.BrokenDown == true;
        public static bool WantsToBeOn(this Thing t) => (t as ThingWithComps)?.GetComp<CompFlickable>()?.SwitchIsOn != false;
    }
}
