/*
 * Holds one hair-colour editing session for the customisation panel. PreUpdate runs before the
 * panel's Update; it starts or renews the session and loads the player's stored colour. PostUpdate
 * writes the edited colour back and refreshes the sliders, and SetFromNative takes slider edits in
 * between. The colour is kept as RGB plus a separate intensity.
 */
using UnityEngine;

namespace ValheimBarber;

internal static class HairSession
{
    internal const float MinBrightness = 0.1f;
    internal const float MaxBrightness = 2f;

    private static PlayerCustomizaton _active;
    /// <summary>
    /// -100 makes the two-frame gap check fail until PreUpdate first runs.
    /// </summary>
    private static int _lastFrame = -100;

    private static Color _rgb = Color.white;
    private static float _intensity = 1f;

    private static Vector3 Current => new Vector3(_rgb.r, _rgb.g, _rgb.b) * _intensity;

    internal static bool CustomActive =>
        _active != null &&
        Time.frameCount - _lastFrame <= 2 &&
        PanelActive(_active) &&
        NativeSliders.IsReplaced(_active);

    private static bool PanelActive(PlayerCustomizaton pc)
    {
        if (pc == null) return false;
        if (pc.m_rootPanel != null) return pc.m_rootPanel.activeInHierarchy;
        return pc.isActiveAndEnabled;
    }

    internal static void PreUpdate(PlayerCustomizaton pc)
    {
        if (!PanelActive(pc)) return;
        var player = HairColor.GetPlayer(pc);
        if (player == null) return;

        // A different panel or a gap of more than two frames counts as a new session, so the
        // stored colour is reloaded instead of reusing stale values.
        if (pc != _active || Time.frameCount - _lastFrame > 2)
        {
            _active = pc;
            NativeSliders.Ensure(pc);
            SetFrom(HairColor.Get(player));
        }

        _lastFrame = Time.frameCount;
    }

    internal static void PostUpdate(PlayerCustomizaton pc)
    {
        if (pc != _active || !PanelActive(pc) || !NativeSliders.IsReplaced(pc)) return;
        var player = HairColor.GetPlayer(pc);
        if (player == null) return;

        HairColor.Set(player, Current);
        NativeSliders.Sync(pc, _rgb, _intensity);
    }

    internal static void SetFromNative(Color rgb, float intensity)
    {
        if (_active == null) return;
        _rgb = rgb;
        _intensity = Mathf.Max(MinBrightness, intensity);
        var player = HairColor.GetPlayer(_active);
        if (player != null) HairColor.Set(player, Current);
    }

    internal static void EndSession()
    {
        _active = null;
        _lastFrame = -100;
    }

    private static void SetFrom(Vector3 v)
    {
        float max = Mathf.Max(v.x, Mathf.Max(v.y, v.z));
        // Intensity never drops below 1. For example, (2, 1, 0.5) gives intensity 2 and RGB (1,
        // 0.5, 0.25), while (0.5, 0.2, 0.1) keeps intensity 1 and its RGB unchanged.
        _intensity = max > 1f ? max : 1f;
        _rgb = new Color(
            Mathf.Clamp01(v.x / _intensity),
            Mathf.Clamp01(v.y / _intensity),
            Mathf.Clamp01(v.z / _intensity));
    }
}
