// Stand-in for UnityEngine (the engine): Random. Seeded with 0 at start and on Engine.Reset (Unity seeds from the clock),
// so runs repeat; InitState reseeds.
namespace UnityEngine
{
    public static class Random
    {
        static System.Random rng = new System.Random(0);
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        // Min inclusive, max exclusive (max returned when min >= max, as Unity returns min).
        public static int Range(int minInclusive, int maxExclusive) => minInclusive >= maxExclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
        // Both ends inclusive.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
    }
}
