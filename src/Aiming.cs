/*
 * Redirects the local player's Lightning Strike staff shot so it flies from its spawn point to
 * whatever lies under the crosshair. A Harmony postfix on Attack.GetProjectileSpawnPoint casts a
 * ray from the camera along its forward direction against solid layers. It drops hits on the
 * caster, the mount and characters the shot should pass through, then hands the remaining
 * distances to AimRules. AimRules picks the nearest hit beyond the spawn plane and turns it into a
 * unit direction. Any exception is logged once and leaves the game's aim unchanged.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OdinNeverMisses
{
    // The bolt starts at the spawn point, not at the eye, so the aim is taken from where it starts
    // towards the point under the crosshair.
    [HarmonyPatch]
    internal static class AimPatches
    {
        /// <summary>
        /// Filled in on the first eligible shot; zero means the mask has not been built yet.
        /// </summary>
        private static int s_solidMask;

        /// <summary>
        /// As a postfix it sees the game's computed spawnPoint and aimDir; spawnPoint is only read,
        /// and only aimDir is replaced.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.GetProjectileSpawnPoint))]
        [HarmonyPostfix]
        [HarmonyAfter("lanbevan.mountedarchery")]
        private static void AimAtCrosshair(Humanoid ___m_character,
                                           ItemDrop.ItemData ___m_weapon,
                                           ref Vector3 spawnPoint,
                                           ref Vector3 aimDir)
        {
            try
            {
                if (!Casts.IsOurCast(___m_character, ___m_weapon))
                    return;

                GameCamera camera = GameCamera.instance;
                if (camera == null)
                    return;

                // IsOurCast already required the character to be the local player, so this cast
                // holds.
                Player player = (Player)___m_character;
                Sadle sadle = player.GetDoodadController() as Sadle;
                // Mount stays null when the player is not in a saddle, and then only the player is
                // matched by identity in IsSkipped.
                Character mount = sadle != null ? sadle.GetCharacter() : null;

                if (s_solidMask == 0)
                    s_solidMask = LayerMask.GetMask(AimRules.SolidLayers);

                Transform eye = camera.transform;

                // All hits, not the first one: the caster's own model and mount are excluded in
                // IsSkipped, and the first hit may be one of them.
                s_distances.Clear();
                // The order of the hits does not matter, since TargetPoint keeps the smallest
                // qualifying distance.
                foreach (RaycastHit hit in Physics.RaycastAll(
                             eye.position, eye.forward, AimRules.RayLength, s_solidMask))
                {
                    if (!IsSkipped(hit.collider, player, mount))
                        s_distances.Add(hit.distance);
                }

                // Example: the spawn point projects 2 units along the ray, so hits must be at
                // least 3 away; hits at 1.5 and 20 give a target 20 units out, and no hits give a
                // point 600 units out.
                Vector3 target = AimRules.TargetPoint(eye.position, eye.forward, spawnPoint, s_distances);
                aimDir = AimRules.AimDirection(spawnPoint, target, aimDir);
            }
            catch (System.Exception e)
            {
                Plugin.ErrorOnce("aim", $"Aiming Lightning Strike at the crosshair failed (logged once; the game's aim is kept): {e}");
            }
        }

        /// <summary>
        /// Shared across shots and cleared before each ray, so distances from an earlier shot never
        /// leak in.
        /// </summary>
        private static readonly List<float> s_distances = new List<float>();

        /// <summary>
        /// Colliders with no Character, such as terrain or building pieces, are never skipped. The
        /// Character is looked up on the attached rigidbody, or on the collider itself when there
        /// is none.
        /// </summary>
        private static bool IsSkipped(Collider collider, Player player, Character mount)
        {
            Rigidbody body = collider.attachedRigidbody;
            if (body != null && body.gameObject == player.gameObject)
                return true;

            Character character = body != null
                ? body.GetComponent<Character>()
                : collider.GetComponent<Character>();

            return character != null && (character == player || character == mount ||
                AimRules.ShotPassesThrough(
                    player.IsPVPEnabled(),
                    BaseAI.IsEnemy(player, character),
                    character.GetBaseAI() is BaseAI ai && ai != null && ai.IsAggravatable()));
        }
    }

    internal static class AimRules
    {
        public const string StaffPrefab = "StaffThunderBlood";
        public const float RayLength = 600f;

        // Hits closer than this beyond the start plane are ignored.
        public const float MinBeyondStart = 1f;

        public static readonly string[] SolidLayers =
        {
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
            "terrain", "character", "character_net", "character_ghost", "hitbox",
            "character_noenv", "vehicle",
        };

        public static bool IsLightningStrike(string prefabName)
            => prefabName == StaffPrefab;

        // A hit counts only beyond the plane through the point the bolt spawns at.
        public static Vector3 TargetPoint(Vector3 origin,
                                          Vector3 direction,
                                          Vector3 start,
                                          IEnumerable<float> hitDistances)
        {
            // Projects the spawn point onto the ray and adds the margin, so hits between the
            // camera and the spawn point are ignored.
            float beyondStart = Vector3.Dot(start - origin, direction) + MinBeyondStart;
            float distance = RayLength;

            foreach (float d in hitDistances)
            {
                // A hit at exactly RayLength or farther is not taken, and the target stays at full
                // length.
                if (d >= beyondStart && d < distance)
                    distance = d;
            }

            return origin + direction * distance;
        }

        /// <summary>
        /// True only when PvP is off, the character is not an enemy and its AI cannot be
        /// aggravated; then the ray looks past it.
        /// </summary>
        public static bool ShotPassesThrough(bool casterPvp, bool isEnemy, bool aggravatable)
            => !casterPvp && !isEnemy && !aggravatable;

        // A target at the start point leaves nothing to point at, so the given aim is kept.
        public static Vector3 AimDirection(Vector3 start, Vector3 target, Vector3 fallback)
        {
            Vector3 toTarget = target - start;
            float distance = toTarget.magnitude;

            // Closer than 0.01 units, the direction would be unstable, so the fallback is
            // returned; otherwise the vector is normalised.
            return distance < 0.01f ? fallback : toTarget / distance;
        }
    }

    internal static class Casts
    {
        /// <summary>
        /// Both patch classes use this gate: local player, a weapon with a drop prefab, and that
        /// prefab's name matching the staff.
        /// </summary>
        public static bool IsOurCast(Humanoid character, ItemDrop.ItemData weapon)
            => character != null &&
               character == Player.m_localPlayer &&
               weapon != null &&
               weapon.m_dropPrefab != null &&
               AimRules.IsLightningStrike(weapon.m_dropPrefab.name);
    }
}
