// Stand-in for the Unity engine: rigid bodies, spring joints, axis-aligned box colliders, raycasts and a simple physics step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force }

    public class Rigidbody : Component
    {
        internal Vector3 force;
        internal Vector3? move;

        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }

        // Applied at the next physics step; the velocity is kept.
        public void MovePosition(Vector3 target) => move = target;

        // Force: accumulated and applied over the next step (velocity += force / mass * dt).
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            force += f;
        }
    }

    public class SpringJoint : Component
    {
        public Rigidbody connectedBody;
        public float spring = 10f;
        public float damper = 0.2f;
        public float minDistance;
        public float maxDistance;
        public float tolerance = 0.025f;
        public bool enableCollision;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    // A box at transform.position + center, aligned with the world axes (rotation is ignored).
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal Vector3 Half => new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)) / 2f;
        internal Vector3 Min => transform.position + center - Half;
        internal Vector3 Max => transform.position + center + Half;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool autoSimulation { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity) => Raycast(origin, direction, out RaycastHit _, maxDistance);

        // The nearest enabled box the ray enters within maxDistance; a ray starting inside a box does not hit it.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            foreach (BoxCollider box in d == Vector3.zero ? new List<BoxCollider>() : EngineLoop.Live<BoxCollider>().FindAll(b => b.enabled))
            {
                float near = float.NegativeInfinity;
                float far = float.PositiveInfinity;
                int axis = 0;
                for (int i = 0; i < 3; i++)
                {
                    float t1 = (box.Min[i] - origin[i]) / d[i];
                    float t2 = (box.Max[i] - origin[i]) / d[i];
                    if (Math.Abs(d[i]) < 1e-9f)
                    {
                        t1 = origin[i] < box.Min[i] || origin[i] > box.Max[i] ? float.PositiveInfinity : float.NegativeInfinity;
                        t2 = float.PositiveInfinity;
                    }
                    axis = Math.Min(t1, t2) > near ? i : axis;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near <= far && near >= 0f && near <= maxDistance)
                {
                    maxDistance = near;
                    Vector3 normal = new Vector3(axis == 0 ? 1f : 0f, axis == 1 ? 1f : 0f, axis == 2 ? 1f : 0f) * (d[axis] > 0 ? -1f : 1f);
                    hitInfo = new RaycastHit { point = origin + d * near, normal = normal, distance = near, collider = box };
                }
            }
            return hitInfo.collider != null;
        }

        // One step for every active body: joint, accumulated and gravity forces into the velocity, then the position; a
        // pending MovePosition wins (the velocity is then left as it is). A body moving down whose bottom (its own box, else its
        // position) would pass the top of a box it is over stays on that top.
        public static void Simulate(float step)
        {
            List<BoxCollider> boxes = EngineLoop.Live<BoxCollider>().FindAll(b => b.enabled);
            EngineLoop.Live<SpringJoint>().ForEach(joint => Pull(joint, step));
            foreach (Rigidbody body in EngineLoop.Live<Rigidbody>())
            {
                Vector3 from = body.position;
                if (!body.isKinematic && !body.move.HasValue)
                {
                    float mass = body.mass > 0f ? body.mass : 1f;
                    body.velocity += (body.force / mass + (body.useGravity ? gravity : Vector3.zero)) * step;
                }
                body.force = Vector3.zero;
                body.position = body.move ?? (body.isKinematic ? from : Land(body, from, from + body.velocity * step, boxes));
                body.move = null;
            }
        }

        private static Vector3 Land(Rigidbody body, Vector3 from, Vector3 to, List<BoxCollider> boxes)
        {
            BoxCollider own = body.GetComponent<BoxCollider>();
            float bottom = own != null ? own.center.y - own.Half.y : 0f;
            SpringJoint joint = body.GetComponent<SpringJoint>();
            foreach (BoxCollider box in boxes)
            {
                bool joined = joint != null && !joint.enableCollision && joint.connectedBody != null && box.transform.IsUnder(joint.connectedBody.transform);
                bool over = to.x >= box.Min.x && to.x <= box.Max.x && to.z >= box.Min.z && to.z <= box.Max.z;
                if (over && !joined && !box.transform.IsUnder(body.transform) && from.y + bottom >= box.Max.y - 1e-4f && to.y + bottom < box.Max.y)
                {
                    to.y = box.Max.y - bottom;
                    body.velocity = new Vector3(body.velocity.x, 0f, body.velocity.z);
                }
            }
            return to;
        }

        // Beyond maxDistance (+ tolerance) the spring pulls the bodies together, under minDistance it pushes them apart, and
        // the damper works against their relative speed. Solved implicitly (as the engine's soft joints are), so stiff
        // springs stay stable; a kinematic body, or one with a pending MovePosition, does not give way.
        private static void Pull(SpringJoint joint, float step)
        {
            Rigidbody a = joint.GetComponent<Rigidbody>();
            Rigidbody b = joint.connectedBody;
            float distance = a != null && b != null && b.gameObject.activeInHierarchy ? Vector3.Distance(a.position, b.position) : 0f;
            float free = Free(a) + Free(b);
            if (distance < 1e-6f || free <= 0f || distance <= joint.maxDistance + joint.tolerance && distance >= joint.minDistance - joint.tolerance)
            {
                return;
            }
            Vector3 axis = (b.position - a.position) / distance;
            float stretch = distance > joint.maxDistance ? distance - joint.maxDistance : distance - joint.minDistance;
            float speed = Vector3.Dot(b.velocity - a.velocity, axis);
            float mass = 1f / free;
            float impulse = mass * ((mass * speed - step * joint.spring * stretch) / (mass + step * joint.damper + step * step * joint.spring) - speed);
            a.velocity -= axis * (impulse * Free(a));
            b.velocity += axis * (impulse * Free(b));
        }

        private static float Free(Rigidbody body) => body.isKinematic || body.move.HasValue ? 0f : 1f / (body.mass > 0f ? body.mass : 1f);
    }
}
