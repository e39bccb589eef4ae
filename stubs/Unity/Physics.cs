// Stand-in for Unity's physics: colliders with their shapes (spheres exact, other shapes as the
// world box around them), rigidbodies as plain state, layer masks over a fixed layer table, and
// queries (Raycast, CheckCapsule) run over the live, enabled colliders. No simulation.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct LayerMask
    {
        // Unity's built-in layers, then the game's that the plug-in names.
        private static readonly string[] names = new string[32];

        static LayerMask()
        {
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            names[8] = "piece";
            names[9] = "terrain";
            names[10] = "static_solid";
            names[11] = "Default_small";
            names[12] = "vehicle";
        }

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }

            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider.transform;
        public Rigidbody? rigidbody => collider.attachedRigidbody;
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Velocity is plain stored state, and nothing moves the body by it, unlike Unity, whose
        /// simulation integrates it each physics step.
        /// </summary>
        private Vector3 m_Velocity;

        // The body sits where its transform is.
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Vector3 linearVelocity
        {
            get => m_Velocity;
            set => m_Velocity = value;
        }

        public Vector3 velocity
        {
            get => m_Velocity;
            set => m_Velocity = value;
        }

    }

    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger
        {
            get => m_IsTrigger;
            set => m_IsTrigger = value;
        }

        // The rigidbody on this object or the nearest parent that has one.
        public Rigidbody? attachedRigidbody => GetComponentInParent<Rigidbody>();

        // The shape's box in the object's own space.
        internal virtual Bounds LocalBounds => new(Vector3.zero, Vector3.zero);

        public Bounds bounds => WorldBounds.Of(transform, LocalBounds);

        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        // Where a ray starting outside the shape first meets it.
        internal virtual bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Bounds box = bounds;
            Vector3 lo = box.min, hi = box.max;
            if (box.Contains(origin)) return false;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float o = Get(origin, i), d = Get(direction, i), a = Get(lo, i), b = Get(hi, i);
                if (MathF.Abs(d) < 1e-12f)
                {
                    if (o < a || o > b) return false;
                    continue;
                }

                float t1 = (a - o) / d, t2 = (b - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    axis = i;
                }

                far = MathF.Min(far, t2);
                if (near > far) return false;
            }

            if (near < 0f || near > maxDistance) return false;
            distance = near;
            // The normal is the face of the axis-aligned world box, so for a rotated box or a
            // capsule it can differ from the surface normal Unity reports.
            float sign = -MathF.Sign(Get(direction, axis));
            normal = axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
            return true;
        }

        private static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        // Distance from a line segment to the shape; the closest point on the segment is found by a
        // ternary search, since the distance to a convex shape is convex along the segment.
        internal float SegmentDistance(Vector3 start, Vector3 end)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (PointDistance(Vector3.Lerp(start, end, m1)) <= PointDistance(Vector3.Lerp(start, end, m2))) hi = m2;
                else lo = m1;
            }

            return PointDistance(Vector3.Lerp(start, end, (lo + hi) * 0.5f));
        }

        internal float PointDistance(Vector3 point) => Vector3.Distance(point, ClosestPoint(point));
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public Vector3 size
        {
            get => m_Size;
            set => m_Size = value;
        }

        internal override Bounds LocalBounds => new(m_Center, m_Size);
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public float radius
        {
            get => m_Radius;
            set => m_Radius = value;
        }

        internal override Bounds LocalBounds => new(m_Center, Vector3.one * (m_Radius * 2f));

        private Vector3 WorldCenter => transform.TransformPoint(m_Center);

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return m_Radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z)));
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 offset = position - WorldCenter;
            return offset.magnitude <= WorldRadius ? position : WorldCenter + offset.normalized * WorldRadius;
        }

        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 toOrigin = origin - WorldCenter;
            float r = WorldRadius, b = Vector3.Dot(toOrigin, direction), c = toOrigin.sqrMagnitude - r * r;
            if (c <= 0f) return false;
            float discriminant = b * b - c;
            if (discriminant < 0f) return false;
            float t = -b - MathF.Sqrt(discriminant);
            if (t < 0f || t > maxDistance) return false;
            distance = t;
            normal = (origin + direction * t - WorldCenter).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;
        [SerializeField] private int m_Direction = 1;

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public float radius
        {
            get => m_Radius;
            set => m_Radius = value;
        }

        public float height
        {
            get => m_Height;
            set => m_Height = value;
        }

        // 0, 1, 2: the capsule runs along x, y or z.
        public int direction
        {
            get => m_Direction;
            set => m_Direction = value;
        }

        internal override Bounds LocalBounds
        {
            get
            {
                float d = m_Radius * 2f, length = MathF.Max(m_Height, d);
                var size = new Vector3(m_Direction == 0 ? length : d, m_Direction == 1 ? length : d, m_Direction == 2 ? length : d);
                return new Bounds(m_Center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        [SerializeField] private Mesh? m_Mesh;

        public Mesh? sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }

        internal override Bounds LocalBounds => m_Mesh != null ? m_Mesh.bounds : base.LocalBounds;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static bool queriesHitTriggers { get; set; } = true;

        private static Collider[] Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers == QueryTriggerInteraction.Collide
                                || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            return Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && (withTriggers || !c.isTrigger))
                .ToArray();
        }

        // The nearest collider along the ray within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            bool found = false;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!c.Raycast(origin, dir, maxDistance, out float distance, out Vector3 normal)) continue;
                if (found && distance >= hitInfo.distance) continue;
                found = true;
                hitInfo = new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance, collider = c };
            }

            return found;
        }

        // Whether any collider touches the capsule around the segment start..end.
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Any(c => c.SegmentDistance(start, end) <= radius);
    }
}
