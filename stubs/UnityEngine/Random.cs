// A plain stand-in for the Unity engine's Random, written from the plug-in's callers.
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        // A value between minInclusive and maxInclusive.
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t;
            lock (Source) t = (float)Source.NextDouble();
            return minInclusive + (maxInclusive - minInclusive) * t;
        }
    }
}
