// Stand-in for Unity's physics (UnityEngine): no simulation. Rigidbodies move their transform,
// and queries (Raycast, Linecast, CheckCapsule) answer from the box colliders that exist, on the
// layers of the mask.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct LayerMask
    {
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
            "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke"
        };

        public static int NameToLayer(string layerName) => System.Array.IndexOf(s_names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger;

        public Bounds bounds => Renderer.WorldBounds(transform, LocalBounds());

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>Hits the collider's world box along the ray, within maxDistance.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Bounds box = bounds;
            Vector3 min = box.min;
            Vector3 max = box.max;
            float enter = 0f;
            float exit = maxDistance;
            Vector3 normal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                float origin = ray.origin[axis];
                float direction = ray.direction[axis];
                if (System.Math.Abs(direction) < 1E-8f)
                {
                    if (origin < min[axis] || origin > max[axis])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min[axis] - origin) / direction;
                float t2 = (max[axis] - origin) / direction;
                float sign = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    sign = 1f;
                }
                if (t1 > enter)
                {
                    enter = t1;
                    normal = Vector3.zero;
                    normal[axis] = sign;
                }
                exit = System.Math.Min(exit, t2);
                if (enter > exit)
                {
                    return false;
                }
            }
            // A ray that starts inside the box is reported as a hit at distance 0 with a zero
            // normal. Unity's raycasts do not detect a collider that contains their origin.
            hitInfo = new RaycastHit { point = ray.origin + ray.direction * enter, normal = normal, distance = enter, collider = this };
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        /// <summary>
        /// The velocity is only stored, since this stub has no simulation and nothing moves the
        /// body by it. Unity applies it to non-kinematic bodies on each physics step.
        /// </summary>
        public Vector3 linearVelocity;

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            var ray = new Ray(origin, direction);
            // Triggers are hit only with Collide here, so UseGlobal skips them. In Unity,
            // UseGlobal follows Physics.queriesHitTriggers, which is true by default, so triggers
            // are hit.
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction != QueryTriggerInteraction.Collide))
            {
                if (collider.Raycast(ray, out RaycastHit hit, maxDistance) && (!found || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask)
        {
            return Raycast(start, end - start, out _, Vector3.Distance(start, end), layerMask);
        }

        /// <summary>Tests the box around the capsule against each collider's box.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask)
        {
            // This checks the axis-aligned box around both end spheres and skips triggers. Unity
            // tests the true capsule and by default also hits triggers, so this stub can report
            // overlaps near the box corners that Unity would not.
            var capsule = new Bounds(start, Vector3.one * radius * 2f);
            capsule.Encapsulate(new Bounds(end, Vector3.one * radius * 2f));
            foreach (Collider collider in Colliders(layerMask, true))
            {
                Bounds box = collider.bounds;
                if (box.min.x <= capsule.max.x && box.max.x >= capsule.min.x && box.min.y <= capsule.max.y && box.max.y >= capsule.min.y
                    && box.min.z <= capsule.max.z && box.max.z >= capsule.min.z)
                {
                    return true;
                }
            }
            return false;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore)
            {
                s_ignored.Add((collider1, collider2));
            }
            else
            {
                s_ignored.Remove((collider1, collider2));
            }
        }

        private static IEnumerable<Collider> Colliders(int layerMask, bool skipTriggers)
        {
            foreach (Component component in Engine.Components())
            {
                if (component is Collider collider && collider.enabled && !(skipTriggers && collider.isTrigger)
                    && collider.gameObject.activeInHierarchy && (layerMask & (1 << collider.gameObject.layer)) != 0)
                {
                    yield return collider;
                }
            }
        }
    }
}
