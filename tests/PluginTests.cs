using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OdinNeverMisses.Tests
{
    // Each test builds its scene anew and loads the plug-in as the loader does; Harmony's patches
    // hold for the whole process, so they are taken out after each test.
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// The methods whose patch owners the load tests check; AccessTools.Method finds each by
        /// name.
        /// </summary>
        private static readonly MethodBase[] s_hooked =
        {
            AccessTools.Method(typeof(Attack), nameof(Attack.FireProjectileBurst)),
            AccessTools.Method(typeof(Attack), nameof(Attack.GetProjectileSpawnPoint)),
            AccessTools.Method(typeof(Projectile), nameof(Projectile.Setup)),
        };

        private readonly StringWriter m_log = new StringWriter();
        private readonly Player m_player;

        public PluginTests()
        {
            // The stub logger writes through Console, so the plug-in's log lines land in m_log for
            // the asserts to search.
            Console.SetOut(m_log);
            // Colliders add themselves to this static list when built, so bodies left from an
            // earlier test would otherwise stand in this test's rays.
            Physics.colliders.Clear();
            Application.isBatchMode = false;
            GameCamera.instance = null;
            m_player = Body("player", 0f).AddComponent<Player>();
            m_player.gameObject.AddComponent<Rigidbody>();
            Player.m_localPlayer = m_player;
        }

        /// <summary>
        /// Removes only patches owned by the plug-in's Guid; a test that never loaded finds nothing
        /// to remove.
        /// </summary>
        public void Dispose() => new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);

        [Fact]
        public void Load_OnClient_InstallsBothHookSets()
        {
            Load();
            Assert.All(s_hooked, method => Assert.True(IsHooked(method)));
            Assert.Contains("loaded (v1.0.1)", m_log.ToString());
        }

        [Fact]
        public void Load_OnDedicatedServer_InstallsNothing()
        {
            Application.isBatchMode = true;
            Load();
            Assert.DoesNotContain(s_hooked, IsHooked);
            Assert.Contains("dedicated server, nothing to do", m_log.ToString());
        }

        [Fact]
        public void LocalStaffBurst_WithNoCamera_FliesStraightAlongTheGamesAim()
        {
            Load();
            Attack attack = Fire(m_player, AimRules.StaffPrefab);
            // new float[3] is all zeros: accuracy, minimum accuracy and launch angle all cleared
            // for the local staff shot.
            Assert.Equal(new float[3], Spread(attack));
            Projectile bolt = Assert.Single(attack.m_burst);
            Assert.Equal(0f, bolt.m_gravity);
            // With every angle zero, Turn's cosine is 1 and its sine 0, so the velocity is exactly
            // forward (0, 0, 1) times 30.
            Assert.Equal(m_player.transform.forward * attack.m_projectileVel, bolt.m_vel);

            // A bolt set up after the burst, outside any attack, still has gravity: the zeroing
            // does not carry over past the burst.
            Projectile later = new GameObject("later").AddComponent<Projectile>();
            later.Setup(m_player, bolt.m_vel);
            Assert.True(later.m_gravity > 0f);
        }

        [Theory]
        [InlineData("AxeBronze", true)]
        [InlineData(AimRules.StaffPrefab, false)]
        public void OtherWeaponOrOtherPlayersStaff_KeepsTheGamesShot(string prefab, bool local)
        {
            Load();
            // When local is false, a second Player that is not Player.m_localPlayer fires the
            // staff.
            Attack attack = Fire(local ? m_player : Body("other", 0f).AddComponent<Player>(), prefab);
            // A fresh Attack holds the stub's defaults (10, 2, 5), so equality means the spread
            // was left as the game set it.
            Assert.Equal(Spread(new Attack()), Spread(attack));
            Assert.True(Assert.Single(attack.m_burst).m_gravity > 0f);
        }

        [Fact]
        public void Aim_PassesOverCasterMountAndFriendly_ToTheHostile()
            => AssertHeadsAt(FireAtScene(aggravatable: false, pvp: false), -5.6f);

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void Aim_HitsAnAggravatableFriendlyOrOneWithPvpOn(bool aggravatable, bool pvp)
            => AssertHeadsAt(FireAtScene(aggravatable, pvp), -3.6f);

        [Fact]
        public void Aim_Failing_KeepsTheGamesAimAndLogsOnce()
        {
            Load();
            // A camera with no game object makes the hook throw.
            GameCamera.instance = new GameCamera();
            Attack attack = Fire(m_player, AimRules.StaffPrefab);
            // A second burst into the same attack leaves two bolts in m_burst, so the single Error
            // line shows the failure is logged once across both.
            attack.FireProjectileBurst();
            Assert.All(attack.m_burst, bolt => Assert.Equal(m_player.transform.forward * attack.m_projectileVel, bolt.m_vel));
            Assert.Single(m_log.ToString().Split('\n'), line => line.StartsWith("Error"));
        }

        // The camera looks straight down through the caster, a layer that is not solid, the mount,
        // a friendly creature and a hostile one, each 0.4 in radius.
        private Projectile FireAtScene(bool aggravatable, bool pvp)
        {
            Load();
            GameObject mount = Body("mount", -2f);
            mount.AddComponent<Character>();
            m_player.m_doodadController = mount.AddComponent<Sadle>();
            m_player.m_pvp = pvp;
            Body("ui", -1f, "UI");
            GameObject friendly = Body("friendly", -4f);
            friendly.AddComponent<Character>();
            friendly.AddComponent<BaseAI>().m_aggravatable = aggravatable;
            // "monsters" differs from everyone else's null faction, making this the only body
            // IsEnemy counts as hostile.
            Body("hostile", -6f).AddComponent<Character>().m_faction = "monsters";

            GameCamera.instance = new GameObject("camera").AddComponent<GameCamera>();
            GameCamera.instance.transform.position = new Vector3(0f, 10f, 0f);
            // Set directly, since the stub's forward is a plain field.
            GameCamera.instance.transform.forward = new Vector3(0f, -1f, 0f);
            return Assert.Single(Fire(m_player, AimRules.StaffPrefab).m_burst);
        }

        private static void AssertHeadsAt(Projectile bolt, float height)
        {
            // Only directions are compared, within 1e-4, because the bolt's vector passes through
            // normalising and float arithmetic.
            Vector3 expected = (new Vector3(0f, height, 0f) - bolt.transform.position).normalized;
            Assert.True((bolt.m_vel.normalized - expected).magnitude < 1e-4f, $"heads {bolt.m_vel.normalized}, not {expected}");
        }

        private static void Load() => new GameObject("BepInEx").AddComponent<Plugin>();

        /// <summary>
        /// GetPatchInfo gives null for a method never patched, which the comparison with true turns
        /// into false.
        /// </summary>
        private static bool IsHooked(MethodBase method) => Harmony.GetPatchInfo(method)?.Owners.Contains(Plugin.Guid) == true;

        private static GameObject Body(string name, float height, string layer = "character")
        {
            var body = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            body.transform.position = new Vector3(0f, height, 0f);
            // A radius of 0.4 keeps bodies 1 apart from touching, so the ray meets each one's top
            // at its height plus 0.4.
            body.AddComponent<Collider>().radius = 0.4f;
            return body;
        }

        private static Attack Fire(Player caster, string prefab)
        {
            var attack = new Attack { m_character = caster, m_weapon = new ItemDrop.ItemData { m_dropPrefab = new GameObject(prefab) } };
            attack.FireProjectileBurst();
            return attack;
        }

        /// <summary>
        /// The order accuracy, minimum accuracy, launch angle is what the asserts compare against.
        /// </summary>
        private static float[] Spread(Attack attack)
            => new[] { attack.m_projectileAccuracy, attack.m_projectileAccuracyMin, attack.m_launchAngle };
    }

    public class AimRulesTests
    {
        private static readonly Vector3 s_forward = new Vector3(0f, 0f, 1f);

        [Fact]
        public void TargetPoint_TakesTheNearestHitBeyondTheStartPlane_ElseTheRayLength()
        {
            Vector3 eye = new Vector3(0f, 0f, 0f), start = s_forward * 1.5f;
            // With the start 1.5 along the ray, the hits 0.8 and 2.0 are passed over, and 7.3, the
            // nearest left, is taken; with only those two, the point falls at RayLength.
            Assert.Equal(s_forward * 7.3f, AimRules.TargetPoint(eye, s_forward, start, new[] { 9f, 0.8f, 7.3f, 2.0f }));
            Assert.Equal(s_forward * AimRules.RayLength, AimRules.TargetPoint(eye, s_forward, start, new[] { 0.8f, 2.0f }));
        }

        [Fact]
        public void AimDirection_ForATargetAtTheStart_KeepsTheGivenAim()
            => Assert.Equal(s_forward, AimRules.AimDirection(Vector3.up, Vector3.up, s_forward));
    }
}
