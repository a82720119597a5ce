/*
 * Wraps the customisation panel's Update with HairSession calls and blocks the player's
 * SetHairColor while that Update runs during an active custom session. It also ends the session on
 * cancel and adds EyeGlow in each Player's Awake. InVanillaUpdate marks the span of the panel's
 * own Update: the prefix sets it after PreUpdate, and the postfix, finalizer and cancel prefix
 * clear it.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimBarber;

/// <summary>
/// Patches no painel de personalização e no SetHairColor do jogador, aplicados à mão.
/// </summary>
internal static class Patches
{
    internal static bool InVanillaUpdate;

    internal static void Apply(Harmony h)
    {
        // Sem o Update do painel o mod não faz nada.
        var update = AccessTools.DeclaredMethod(typeof(PlayerCustomizaton), "Update");
        // If Update is missing or cannot be patched, Apply returns before the other three patches
        // are added, so none of the mod's hooks run.
        if (update == null) { Plugin.Log.LogError("PlayerCustomizaton.Update não encontrado, mod desativado."); return; }
        try
        {
            h.Patch(update,
                prefix: new HarmonyMethod(typeof(Patches), nameof(Update_Prefix)),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Update_Postfix)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Update_Finalizer)));
        }
        catch (Exception e) { Plugin.Log.LogError("Falha ao patchear PlayerCustomizaton.Update: " + e); return; }

        TryPatch(h, typeof(Player), "SetHairColor", nameof(SetHairColor_Prefix));
        TryPatch(h, typeof(PlayerCustomizaton), "OnCancel", nameof(OnCancel_Prefix));
        TryPatch(h, typeof(Player), "Awake", nameof(Awake_Prefix));
    }

    /// <summary>
    /// Each optional patch fails on its own: a missing method or a Harmony error is logged, and the
    /// remaining patches are still applied.
    /// </summary>
    private static void TryPatch(Harmony h, Type type, string method, string prefix)
    {
        try
        {
            var m = AccessTools.DeclaredMethod(type, method);
            if (m == null) { Plugin.Log.LogWarning($"{type.Name}.{method} não encontrado, patch ignorado."); return; }
            h.Patch(m, prefix: new HarmonyMethod(typeof(Patches), prefix));
        }
        catch (Exception e) { Plugin.Log.LogError($"Falha ao patchear {type.Name}.{method}: {e}"); }
    }

    private static void Update_Prefix(PlayerCustomizaton __instance)
    {
        try { HairSession.PreUpdate(__instance); } catch (Exception e) { Plugin.Log.LogError(e); }
        InVanillaUpdate = true;
    }

    private static void Update_Postfix(PlayerCustomizaton __instance)
    {
        InVanillaUpdate = false;
        try { HairSession.PostUpdate(__instance); } catch (Exception e) { Plugin.Log.LogError(e); }
    }

    /// <summary>
    /// Runs even when Update throws, so the flag cannot stay true. Returning the exception
    /// unchanged lets it propagate as it would without the patch.
    /// </summary>
    private static Exception Update_Finalizer(Exception __exception)
    {
        InVanillaUpdate = false;
        return __exception;
    }

    /// <summary>
    /// Returning false skips the original SetHairColor, which happens only inside the panel's
    /// Update while CustomActive holds.
    /// </summary>
    private static bool SetHairColor_Prefix() => !InVanillaUpdate || !HairSession.CustomActive;

    /// <summary>
    /// Every player the game creates gets its glowing eyes: the local one, other clients' and the
    /// panel's preview alike.
    /// </summary>
    private static void Awake_Prefix(Player __instance) => __instance.gameObject.AddComponent<EyeGlow>();

    private static void OnCancel_Prefix()
    {
        InVanillaUpdate = false;
        HairSession.EndSession();
    }
}
