// Stand-in for Unity's 2D physics (UnityEngine): bodies of mass 1 and inertia 1 moved by gravity, damping,
// forces and torques each fixed step; colliders are points at their object's position.
using System.Linq;

namespace UnityEngine
{
    public class Rigidbody2D : Component
    {
        public float gravityScale = 1f;
        public float linearDamping;
        public Vector2 linearVelocity;
        float angularVelocity; // degrees per second
        Vector2 force;
        float torque;

        public void AddForce(Vector2 f) { force.x += f.x; force.y += f.y; }
        public void AddTorque(float t) => torque += t;

        internal void Step(float dt)
        {
            linearVelocity.x += force.x * dt;
            linearVelocity.y += (force.y - 9.81f * gravityScale) * dt;
            linearVelocity = linearVelocity * (1f / (1f + dt * linearDamping));
            angularVelocity += torque * Mathf.Rad2Deg * dt;
            force = default;
            torque = 0;
            transform.position += linearVelocity * dt;
            transform.rotation = Quaternion.Euler(0, 0, transform.rotation.eulerAngles.z + angularVelocity * dt);
        }
    }

    public class Collider2D : Component { }

    public static class Physics2D
    {
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius) =>
            Object.FindObjectsOfType<Collider2D>().Where(c => Vector2.Distance(point, c.transform.position) <= radius).ToArray();
    }
}
