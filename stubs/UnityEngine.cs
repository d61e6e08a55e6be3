// Stand-in for UnityEngine, the engine (not rebuilt): a real clock since start, an Animator's speed, and the few
// plain types that the mod and the game's stand-in name.
namespace UnityEngine
{
    using System;
    using System.Diagnostics;

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static double timeAsDouble => Clock.Elapsed.TotalSeconds;
    }

    public static class Mathf
    {
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
    }

    public class Animator
    {
        public float speed = 1;
    }

    public struct Vector3 { }
}

namespace UnityEngine.UI
{
    public class Text
    {
        public string text = "";
    }
}
