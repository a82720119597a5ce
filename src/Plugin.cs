using BepInEx;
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

    private void Awake()
    {
        Log = Logger;
        // A dedicated server has no graphics device and no panel UI, so nothing is patched there.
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
        // Removes only the patches registered under this mod's id.
        Harmony?.UnpatchSelf();
    }
}
