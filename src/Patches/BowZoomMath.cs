using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MELNOTO.BetterCombat.Patches;

internal static class BowZoomMath
{
    internal static bool CanApply(bool alive, bool teleporting, bool cutscene,
                                  bool attached, bool inputAvailable,
                                  bool cameraOwnedElsewhere)
    {
        return alive && !teleporting && !cutscene && !attached
               && inputAvailable && !cameraOwnedElsewhere;
    }

    internal static float TransitionSpeed(bool zoomingIn, float drawSpeed,
        float releaseSpeed)
    {
        return zoomingIn ? Mathf.Max(0f, drawSpeed) : Mathf.Max(0f, releaseSpeed);
    }

    /// <summary>
    /// Exponential smoothing that moves 1 - e^(-speed*dt) of the gap per call. Example: speed 10,
    /// dt 0.016 covers about 0.148 of it. Speed 0 or negative values keep the current value.
    /// </summary>
    internal static float Step(float current, float target, float speed,
        float unscaledDeltaTime)
    {
        float safeSpeed = Mathf.Max(0f, speed);
        float safeDelta = Mathf.Max(0f, unscaledDeltaTime);
        return Mathf.Lerp(current, target,
            1f - Mathf.Exp(-safeSpeed * safeDelta));
    }
}
