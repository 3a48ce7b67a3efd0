// Stand-in for the engine's colliders and overlap queries: axis-aligned shapes (rotation ignored, scale from lossyScale).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The world-space box around the collider.</summary>
        public abstract Bounds bounds { get; }

        /// <summary>The point on the collider closest to position; position itself when inside.</summary>
        public abstract Vector3 ClosestPoint(Vector3 position);

        // What the overlap queries measure against (a non-convex mesh: its bounds).
        internal virtual Vector3 Nearest(Vector3 position) => ClosestPoint(position);

        internal Vector3 WorldPoint(Vector3 local) => transform.position + Vector3.Scale(local, transform.lossyScale);
        internal Vector3 AbsScale
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            }
        }

        internal static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        internal static Vector3 Unit(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;

        // Closest point to p on a ball around c.
        internal static Vector3 OnBall(Vector3 c, float r, Vector3 p)
        {
            Vector3 d = p - c;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => new Bounds(WorldPoint(center), Vector3.Scale(size, AbsScale));
        public override Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal float WorldRadius
        {
            get
            {
                Vector3 s = AbsScale;
                return radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z));
            }
        }

        public override Bounds bounds => new Bounds(WorldPoint(center), Vector3.one * (2f * WorldRadius));
        public override Vector3 ClosestPoint(Vector3 position) => OnBall(WorldPoint(center), WorldRadius, position);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis the capsule runs along: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;

        // World radius and the half length of the segment between the two end-cap centres.
        private void Shape(out float r, out float half)
        {
            Vector3 s = AbsScale;
            int d = Mathf.Clamp(direction, 0, 2);
            r = radius * Mathf.Max(Axis(s, (d + 1) % 3), Axis(s, (d + 2) % 3));
            half = Mathf.Max(0f, height * Axis(s, d) * 0.5f - r);
        }

        public override Bounds bounds
        {
            get
            {
                Shape(out float r, out float half);
                return new Bounds(WorldPoint(center), (Vector3.one * r + Unit(Mathf.Clamp(direction, 0, 2)) * half) * 2f);
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Shape(out float r, out float half);
            Vector3 c = WorldPoint(center);
            Vector3 axis = Unit(Mathf.Clamp(direction, 0, 2));
            float t = Mathf.Clamp(Vector3.Dot(position - c, axis), -half, half);
            return OnBall(c + axis * t, r, position);
        }
    }

    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        /// <summary>The mesh's box in local space; it stands in for the mesh.</summary>
        public Bounds localBounds = new Bounds(Vector3.zero, Vector3.one);

        public override Bounds bounds => new Bounds(WorldPoint(localBounds.center), Vector3.Scale(localBounds.size, AbsScale));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            if (!convex) throw new InvalidOperationException("ClosestPoint is only supported on convex mesh colliders.");
            return bounds.ClosestPoint(position);
        }

        internal override Vector3 Nearest(Vector3 position) => bounds.ClosestPoint(position);
    }

    public static class Physics
    {
        public const int AllLayers = ~0;

        /// <summary>Whether triggers count when a query says UseGlobal.</summary>
        public static bool queriesHitTriggers { get; set; } = true;

        public static Collider[] OverlapSphere(Vector3 position, float radius)
            => OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
            => OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Query(layerMask, queryTriggerInteraction, c => Vector3.Distance(c.Nearest(position), position) <= radius);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents)
            => OverlapBox(center, halfExtents, Quaternion.identity, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
            => OverlapBox(center, halfExtents, orientation, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask)
            => OverlapBox(center, halfExtents, orientation, layerMask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Bounds box = new Bounds(center, halfExtents * 2f);
            // Tests each collider's world bounds box against the query box and ignores
            // orientation, unlike Unity, which tests the real shape; a sphere or capsule counts as
            // a hit here whenever its box touches the query box, even where the shape itself does
            // not.
            return Query(layerMask, queryTriggerInteraction, c => c.bounds.Intersects(box));
        }

        // Enabled colliders of active scene objects on a layer in the mask that pass the shape test.
        private static Collider[] Query(int layerMask, QueryTriggerInteraction q, Func<Collider, bool> hits)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || (c.isTrigger && !triggers)) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (hits(c)) found.Add(c);
            }
            return found.ToArray();
        }
    }
}
