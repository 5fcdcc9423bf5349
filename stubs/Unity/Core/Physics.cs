// Stand-in for UnityEngine's 2D physics (Rigidbody2D, colliders, Physics2D), handed on to Aether.Physics2D; written from the game's callers.
namespace UnityEngine
{
    public static class Physics2D
    {
        internal static void StepWorld(float dt) { }
        internal static void ResetWorld() { }
    }
}
