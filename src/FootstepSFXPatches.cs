/*
 * Mutes footsteps from the player's own rig while the mod reports the player as ragdolled, using a
 * Harmony prefix on FootstepSFX.PlayStep whose false return skips the original method.
 */
using UnityEngine;
using MelonLoader;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using HarmonyLib;

namespace UltimateRagdoll
{
    [HarmonyPatch(typeof(FootstepSFX))]
    public static class FootstepSFXPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch("PlayStep")]
        public static bool PlayStep(FootstepSFX __instance)
        {
            try
            {
                if (UltimateRagdollMod.IsPlayerRagdolled && Player.RigManager != null)
                {
                    if (__instance != null && __instance.transform != null)
                    {
                        // Comparing transform roots limits the skip to steps under the player
                        // rig's hierarchy, so other characters still make footstep sounds.
                        if (__instance.transform.root == Player.RigManager.transform.root)
                        {
                            return false; // Skip footstep sounds when ragdolled
                        }
                    }
                }
            }
            catch 
            {
                // Silent fail - don't spam logs for audio patches
            }
            // Exceptions thrown by the checks also end up here, so the step still plays.
            return true; // Allow footstep sounds when not ragdolled
        }
    }
}
