/*
 * Holds the hair and eye colours being edited while the character customisation panel is open, and
 * lets one set of native sliders drive either. PreUpdate and PostUpdate bracket each frame of a
 * panel: PreUpdate starts a new session when the panel differs or was not seen for more than two
 * frames, loading saved values, and PostUpdate writes them to the player and refills the sliders
 * for the current mode. SetFromNative takes slider changes for whichever mode is selected.
 * EndSession puts the eyes back to their state at session start.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValheimBarber
{
    /// <summary>
    /// Session state for the hair colour editor and the eye colour sub-panel.
    /// Colour lives as RGB plus brightness, and is synced to the native sliders from there.
    /// </summary>
    internal static class HairSession
    {
        internal enum EditMode { Hair, Eyes }
        internal static EditMode Mode { get; private set; } = EditMode.Hair;

        internal const float MinBrightness = 0.1f;   // hair never goes darker than this

        private static float _eyeIntensity;

        private static Vector3 HairValue
            => new Vector3(_rgb.r, _rgb.g, _rgb.b) * _intensity;

        private static PlayerCustomizaton _active;
        private static int _lastFrame = -100;

        /// <summary>
        /// True only while the same panel was updated within the last two frames, is showing and
        /// has its sliders replaced.
        /// </summary>
        internal static bool CustomActive
            => _active != null && Time.frameCount - _lastFrame <= 2
               && PanelActive(_active) && NativeSliders.IsReplaced(_active);

        /// <summary>Uses the root panel's active state when there is one, else the component's
        /// own, to decide whether the native sliders are showing.</summary>
        private static bool PanelActive(PlayerCustomizaton pc)
        {
            if (pc == null) return false;
            // The root panel decides when present, so a hidden root hides the editor even if this
            // component is still enabled.
            if (pc.m_rootPanel != null) return pc.m_rootPanel.activeInHierarchy;
            return pc.isActiveAndEnabled;
        }

        internal static void PreUpdate(PlayerCustomizaton pc)
        {
            if (!PanelActive(pc)) return;
            var player = HairColor.GetPlayer(pc);
            if (player == null) return;
            // A different panel, or a gap of more than two frames, counts as a new session and
            // reloads everything.
            if (pc != _active || Time.frameCount - _lastFrame > 2)
            {
                _active = pc;
                Mode = EditMode.Hair;
                NativeSliders.Ensure(pc);
                SetHairFrom(HairColor.Get(player));
                // _eyeTouched starts true only when eyes were saved; the snapshot taken here is
                // what EndSession restores.
                _eyeTouched = EyeData.GetParts(player, out _eyeRgb, out _eyeIntensity);   // start from saved eyes
                _eyeStartRgb = _eyeRgb; _eyeStartIntensity = _eyeIntensity; _eyeStartSaved = _eyeTouched;
            }
            _lastFrame = Time.frameCount;
        }

        internal static void PostUpdate(PlayerCustomizaton pc)
        {
            if (pc != _active || !PanelActive(pc) || !NativeSliders.IsReplaced(pc)) return;
            var player = HairColor.GetPlayer(pc);
            if (player == null) return;
            // Hair is written every frame while the panel is up.
            HairColor.Set(player, HairValue);
            // Eyes are only written once there is a saved value or the player has edited them.
            bool eyesChanged = _eyeTouched && !EyeData.Matches(player, _eyeRgb, _eyeIntensity);
            if (eyesChanged) EyeData.Set(player, _eyeRgb, _eyeIntensity);
            // Disabling eyes mid-session drops the sliders back to hair.
            if (!Plugin.EyesEnabled) Mode = EditMode.Hair;
            if (Mode == EditMode.Hair)
                NativeSliders.Sync(pc, _rgb, _intensity, MinBrightness, MaxBrightness);
            else
                NativeSliders.Sync(pc, _eyeRgb, _eyeIntensity, 0f, EyeMaxBrightness);
        }

        internal static void SetFromNative(Color rgb, float intensity)
        {
            if (_active == null) return;
            var player = HairColor.GetPlayer(_active);

            if (Mode == EditMode.Hair)
            {
                _rgb = rgb;
                // Hair brightness below 0.1 is raised, so hair never goes fully dark.
                _intensity = Mathf.Max(MinBrightness, intensity);
                if (player != null) HairColor.Set(player, HairValue);
            }
            else
            {
                _eyeRgb = rgb;
                // Clamped to 0-4, so 5 stores as 4; any slider move counts as an edit.
                _eyeIntensity = Mathf.Clamp(intensity, 0f, EyeMaxBrightness);
                _eyeTouched = true;
                if (player != null) EyeData.Set(player, _eyeRgb, _eyeIntensity);
            }
        }

        internal static void ToggleMode()
        {
            // Eye mode is unreachable while eyes are disabled.
            if (!Plugin.EyesEnabled) { Mode = EditMode.Hair; return; }
            Mode = Mode == EditMode.Hair ? EditMode.Eyes : EditMode.Hair;
        }

        internal const float MaxBrightness = 2f;     // hair keeps the 0.1-2 range
        internal const float EyeMaxBrightness = 4f;  // eyes go brighter than hair

        private static Color _rgb = Color.white;
        private static float _intensity = 1f;
        private static Color _eyeRgb = new Color(0.25f, 0.6f, 1f);
        private static bool _eyeTouched;

        private static Color _eyeStartRgb;
        private static float _eyeStartIntensity;
        private static bool _eyeStartSaved;

        /// <summary>Panel closed without applying: put the eyes back the way they were - restore
        /// what was saved at session start, or clear whatever this session set if there was no save.</summary>
        internal static void EndSession()
        {
            var player = HairColor.GetPlayer(_active);
            if (player != null)
            {
                // With no save at session start the eyes are cleared, so they fall back to the
                // defaults.
                if (_eyeStartSaved) EyeData.Set(player, _eyeStartRgb, _eyeStartIntensity);
                else EyeData.Clear(player);
            }
            _active = null;
            // -100 guarantees the next PreUpdate starts a fresh session.
            _lastFrame = -100;
            Mode = EditMode.Hair;
        }

        private static void SetHairFrom(Vector3 v)
        {
            float mx = Mathf.Max(v.x, Mathf.Max(v.y, v.z));
            // Brightness absorbs a channel above 1: (2,1,0.5) gives brightness 2 and rgb
            // (1,0.5,0.25), while (0.5,0.2,0) keeps brightness 1 and the rgb as is.
            _intensity = mx > 1f ? mx : 1f;
            _rgb = new Color(Mathf.Clamp01(v.x / _intensity), Mathf.Clamp01(v.y / _intensity), Mathf.Clamp01(v.z / _intensity));
        }
    }
}
