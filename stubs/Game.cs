// Stands in for the game: only the classes and members that the plug-in hooks and reads, written
// from its calls. The three hooked methods are not inlined, so that Harmony's patches hold.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>
    /// The faction is a string here, null unless set, so creatures left unset all share one side;
    /// in the game it is the enum Character.Faction.
    /// </summary>
    public string m_faction;

    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public MonoBehaviour m_doodadController;
    public bool m_pvp;

    public MonoBehaviour GetDoodadController() => m_doodadController;
    public bool IsPVPEnabled() => m_pvp;
}

// Sits on the mount.
public class Sadle : MonoBehaviour
{
    public Character GetCharacter() => GetComponent<Character>();
}

public class BaseAI : MonoBehaviour
{
    public bool m_aggravatable;

    public static bool IsEnemy(Character a, Character b) => a.m_faction != b.m_faction;
    public bool IsAggravatable() => m_aggravatable;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
}

public class ItemDrop
{
    public class ItemData
    {
        public GameObject m_dropPrefab;
    }
}

public class Projectile : MonoBehaviour
{
    public float m_gravity = 5f;
    public Vector3 m_vel;

    /// <summary>
    /// This Setup only stores the velocity and ignores the owner, while the game's Setup also
    /// records the owner along with more data.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity) => m_vel = velocity;
}

public class Attack
{
    private static readonly Random s_random = new Random();

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_projectileVel = 30f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 2f;
    public float m_launchAngle = 5f;
    public int m_projectiles = 1;
    public readonly List<Projectile> m_burst = new List<Projectile>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform body = m_character.transform;
        aimDir = body.forward;
        spawnPoint = body.position + Vector3.up * 1.5f + aimDir * 0.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        aimDir = Turn(aimDir, Vector3.up, m_launchAngle);
        for (int i = 0; i < m_projectiles; i++)
        {
            float spread = m_projectileAccuracyMin + (float)s_random.NextDouble() * (m_projectileAccuracy - m_projectileAccuracyMin);
            var sideways = new Vector3((float)s_random.NextDouble() - 0.5f, (float)s_random.NextDouble() - 0.5f, (float)s_random.NextDouble() - 0.5f);
            Projectile projectile = new GameObject("projectile").AddComponent<Projectile>();
            projectile.transform.position = spawnPoint;
            projectile.Setup(m_character, Turn(aimDir, sideways, spread) * m_projectileVel);
            m_burst.Add(projectile);
        }
    }

    // Turns direction by degrees towards toward.
    private static Vector3 Turn(Vector3 direction, Vector3 toward, float degrees)
    {
        Vector3 across = (toward - direction * Vector3.Dot(toward, direction)).normalized;
        double radians = degrees * Math.PI / 180.0;
        return direction * (float)Math.Cos(radians) + across * (float)Math.Sin(radians);
    }
}
