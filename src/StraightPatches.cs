using HarmonyLib;
using UnityEngine;

namespace OdinNeverMisses
{
    // The staff's shot is fired along the aim direction without spread, launch angle or gravity.
    [HarmonyPatch]
    internal static class StraightPatches
    {
        /// <summary>
        /// Set only between the staff check and the end of our burst; NoGravity reads it to pick
        /// out that burst's projectiles.
        /// </summary>
        private static bool s_launching;

        [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
        [HarmonyPrefix]
        private static void Steady(Attack __instance,
                                   Humanoid ___m_character,
                                   ItemDrop.ItemData ___m_weapon)
        {
            s_launching = false;

            try
            {
                if (!Casts.IsOurCast(___m_character, ___m_weapon))
                    return;

                // Without accuracy the projectile flies straight along aimDir.
                __instance.m_projectileAccuracy = 0f;
                __instance.m_projectileAccuracyMin = 0f;

                __instance.m_launchAngle = 0f;
                // Set last, so an exception above leaves gravity untouched.
                s_launching = true;
            }
            catch (System.Exception e)
            {
                Plugin.ErrorOnce("straight", $"Steadying the Lightning Strike shot failed (logged once; the game's shot is kept): {e}");
            }
        }

        /// <summary>
        /// A finalizer runs even when the burst throws, so the flag never carries over to later
        /// projectiles.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
        [HarmonyFinalizer]
        private static void EndLaunch()
        {
            s_launching = false;
        }

        // Projectiles set up during our burst get no gravity, so they do not drop.
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        [HarmonyPostfix]
        private static void NoGravity(Projectile __instance)
        {
            if (s_launching)
                __instance.m_gravity = 0f;
        }
    }
}
