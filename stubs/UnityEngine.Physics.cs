// Stand-in for Unity's physics and navigation over the level's box colliders: rays hit the boxes, and the
// NavMesh is the top faces of the solid boxes, with straight paths between points on it. Layers use the
// game's layer names. Not a physics engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// Only BoxCollider overrides this, so rays never hit any other collider in this stub,
        /// while Unity also hits spheres, capsules and meshes.
        /// </summary>
        internal virtual bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit) { hit = default; return false; }

        internal static IEnumerable<T> Live<T>() where T : Collider
        {
            foreach (GameObject go in GameObject.all.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is T collider && collider.enabled) yield return collider;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal Bounds worldBounds => Bounds.Transformed(transform.localToWorldMatrix, new Bounds(center, size));

        // Slab test in the box's own space; a ray starting inside the box does not hit it.
        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(direction);
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            Vector3 normal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z, da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float lo = axis == 0 ? min.x : axis == 1 ? min.y : min.z, hi = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
                if (Math.Abs(da) < 1e-9f)
                {
                    if (oa < lo || oa > hi) return false;
                    continue;
                }
                float t1 = (lo - oa) / da, t2 = (hi - oa) / da, sign = -1f;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; sign = 1f; }
                if (t1 > enter)
                {
                    enter = t1;
                    normal = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
                }
                exit = Math.Min(exit, t2);
            }
            if (enter > exit || enter < 0f || enter > maxDistance) return false;
            hit = new RaycastHit
            {
                point = origin + direction * enter, distance = enter, collider = this,
                normal = transform.localToWorldMatrix.MultiplyVector(normal).normalized
            };
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!found || hit.distance < hitInfo.distance) { hitInfo = hit; found = true; }
            return found;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            direction = direction.normalized;
            foreach (Collider c in Collider.Live<Collider>())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (c.Raycast(origin, direction, maxDistance, out RaycastHit hit)) hits.Add(hit);
            }
            return hits.ToArray();
        }
    }

    public struct LayerMask
    {
        // The layer names in the game's project, by layer number.
        static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "PlayerOnlyCollision",
            "NavmeshOnly", "PhysGrabObject", "Enemy", "Triggers",
        };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// Both velocities are only stored: nothing integrates them or moves the body, unlike
        /// Unity's physics step.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = Array.Empty<Vector3>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // The nearest point on the top face of any solid box within maxDistance.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // areaMask is ignored, so any solid box counts; Unity samples only the areas the mask
            // names.
            hit = default;
            foreach (BoxCollider box in Collider.Live<BoxCollider>())
            {
                if (box.isTrigger) continue;
                Bounds b = box.worldBounds;
                Vector3 point = new Vector3(Mathf.Clamp(sourcePosition.x, b.min.x, b.max.x), b.max.y, Mathf.Clamp(sourcePosition.z, b.min.z, b.max.z));
                float distance = Vector3.Distance(point, sourcePosition);
                if (distance <= maxDistance && (!hit.hit || distance < hit.distance))
                    hit = new NavMeshHit { position = point, distance = distance, hit = true };
            }
            return hit.hit;
        }

        // A straight path when both ends lie on the NavMesh.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            bool valid = SamplePosition(sourcePosition, out _, 0.1f, areaMask) && SamplePosition(targetPosition, out _, 0.1f, areaMask);
            // A valid path is just the two endpoints, straight through anything between them and
            // with areaMask ignored; Unity's path follows the NavMesh around obstacles and can end
            // PathPartial, which this stub never reports.
            path.corners = valid ? new[] { sourcePosition, targetPosition } : Array.Empty<Vector3>();
            path.status = valid ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return valid;
        }
    }
}
