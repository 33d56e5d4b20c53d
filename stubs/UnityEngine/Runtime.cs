// Stand-in for Unity's frame clock, keyboard and animator (plain). The host (the example, a test) sets the
// clock and the keys that went down in the current frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 0.02f;
        public static double unscaledTimeAsDouble { get; set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static float unscaledDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }
    }

    public enum KeyCode
    {
        None = 0,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }

    public static class Input
    {
        /// <summary>The keys pressed down in this frame; the host fills and clears it.</summary>
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
        public int tagHash;
        public float normalizedTime;
        public float length;
        public float speed;
        public float speedMultiplier;
    }

    /// <summary>An animator with no layers and no states: nothing plays in the stand-in.</summary>
    public class Animator : Behaviour
    {
        public float speed = 1f;
        public int layerCount => 0;

        public static int StringToHash(string name)
        {
            unchecked
            {
                var hash = (int)2166136261;
                foreach (var character in name) hash = (hash ^ character) * 16777619;
                return hash;
            }
        }

        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public int GetLayerIndex(string layerName) => -1;
        public bool HasState(int layerIndex, int stateID) => false;
        public int GetInteger(int id) => 0;
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer) { }
    }
}
