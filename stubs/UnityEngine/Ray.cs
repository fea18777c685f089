// A plain stand-in for the Unity engine's Ray, written from the plug-in's callers.
namespace UnityEngine
{
    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }

        public Vector3 origin { get; }
        public Vector3 direction { get; }
    }
}
