// Stands in for the game engine: only what the plug-in, the other stand-ins, the example and the
// tests call. No rendering; Physics casts rays against sphere colliders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float magnitude => (float)Math.Sqrt(Dot(this, this));
        /// <summary>
        /// A zero vector gives NaN components here, unlike Unity, which returns the zero vector
        /// when the length is near zero.
        /// </summary>
        public Vector3 normalized => this / magnitude;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public class Object
    {
        public string name;
    }

    public class GameObject : Object
    {
        public int layer;
        public readonly Transform transform = new Transform();
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name) => this.name = name;

        // As the engine does, runs the new component's Awake.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component => m_components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform
    {
        public Vector3 position;
        /// <summary>
        /// A plain field that nothing keeps in step with any rotation, unlike Unity, where forward
        /// is worked out from the transform's rotation.
        /// </summary>
        public Vector3 forward = new Vector3(0f, 0f, 1f);
    }

    public class Rigidbody : Component
    {
    }

    // A sphere around its transform's position.
    public class Collider : Component
    {
        public float radius = 0.5f;

        public Collider() => Physics.colliders.Add(this);

        public Rigidbody attachedRigidbody => GetComponent<Rigidbody>();
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public static class Physics
    {
        // Every collider created so far; a test clears it between scenes.
        public static readonly List<Collider> colliders = new List<Collider>();

        // direction has length 1. A ray that starts inside a sphere does not enter it.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider collider in colliders)
            {
                if ((layerMask & (1 << collider.gameObject.layer)) == 0)
                    continue;

                Vector3 toOrigin = origin - collider.transform.position;
                float along = Vector3.Dot(toOrigin, direction);
                float square = along * along - Vector3.Dot(toOrigin, toOrigin) + collider.radius * collider.radius;
                float distance = -along - (float)Math.Sqrt(square);
                if (square >= 0f && distance >= 0f && distance <= maxDistance)
                    hits.Add(new RaycastHit { collider = collider, distance = distance });
            }
            return hits.ToArray();
        }
    }

    public static class LayerMask
    {
        private static readonly string[] s_layers =
        {
            "Default", "UI", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
            "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle",
        };

        public static int NameToLayer(string name) => Array.IndexOf(s_layers, name);

        public static int GetMask(params string[] names)
            => names.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
    }

    /// <summary>
    /// isBatchMode can be set here, which the tests use to act as a dedicated server; in Unity it
    /// is read-only.
    /// </summary>
    public static class Application
    {
        // A dedicated server is started with -batchmode.
        public static bool isBatchMode { get; set; } = Environment.GetCommandLineArgs().Contains("-batchmode");
    }
}
