// Stand-in for Unity: the host's part that seeds UnityEngine.Random (no Unity counterpart; host-only).
namespace UnityEngine
{
    public static partial class UnityHost
    {
        public static void Seed(int seed) => Random.SetSeed(seed);
    }
}
