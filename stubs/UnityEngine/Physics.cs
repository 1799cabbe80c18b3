// Stand-in for the Unity engine's physics queries and navigation: raycasts against active
// BoxColliders (world boxes) honouring layer masks, and a NavMesh whose walkable area is the top
// of the level's floor colliders.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public class CapsuleCollider : Collider
    {
        public float height = 2f;
        public float radius = 0.5f;
    }

    public class BoxCollider : Collider
    {
        internal static readonly List<BoxCollider> all = new List<BoxCollider>();

        public Vector3 center;
        public Vector3 size = Vector3.one;

        public BoxCollider()
        {
            all.Add(this);
        }

        internal bool Live => !destroyed && enabled && gameObject.activeInHierarchy;

        /// <summary>
        /// Where a ray from outside the box first enters it. A ray that starts inside misses.
        /// </summary>
        internal bool Hit(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            var inverse = Quaternion.Inverse(transform.rotation);
            var o = Vector3.Unscale(inverse * (origin - transform.position), transform.lossyScale) - center;
            var d = Vector3.Unscale(inverse * direction, transform.lossyScale);
            var half = size * 0.5f;
            float near = 0f, far = maxDistance;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                inside &= Mathf.Abs(o[i]) <= half[i];
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (Mathf.Abs(o[i]) > half[i]) near = float.MaxValue;
                    continue;
                }

                float a = (-half[i] - o[i]) / d[i], b = (half[i] - o[i]) / d[i];
                near = Mathf.Max(near, Mathf.Min(a, b));
                far = Mathf.Min(far, Mathf.Max(a, b));
            }

            distance = near;
            return !inside && near <= far;
        }

        /// <summary>
        /// True when a ball of the given radius around the world point touches the box.
        /// </summary>
        internal bool Touches(Vector3 point, float radius)
        {
            var local = transform.InverseTransformPoint(point) - center;
            var half = size * 0.5f;
            var closest = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return Vector3.Distance(transform.TransformPoint(closest + center), point) <= radius;
        }

        /// <summary>
        /// The world box, for an unrotated collider.
        /// </summary>
        internal void WorldBox(out Vector3 min, out Vector3 max)
        {
            var c = transform.TransformPoint(center);
            var half = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            min = c - half;
            max = c + half;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
        public Transform transform => collider.transform;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            if (hits.Length == 0) return false;
            hitInfo = hits[0];
            return true;
        }

        /// <summary>
        /// Every hit along the ray, nearest first.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            // Only BoxColliders take part in raycasts in this stub, so a CapsuleCollider is never
            // hit, unlike in Unity, where any enabled collider can be.
            foreach (var box in LiveBoxes())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (box.Hit(origin, dir, maxDistance, out float d))
                    hits.Add(new RaycastHit { point = origin + dir * d, distance = d, collider = box });
            }

            // Unity leaves the order of RaycastAll results undefined; this stub sorts them, and
            // that sorting is what lets Raycast take the first entry as the nearest.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        internal static List<BoxCollider> LiveBoxes()
        {
            BoxCollider.all.RemoveAll(b => b.destroyed);
            return BoxCollider.all.FindAll(b => b.Live);
        }
    }

    public struct LayerMask
    {
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "Enemy", "PhysGrabObject" };

        public static int NameToLayer(string layerName) => System.Array.IndexOf(names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }

            return mask;
        }
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// This agent holds only its height and never moves or steers its object, unlike Unity's
        /// agent.
        /// </summary>
        public float height = 2f;
    }

    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// The floor colliders whose tops are walkable, as the level stand-in bakes them.
        /// </summary>
        internal static readonly List<BoxCollider> floors = new List<BoxCollider>();

        /// <summary>
        /// The nearest walkable point within maxDistance of the source.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // areaMask is ignored, so every floor counts for any mask, whereas Unity samples only
            // the areas the mask includes.
            hit = new NavMeshHit { distance = float.MaxValue };
            floors.RemoveAll(f => f.destroyed);
            foreach (var floor in floors)
            {
                if (!floor.Live) continue;
                floor.WorldBox(out var min, out var max);
                var p = new Vector3(Mathf.Clamp(sourcePosition.x, min.x, max.x), max.y, Mathf.Clamp(sourcePosition.z, min.z, max.z));
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && d < hit.distance) hit = new NavMeshHit { position = p, distance = d, hit = true };
            }

            return hit.hit;
        }
    }
}
