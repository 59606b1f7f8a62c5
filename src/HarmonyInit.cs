/*
 * Applies every Harmony patch in this assembly once, when the game runs static startup
 * constructors.
 */
using HarmonyLib;
using Verse;

namespace OrbitalAbsorptionDish
{
    [StaticConstructorOnStartup]
    public static class HarmonyInit
    {
        static HarmonyInit()
        {
            new Harmony("RaldeRix.OrbitalAbsorptionDish").PatchAll();
        }
    }
}
