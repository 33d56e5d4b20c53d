/*
 * Smooths the camera's field of view each frame, either toward a bow-zoom target or back to the
 * game's own value. The camera postfix decides from the player's state and the zoom mode whether
 * zoom applies, then passes the current and target values to BowZoomMath. BowZoomMath picks a draw
 * or release speed and takes one exponential step. The smoothed value lives in one static field
 * kept across frames and is written to both the main camera and the sky camera.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MELNOTO.BetterCombat.Patches;

internal static class BowZoomMath
{
    /// <summary>
    /// True only when every condition is clear; any single failing check stops zoom for this frame,
    /// and the view eases back.
    /// </summary>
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
    /// Exponential smoothing that does not depend on frame rate: the fraction of the gap covered is
    /// 1 - e^(-speed*dt). With speed 10 and dt 0.1 that is about 0.63, so a step from 60 toward 30
    /// lands near 41. A negative speed or delta clamps to zero, giving a fraction of 0 and no
    /// movement.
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

/// <summary>
/// Runs after the game set the field of view from m_fov. While Camera.BowZoom applies the view moves toward
/// BowZoomFov, otherwise back toward m_fov; Off leaves the camera alone. Visual and local: no policy.
/// </summary>
[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
internal static class BowZoomCameraPatch
{
    /// <summary>
    /// The smoothed field of view; NaN until the first frame, and again after Off.
    /// </summary>
    private static float _fieldOfView = float.NaN;

    private static void Postfix(GameCamera __instance, Camera ___m_camera, float dt)
    {
        var settings = Plugin.Settings;
        if (settings == null || settings.BowZoom.Value == BowZoomMode.Off || !___m_camera)
        {
            _fieldOfView = float.NaN;
            return;
        }
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData weapon = player ? player.GetCurrentWeapon() : null;
        bool zooming = player
            && BowZoomMath.CanApply(!player.IsDead(), player.IsTeleporting(), player.InCutscene(),
                player.IsAttached(), DodgeInput.GameplayInputAvailable(), GameCamera.InFreeFly())
            && (settings.BowZoom.Value == BowZoomMode.WhileDrawing
                ? player.IsDrawingBow()
                : weapon != null && weapon.m_shared != null && WeaponKinds.IsBow(weapon.m_shared.m_skillType));
        // Seeding from m_fov on the first frame, or after Off, keeps the view from jumping; Lerp
        // from NaN would keep producing NaN.
        if (float.IsNaN(_fieldOfView)) _fieldOfView = __instance.m_fov;
        _fieldOfView = BowZoomMath.Step(_fieldOfView,
            zooming ? settings.BowZoomFov.Value : __instance.m_fov,
            BowZoomMath.TransitionSpeed(zooming, settings.BowZoomDrawSpeed.Value,
                settings.BowZoomReleaseSpeed.Value), dt);
        ___m_camera.fieldOfView = _fieldOfView;
        if (__instance.m_skyCamera) __instance.m_skyCamera.fieldOfView = _fieldOfView;
    }
}
