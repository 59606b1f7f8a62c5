/*
 * Turns a building into a power plant that captures orbital power beams landing on its cells. Each
 * tick the comp scans its footprint for a live PowerBeam. On first capture it stretches the beam's
 * private durations through reflection so the beam stays, and while a beam is present it outputs a
 * fixed wattage. When the beam is lost, or the dish despawns, breaks down or is flicked off, it
 * rewrites those durations so the beam ends shortly after. Two Harmony prefixes ask PatchHelper
 * whether a beam stands on an absorbing dish, and if so suppress its fire damage and camera shake.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace OrbitalAbsorptionDish
{
    internal static class PatchHelper
    {
        // Lets all patches check whether a target beam is currently being absorbed by any active dish on the map.
        public static bool BeamOnActiveDish(PowerBeam beam)
        {
            var map = beam.Map;
            // A despawned beam has no map, so it counts as not absorbed and the original methods
            // run.
            if (map == null) return false;

            var pos = beam.Position;
            // Scans every thing on the map on each call, so cost grows with the map's thing count.
            foreach (var t in map.listerThings.AllThings)
            {
                if (!(t is Building b) || b.Destroyed) continue;
                
                var c = b.GetComp<CompPowerPlant_OrbitalAbsorption>();
                if (c == null) continue;

                // IsAbsorbing checks only the dish's own state, not whether it has captured this
                // beam.
                if (!c.IsAbsorbing) continue;

                if (b.OccupiedRect().Contains(pos)) return true;
            }
            return false;
        }
    }

    #region Patches

    [HarmonyPatch(typeof(PowerBeam), "StartRandomFireAndDoFlameDamage")]
    public static class PowerBeam_StartRandomFireAndDoFlameDamage_Patch
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips the original method, so a beam over an
        /// absorbing dish starts no fires and does no flame damage.
        /// </summary>
        public static bool Prefix(PowerBeam __instance)
        {
            if (PatchHelper.BeamOnActiveDish(__instance)) return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(CompCameraShaker), "CompTick")]
    public static class CompCameraShaker_CompTick_Patch
    {
        public static bool Prefix(CompCameraShaker __instance)
        {
            // Patches every camera shaker; only those whose parent is a PowerBeam on an absorbing
            // dish are silenced.
            if (__instance.parent is PowerBeam beam && PatchHelper.BeamOnActiveDish(beam)) return false;
            return true;
        }
    }

    #endregion

    public class CompPowerPlant_OrbitalAbsorption : CompPowerPlant
    {
        private const float MaxPowerOutput = 25000f;
        private const int SafeExtinguishTicks = 120;
        private const bool EnableDebugLog = false;

        private static void Dbg(string msg)
        {
            // EnableDebugLog is a constant false, so Dbg writes nothing.
            if (EnableDebugLog) Log.Message($"[OrbitalDish][Debug] {msg}");
        }

        /// <summary>
        /// Edge detector: the beam is made permanent only on a false-to-true change and released
        /// only on true-to-false.
        /// </summary>
        private bool wasTrackingLastTick = false;
        public bool IsAbsorbing => this.parent.Spawned && !this.parent.IsBrokenDown() && (!(this.parent.GetComp<CompFlickable>() is { } c) || c.SwitchIsOn);

        private PowerBeam trackedBeam;
        private float currentEfficiency = 0f;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            // Switches the plant on at spawn only for a negative PowerConsumption, and only if the
            // building is not broken down and wants to be on.
            if (this.Props.PowerConsumption < 0f && !this.parent.IsBrokenDown() && this.parent.WantsToBeOn())
            {
                base.PowerOn = true;
            }
        }

        public override void CompTick()
        {
            base.CompTick();

            // This check comes first because FindBeamOnDish reads parent.Map, which needs the dish
            // spawned.
            if (!this.parent.Spawned || this.parent.IsBrokenDown())
            {
                if (wasTrackingLastTick) SafelyExtinguishBeam();
                trackedBeam = null;
                base.PowerOutput = 0f;
                wasTrackingLastTick = false;
                return;
            }

            var foundBeam = FindBeamOnDish();

            if (foundBeam != null && !foundBeam.Destroyed)
            {
                // WE HAVE A VALID, FRESH, LIVE BEAM OBJECT.
                if (!wasTrackingLastTick)
                {
                    Dbg($"ACQUIRED beam at {foundBeam.Position}");
                    MakeBeamPermanent(foundBeam);
                }
                trackedBeam = foundBeam;
                currentEfficiency = 1.0f;
                // Output is always the fixed MaxPowerOutput while a beam is present.
                base.PowerOutput = MaxPowerOutput;
                wasTrackingLastTick = true;
            }
            else
            {
                // NO VALID BEAM WAS FOUND THIS TICK.
                if (wasTrackingLastTick)
                {
                    Dbg("LOST beam.");
                    // Uses the previous tick's trackedBeam, so it must run before trackedBeam is
                    // cleared below.
                    SafelyExtinguishBeam();
                }
                trackedBeam = null;
                currentEfficiency = 0f;
                base.PowerOutput = 0f;
                wasTrackingLastTick = false;
            }
        }

        private PowerBeam FindBeamOnDish()
        {
            // Checks the dish's cells and finds any PowerBeam object within them.
            // The first live beam in rectangle order wins; any other beams on the dish are
            // ignored.
            foreach (var cell in this.parent.OccupiedRect())
            {
                var thingsInCell = this.parent.Map.thingGrid.ThingsListAtFast(cell);
                for (int i = 0; i < thingsInCell.Count; i++)
                {
                    if (thingsInCell[i] is PowerBeam beam && !beam.Destroyed)
                    {
                        return beam; // Return the first valid beam found in our area.
                    }
                }
            }
            return null; // No beam found in any cell of our dish.
        }
        
        private void MakeBeamPermanent(PowerBeam beam)
        {
            // Any reflection or cast failure is logged as a warning so the tick continues; fields
            // whose FieldInfo is null are skipped.
            try
            {
                beam.duration = int.MaxValue;
                var compOrbital = beam.GetComp<CompOrbitalBeam>();
                if (compOrbital != null && OrbitalBeamTotalDuration != null)
                {
                    OrbitalBeamTotalDuration.SetValue(compOrbital, int.MaxValue);
                }
                var compSky = beam.GetComp<CompAffectsSky>();
                if (compSky != null && AffectsSkyHoldDuration != null)
                {
                    AffectsSkyHoldDuration.SetValue(compSky, 1073741823);
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[OrbitalAbsorptionDish] Failed to make beam permanent: {ex.Message}");
            }
        }
        
        private void SafelyExtinguishBeam()
        {
            // After a first call clears trackedBeam, later calls from tick, signal or despawn
            // return here.
            if (trackedBeam == null || trackedBeam.Destroyed) return;

            try
            {
                var currentTick = Find.TickManager.TicksGame;
                var startTickField = typeof(OrbitalStrike).GetField("startTick", BindingFlags.NonPublic | BindingFlags.Instance);
                if (startTickField != null)
                {
                    var elapsed = currentTick - (int)startTickField.GetValue(trackedBeam);
                    // Example: start tick 1000, now 5000, elapsed 4000, so duration becomes 4120
                    // and the beam ends at tick 5120.
                    trackedBeam.duration = elapsed + SafeExtinguishTicks;
                }

                var compOrbital = trackedBeam.GetComp<CompOrbitalBeam>();
                if (compOrbital != null && OrbitalBeamTotalDuration != null && OrbitalBeamStartTick != null)
                {
                    var elapsed = currentTick - (int)OrbitalBeamStartTick.GetValue(compOrbital);
                    OrbitalBeamTotalDuration.SetValue(compOrbital, elapsed + SafeExtinguishTicks);
                }

                var compSky = trackedBeam.GetComp<CompAffectsSky>();
                if (compSky != null && AffectsSkyHoldDuration != null && AffectsSkyStartTick != null && AffectsSkyFadeIn != null && AffectsSkyFadeOut != null)
                {
                    var skyStartTick = (int)AffectsSkyStartTick.GetValue(compSky);
                    var fadeIn = (int)AffectsSkyFadeIn.GetValue(compSky);
                    var fadeOut = (int)AffectsSkyFadeOut.GetValue(compSky);
                    // Solves start + fadeIn + hold + fadeOut = now + 120. Example: start 1000,
                    // fadeIn 30, fadeOut 60, now 5000 gives hold 4030, and 1000 + 30 + 4030 + 60 =
                    // 5120, matching the beam's end.
                    var newHold = currentTick + SafeExtinguishTicks - skyStartTick - fadeIn - fadeOut;
                    AffectsSkyHoldDuration.SetValue(compSky, newHold);
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[OrbitalAbsorptionDish] Failed to safely extinguish beam: {ex.Message}");
            }
            // Cleared even after a logged failure, so the same beam is not released twice.
            trackedBeam = null;
        }

        public override void SetUpPowerVars()
        {
            base.SetUpPowerVars();
            // Zeroes the output the base set from props, so the dish produces nothing until a beam
            // is captured.
            base.PowerOutput = 0f;
        }

        public override void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish)
        {
            base.PostDeSpawn(map, mode);
            // CompTick stops once the dish is despawned, so the beam is released here.
            SafelyExtinguishBeam();
        }

        public override void ReceiveCompSignal(string signal)
        {
            base.ReceiveCompSignal(signal);
            if (signal == "FlickedOff" || signal == "Breakdown")
            {
                // Releases at once, but wasTrackingLastTick stays true, so a beam still found next
                // tick is not made permanent again and its shortened duration stands.
                SafelyExtinguishBeam();
            }
        }

        public override string CompInspectStringExtra()
        {
            string s = base.CompInspectStringExtra();
            // Adds one line with MaxPowerOutput while a live beam is tracked, another fixed line
            // when spawned without one, and nothing when unspawned.
            if (this.parent.Spawned && trackedBeam != null && !trackedBeam.Destroyed)
            {
                s += $"\n轨道能量束锁定中：{MaxPowerOutput} W";
            }
            else if (this.parent.Spawned)
            {
                s += "\n未检测到轨道能量束";
            }
            return s;
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            // trackedBeam is not saved; only these two values persist.
            Scribe_Values.Look(ref currentEfficiency, "currentEfficiency");
            Scribe_Values.Look(ref wasTrackingLastTick, "wasTrackingLastTick");
        }

        /// <summary>
        /// Private game fields are looked up by name once; GetField returns null for an absent
        /// field, and each use checks for null first.
        /// </summary>
        private static readonly FieldInfo OrbitalBeamTotalDuration = typeof(CompOrbitalBeam).GetField("totalDuration", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo OrbitalBeamStartTick = typeof(CompOrbitalBeam).GetField("startTick", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo AffectsSkyHoldDuration = typeof(CompAffectsSky).GetField("holdDuration", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo AffectsSkyStartTick = typeof(CompAffectsSky).GetField("autoAnimationStartTick", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo AffectsSkyFadeIn = typeof(CompAffectsSky).GetField("fadeInDuration", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo AffectsSkyFadeOut = typeof(CompAffectsSky).GetField("fadeOutDuration", BindingFlags.NonPublic | BindingFlags.Instance);
    }
}
