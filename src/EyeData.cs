/*
 * Keeps a player's eye colour in two places: as "r;g;b;brightness" text in the player's custom
 * data, which the editor reads and rewrites, and as one combined emission Vector3 in the player's
 * ZDO, which is what other clients read. Set writes both and then makes the player's EyeGlow
 * re-read on its next frame, while Clear removes only the text entry. GetParts falls back to the
 * configured default colour and brightness whenever nothing usable is saved. Combine turns an RGB
 * plus brightness into the single vector that both EyeGlow and the ZDO use.
 */
using HarmonyLib;
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace ValheimBarber
{
    /// <summary>
    /// Eye colour storage and transport.
    ///   - m_customData: holds the RGB + brightness the wearer picked.
    ///   - ZDO: the combined emission value rides along with the player object, written only
    ///     when it actually changes. This is what reaches remote clients.
    /// </summary>
    internal static class EyeData
    {
        /// <summary>
        /// Hashed once from fixed text, so every client derives the same ZDO key.
        /// </summary>
        internal static readonly int ZdoKey = "ValheimBarber_EyeColor".GetStableHashCode();

        /// <summary>
        /// Looked up once by reflection; if the lookup finds nothing, NView returns null instead of
        /// throwing.
        /// </summary>
        private static readonly FieldInfo NviewField = AccessTools.Field(typeof(Character), "m_nview");

        internal static ZNetView NView(Player p)
            => p != null ? NviewField?.GetValue(p) as ZNetView : null;

        private const string Key = "ValheimBarber_EyeColor";
        /// <summary>
        /// The floor means a black colour at positive brightness still gives a non-zero vector, and
        /// EyeGlow treats Vector3.zero as eyes off; for example (0,0,0) at brightness 2 gives
        /// (0.006,0.006,0.006).
        /// </summary>
        private const float MinChannel = 0.003f;

        /// <summary>The single emission value from an RGB + brightness. Each channel is floored at a
        /// small minimum before the brightness is applied.</summary>
        internal static Vector3 Combine(Color rgb, float intensity)
        {
            // Zero or negative brightness always maps to exactly zero, the "no eyes" value.
            if (intensity <= 0f) return Vector3.zero;
            return new Vector3(Mathf.Max(MinChannel, rgb.r),
                               Mathf.Max(MinChannel, rgb.g),
                               Mathf.Max(MinChannel, rgb.b)) * intensity;
        }

        /// <summary>Server-configured default RGB. Alpha is dropped; brightness lives separately in DefaultBrightness.</summary>
        internal static Color DefaultColor
        {
            get
            {
                var hex = Plugin.CfgEyeDefaultColor?.Value ?? "#00FFFF";
                // Accepts a configured value written without the leading '#'; a value that still
                // fails to parse falls back to the same cyan as the unset default.
                if (!string.IsNullOrEmpty(hex) && !hex.StartsWith("#")) hex = "#" + hex;
                if (!ColorUtility.TryParseHtmlString(hex, out var c))
                    return new Color(0f, 1f, 1f);
                return new Color(c.r, c.g, c.b);
            }
        }

        /// <summary>Server-configured default brightness, clamped to 0-4.</summary>
        internal static float DefaultBrightness
            => Plugin.CfgEyeDefaultBrightness != null
                ? Mathf.Clamp(Plugin.CfgEyeDefaultBrightness.Value, 0f, HairSession.EyeMaxBrightness)
                : 1f;

        /// <summary>The RGB + brightness the wearer has set. The eyes default to the server's configured colour and brightness,
        /// so a player who never opens the paint panel
        /// still gets them.</summary>
        internal static bool GetParts(Player p, out Color rgb, out float intensity)
        {
            rgb = DefaultColor;                       // fallback default when nothing has been saved yet
            intensity = DefaultBrightness;
            // False means nothing is saved, and callers rely on that to tell a stored choice apart
            // from the defaults left in the out values.
            if (p == null || p.m_customData == null) return false;
            if (!p.m_customData.TryGetValue(Key, out var val) || string.IsNullOrEmpty(val)) return false;
            // format "r;g;b" (0-1) or "r;g;b;i". A saved value ALWAYS beats the server default.
            var parts = val.Split(';');
            var n = new float[parts.Length];
            for (int j = 0; j < parts.Length; j++)
                float.TryParse(parts[j], NumberStyles.Float, CultureInfo.InvariantCulture, out n[j]);
            if (parts.Length >= 4)                    // new format: r;g;b;brightness
            {
                rgb = new Color(Mathf.Clamp01(n[0]), Mathf.Clamp01(n[1]), Mathf.Clamp01(n[2]));
                intensity = Mathf.Max(0f, n[3]);
                return true;
            }
            // Legacy values fold brightness into the channels, so the largest channel becomes the
            // brightness: "0.5;1;2" gives rgb (0.25,0.5,1) and brightness 2.
            if (parts.Length == 3)                    // legacy r;g;b RGB-max fold
            {
                var mx = Mathf.Max(n[0], Mathf.Max(n[1], n[2]));
                if (mx <= 0f) { intensity = 0f; return true; }
                rgb = new Color(n[0] / mx, n[1] / mx, n[2] / mx);
                intensity = mx;
                return true;
            }
            // One or two pieces are not a recognised format, so the defaults stay in place and the
            // value counts as unsaved.
            return false;
        }

        /// <summary>True when the player's saved eye state already equals this pair, so applying it
        /// again would just re-save the same eyes. Runs every frame the paint panel is up.</summary>
        internal static bool Matches(Player p, Color rgb, float intensity)
            => GetParts(p, out var cur, out var curI)
               && Mathf.Abs(curI - intensity) < 0.001f
               && Mathf.Abs(cur.r - rgb.r) < 0.001f
               && Mathf.Abs(cur.g - rgb.g) < 0.001f
               && Mathf.Abs(cur.b - rgb.b) < 0.001f;

        internal static void Clear(Player p)
        {
            if (p == null) return;
            // Only the text entry goes; the ZDO keeps its value until the local EyeGlow reads
            // again, now getting the server default from GetParts and pushing that.
            p.m_customData?.Remove(Key);
            var eg = p.GetComponent<EyeGlow>();
            if (eg != null) eg.Refresh();
        }

        internal static void Set(Player p, Color rgb, float intensity)
        {
            if (p == null) return;
            if (p.m_customData != null)
                p.m_customData[Key] = string.Format(CultureInfo.InvariantCulture,
                    "{0:0.####};{1:0.####};{2:0.####};{3:0.####}", rgb.r, rgb.g, rgb.b, Mathf.Max(0f, intensity));
            // The ZDO holds only the combined vector, because remote clients need just the final
            // emission.
            PushToZdo(p, Combine(rgb, intensity));
            var eg = p.GetComponent<EyeGlow>();
            if (eg != null) eg.Refresh();
        }

        /// <summary>Pushes the final emission value into the player's ZDO (owner only). No-op when
        /// it is unchanged, so calling this every frame just compares a Vector3.</summary>
        internal static void PushToZdo(Player p, Vector3 v)
        {
            var nview = NView(p);
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            var zdo = nview.GetZDO();
            if (zdo == null) return;
            // Writing only on change keeps this per-frame call from producing ZDO updates while
            // nothing changes.
            if (zdo.GetVec3(ZdoKey, Vector3.zero) != v) zdo.Set(ZdoKey, v);
        }
    }
}
