using UnityEngine;

namespace ValheimBarber;

/// <summary>
/// The hair colour of the player a customisation panel edits. A channel over 1 means a brightness
/// over 1.
/// </summary>
internal static class HairColor
{
    internal static Player GetPlayer(PlayerCustomizaton pc) => pc != null ? pc.m_player : null;

    internal static Vector3 Get(Player p) => p.m_hairColor;

    /// <summary>
    /// Goes through the game's SetHairColor, so the SetHairColor patch sees this write too.
    /// </summary>
    internal static void Set(Player p, Vector3 color) => p.SetHairColor(color);
}
