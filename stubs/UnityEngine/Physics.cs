// Stand-in for the Unity engine's physics (Rigidbody, colliders, Physics queries, ConfigurableJoint).
// The engine can't run here: nothing is simulated. Rigidbodies keep the velocities they are given and
// change them only through AddForce/AddTorque; queries are computed against the level's box colliders,
// taken as axis-aligned boxes.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RotationDriveMode { XYAndZ, Slerp }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        /// <summary>
        /// Setting this has no effect here: AddForce and AddTorque still change the velocities.
        /// Unity applies no forces to a kinematic body.
        /// </summary>
        public bool isKinematic { get; set; }

        // The mod only uses ForceMode.Acceleration: the velocity changes by force × fixed delta time.
        public void AddForce(Vector3 force, ForceMode mode) => velocity += force * Time.fixedDeltaTime;
        /// <summary>
        /// As with AddForce, the mode is ignored and the velocity changes the moment this is
        /// called. Unity adds the change during the next physics step.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode) => angularVelocity += torque * Time.fixedDeltaTime;
    }

    public class PhysicMaterial
    {
        public float dynamicFriction { get; set; } = 0.6f;
    }

    public class Collider : Component
    {
        public PhysicMaterial sharedMaterial { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        internal void Bounds(out float[] min, out float[] max)
        {
            Vector3 c = transform.position + center, h = size * 0.5f;
            min = new[] { c.x - h.x, c.y - h.y, c.z - h.z };
            max = new[] { c.x + h.x, c.y + h.y, c.z + h.z };
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
    }

    public static class Physics
    {
        private static IEnumerable<BoxCollider> Boxes(int layerMask)
        {
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
                if ((layerMask & (1 << box.gameObject.layer)) != 0) yield return box;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            var hits = new List<RaycastHit>();
            foreach (BoxCollider box in Boxes(layerMask))
            {
                box.Bounds(out float[] min, out float[] max);
                // Slab test: the ray's entry and exit distances through each pair of faces.
                float enter = 0f, exit = maxDistance;
                for (int i = 0; i < 3 && enter <= exit; i++)
                {
                    if (System.MathF.Abs(d[i]) < 1e-8f)
                    {
                        if (o[i] < min[i] || o[i] > max[i]) enter = float.MaxValue;
                        continue;
                    }
                    float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                    enter = Mathf.Max(enter, Mathf.Min(t1, t2));
                    exit = Mathf.Min(exit, Mathf.Max(t1, t2));
                }
                // A ray that starts inside a box is reported here with distance 0 and its origin
                // as the point. Unity's raycasts do not detect colliders that the ray starts
                // inside.
                if (enter <= exit) hits.Add(new RaycastHit { collider = box, distance = enter, point = origin + dir * enter });
            }
            return hits.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (BoxCollider box in Boxes(layerMask))
            {
                if (count >= results.Length) break;
                box.Bounds(out float[] min, out float[] max);
                var closest = new Vector3(Mathf.Clamp(position.x, min[0], max[0]), Mathf.Clamp(position.y, min[1], max[1]), Mathf.Clamp(position.z, min[2], max[2]));
                if ((closest - position).sqrMagnitude <= radius * radius) results[count++] = box;
            }
            return count;
        }
    }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
    }

    public class ConfigurableJoint : Component
    {
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
    }
}
