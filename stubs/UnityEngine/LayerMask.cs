// A plain stand-in for the Unity engine's LayerMask (a bit per layer), written from the plug-in's callers.
namespace UnityEngine
{
    public struct LayerMask
    {
        private int _mask;

        public int value { get => _mask; set => _mask = value; }

        public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };
        public static implicit operator int(LayerMask mask) => mask._mask;
    }
}
