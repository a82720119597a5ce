using System.Collections.Generic;

namespace ValheimBarber;

/// <summary>
/// The labels this mod writes, in the game's selected language: Brazilian Portuguese, or English
/// for any other.
/// </summary>
internal static class Translations
{
    private static readonly string[] SliderNamesEn = { "Red", "Green", "Blue", "Brightness" };
    private static readonly string[] SliderNamesPt = { "Vermelho", "Verde", "Azul", "Brilho" };

    private static readonly Dictionary<string, string> TextEn = new Dictionary<string, string>
    {
        ["edit"] = "Edit", ["hair"] = "Hair", ["eyes"] = "Eyes",
    };
    private static readonly Dictionary<string, string> TextPt = new Dictionary<string, string>
    {
        ["edit"] = "Editar", ["hair"] = "Cabelo", ["eyes"] = "Olhos",
    };

    private static bool Portuguese => Localization.instance?.GetSelectedLanguage() == "Portuguese_Brazilian";

    /// <summary>Red, green, blue and brightness, in slider index order.</summary>
    internal static string[] SliderNames => Portuguese ? SliderNamesPt : SliderNamesEn;

    /// <summary>The text for "edit", "hair" or "eyes".</summary>
    internal static string Text(string key) => (Portuguese ? TextPt : TextEn)[key];
}
