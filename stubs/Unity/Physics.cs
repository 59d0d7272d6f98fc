/*
 * Stand-in for Unity's physics: colliders, rigidbodies that the fixed step moves by their velocity,
 * Physics.gravity, IgnoreCollision kept per pair, trigger entry (a rigidbody's collider entering an
 * enabled trigger box sends OnTriggerEnter to both sides, once per entry) and sphere contacts
 * (two rigidbody spheres coming to touch send OnCollisionEnter to both, unless their pair is
 * ignored). LayerMask names the 32 layers.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public LayerMask excludeLayers { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        internal bool Working => enabled && !Destroyed && gameObject.activeInHierarchy;

        /// <summary>The point of this collider nearest to p, in world space.</summary>
        internal virtual Vector3 ClosestPoint(Vector3 p) => transform.position;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 local = transform.InverseTransformPoint(p) - center;
            Vector3 h = size * 0.5f;
            var clamped = new Vector3(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z));
            return transform.TransformPoint(clamped + center);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);

        internal float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // ForceMode.Force leaves the velocity unchanged in this stub, while Unity adds the
            // force divided by the body's mass over the fixed step.
            if (mode == ForceMode.Acceleration) velocity += force * Time.fixedDeltaTime;
        }
    }

    public struct ContactPoint
    {
        public Vector3 point;
        public Vector3 normal;
    }

    public class Collision
    {
        private readonly ContactPoint[] _contacts;

        internal Collision(Collider collider, ContactPoint contact)
        {
            this.collider = collider;
            _contacts = new[] { contact };
        }

        public Collider collider { get; }
        public int contactCount => _contacts.Length;
        public ContactPoint GetContact(int index) => _contacts[index];
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();
        private static readonly HashSet<(Collider, Collider)> Touching = new HashSet<(Collider, Collider)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore)
            {
                Ignored.Add((a, b));
                Ignored.Add((b, a));
            }
            else
            {
                Ignored.Remove((a, b));
                Ignored.Remove((b, a));
            }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => Ignored.Contains((a, b));

        /// <summary>One fixed step: move rigidbodies, then report new trigger and sphere contacts.</summary>
        internal static void Simulate(float dt)
        {
            // Physics.gravity is never applied to the moving bodies in this stub, while Unity
            // pulls every non-kinematic rigidbody that uses gravity down by it each step.
            foreach (Rigidbody rb in Object.Live.OfType<Rigidbody>().Where(r => r.gameObject.activeInHierarchy).ToList())
                if (!rb.isKinematic) rb.position += rb.velocity * dt;

            List<Collider> colliders = Object.Live.OfType<Collider>().Where(c => c.Working).ToList();
            List<SphereCollider> bodies = colliders.OfType<SphereCollider>()
                .Where(c => !c.isTrigger && c.attachedRigidbody != null).ToList();
            var now = new HashSet<(Collider, Collider)>();

            // Only box triggers against sphere bodies and sphere pairs are tested, and only the
            // Enter messages are sent, while Unity also sends OnTriggerStay, OnTriggerExit,
            // OnCollisionStay and OnCollisionExit.
            foreach (BoxCollider trigger in colliders.OfType<BoxCollider>().Where(c => c.isTrigger))
                foreach (SphereCollider body in bodies)
                {
                    Vector3 c = body.WorldCenter;
                    if ((trigger.ClosestPoint(c) - c).magnitude > body.WorldRadius || Ignored.Contains((trigger, body))) continue;
                    now.Add((trigger, body));
                    if (Touching.Contains((trigger, body))) continue;
                    Send(trigger.gameObject, "OnTriggerEnter", body);
                    Send(body.attachedRigidbody.gameObject, "OnTriggerEnter", trigger);
                }

            for (int i = 0; i < bodies.Count; i++)
                for (int j = i + 1; j < bodies.Count; j++)
                {
                    SphereCollider a = bodies[i], b = bodies[j];
                    Vector3 d = a.WorldCenter - b.WorldCenter;
                    if (d.magnitude > a.WorldRadius + b.WorldRadius || Ignored.Contains((a, b))) continue;
                    now.Add((a, b));
                    if (Touching.Contains((a, b))) continue;
                    Vector3 n = d.normalized;
                    Vector3 at = b.WorldCenter + n * b.WorldRadius;
                    Send(a.attachedRigidbody.gameObject, "OnCollisionEnter", new Collision(b, new ContactPoint { point = at, normal = n }));
                    Send(b.attachedRigidbody.gameObject, "OnCollisionEnter", new Collision(a, new ContactPoint { point = at, normal = -n }));
                }

            Touching.Clear();
            Touching.UnionWith(now);
        }

        private static void Send(GameObject go, string message, object arg)
        {
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
                if (mb.isActiveAndEnabled) mb.Send(message, arg);
        }
    }

    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];

        static LayerMask()
        {
            Names[0] = "Default";
            Names[1] = "TransparentFX";
            Names[2] = "Ignore Raycast";
            Names[4] = "Water";
            Names[5] = "UI";
        }

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";

        public static int NameToLayer(string name) => System.Array.IndexOf(Names, name);

        /// <summary>Names a user layer, as the project's tag and layer settings do.</summary>
        public static void SetLayerName(int layer, string name) => Names[layer] = name;
    }
}
