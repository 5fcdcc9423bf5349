// Stand-in for UnityEngine's camera, rendering and audio components (state only; nothing is drawn or heard), written from the game's callers.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public Vector3 ScreenToWorldPoint(Vector3 p) => p;
        public Vector3 WorldToScreenPoint(Vector3 p) => p;
    }
}
