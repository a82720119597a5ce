/*
 * Registers the mod with BepInEx and binds three eye settings. On a machine with a graphics device
 * it then creates a Harmony instance and applies Patches; on a headless one it stops after
 * binding.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ValheimBarber;

[BepInPlugin(ModGUID, ModName, ModVersion)]
public class Plugin : BaseUnityPlugin
{
    public const string ModGUID = "galvomex.valheimbarber";
    public const string ModName = "ValheimBarber";
    public const string ModVersion = "1.0.0";

    internal static ManualLogSource Log;
    internal static HarmonyLib.Harmony Harmony;

    internal static ConfigEntry<bool> CfgEyesEnabled;
    internal static ConfigEntry<string> CfgEyeDefaultColor;
    internal static ConfigEntry<float> CfgEyeDefaultBrightness;

    /// <summary>
    /// Falls back to true if read before Awake has bound the setting.
    /// </summary>
    internal static bool EyesEnabled => CfgEyesEnabled?.Value ?? true;

    private void Awake()
    {
        Log = Logger;
        CfgEyesEnabled = Config.Bind("Eyes", "Enabled", true,
            "Show glowing eyes on every player. Off hides them without erasing anyone's saved colour.");
        CfgEyeDefaultColor = Config.Bind("Eyes", "DefaultColor", "#00FFFF",
            "Eye colour (hex, with or without #) for players who have saved none.");
        CfgEyeDefaultBrightness = Config.Bind("Eyes", "DefaultBrightness", 1f,
            "Eye brightness (0-4) for players who have saved none.");
        // The settings are bound before this check, so they exist in the config file even where
        // the mod stays inactive.
        if (UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            Log.LogInfo("ValheimBarber: servidor dedicado detectado, mod inativo (é só client-side).");
            return;
        }
        Harmony = new HarmonyLib.Harmony(ModGUID);
        Patches.Apply(Harmony);
        Log.LogInfo($"{ModName} {ModVersion} carregado.");
    }

    private void OnDestroy()
    {
        // Null-conditional because Harmony is never created on a headless machine; UnpatchSelf
        // removes only the patches under this mod's ID.
        Harmony?.UnpatchSelf();
    }
}
