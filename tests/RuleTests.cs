/*
 * Checks the eye-colour rules through a running scene: parsing and matching of the saved value,
 * settings defaults, how brightness is limited for hair and for eyes, when an editing session
 * ends, how the eye shell is cut from the body mesh, and how the sliders are fitted into panels of
 * different shapes. Each test starts its own scene via the base class, so settings written before
 * the start take effect and log text can be asserted afterwards.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimBarber.Example;
using Xunit;

namespace ValheimBarber.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests : PluginTest
{
    /// <summary>
    /// Writes the value into the player's custom data, or removes the key when null, then reads it
    /// back through EyeData.GetParts so each case starts from a known saved state.
    /// </summary>
    private static (bool saved, Vector3 rgb, float brightness) Parts(Player p, string value)
    {
        if (value == null) p.m_customData.Remove(EyeKey); else p.m_customData[EyeKey] = value;
        bool saved = EyeData.GetParts(p, out var rgb, out var brightness);
        return (saved, new Vector3(rgb.r, rgb.g, rgb.b), brightness);
    }

    [Fact]
    public void SavedEyeValuesAreReadInEitherFormat()
    {
        var p = Start(frames: 0).Local;
        var cyan = new Vector3(0f, 1f, 1f);
        // The four-part form is clamped: 1.5 becomes 1, -1 becomes 0, and brightness -2 becomes 0.
        Assert.Equal((true, new Vector3(1f, 0.4f, 0f), 0f), Parts(p, "1.5;0.4;-1;-2"));
        // The three-part form is divided by its largest part: 0.5/2, 1/2, 2/2 give (0.25, 0.5, 1),
        // and that largest part, 2, becomes the brightness.
        Assert.Equal((true, new Vector3(0.25f, 0.5f, 1f), 2f), Parts(p, "0.5;1;2"));
        // With all three parts zero there is no largest part to divide by, so the colour falls
        // back to cyan with brightness 0, and the value still counts as saved.
        Assert.Equal((true, cyan, 0f), Parts(p, "0;0;0"));
        // Fewer than three parts, or no key at all, count as unsaved and give cyan at brightness
        // 1.
        Assert.Equal((false, cyan, 1f), Parts(p, "0.5;1"));
        Assert.Equal((false, cyan, 1f), Parts(p, "0.5"));
        Assert.Equal((false, cyan, 1f), Parts(p, null));

        Parts(p, "0.2;0.4;0.6;2.5");
        Assert.True(EyeData.Matches(p, new Color(0.2f, 0.4f, 0.6f), 2.5f));
        // A difference of 0.1 in either brightness or one channel is enough to fail the match.
        Assert.False(EyeData.Matches(p, new Color(0.2f, 0.4f, 0.6f), 2.4f));
        Assert.False(EyeData.Matches(p, new Color(0.2f, 0.5f, 0.6f), 2.5f));
    }

    [Fact]
    public void DefaultsAndTheCombinedValue()
    {
        // An unreadable colour falls back to cyan, and brightness 9 is clamped to 4.
        WriteSettings("DefaultColor = not a colour\nDefaultBrightness = 9\n");
        Start(frames: 0);
        Assert.Equal(new Color(0f, 1f, 1f), EyeData.DefaultColor);
        Assert.Equal(4f, EyeData.DefaultBrightness);

        Near(new Vector3(0.006f, 1f, 0.006f), EyeData.Combine(new Color(0f, 0.5f, 0f), 2f));
        // Zero or negative brightness gives black whatever the colour.
        Assert.Equal(Vector3.zero, EyeData.Combine(new Color(1f, 1f, 1f), 0f));
        Assert.Equal(Vector3.zero, EyeData.Combine(new Color(1f, 1f, 1f), -1f));
    }

    [Fact]
    public void SliderBrightnessIsFlooredForHairAndClampedForEyes()
    {
        var s = Start();
        HairSession.SetFromNative(new Color(1f, 0.5f, 0f), 0.01f);
        // Brightness 0.01 is raised to 0.1, so the hair becomes (1, 0.5, 0) × 0.1.
        Near(new Vector3(0.1f, 0.05f, 0f), s.Local.m_hairColor);

        EyesMode(s);
        HairSession.SetFromNative(new Color(1f, 0.5f, 0f), 5f);
        // In eyes mode, brightness 5 is clamped to 4 and saved as r;g;b;brightness.
        Assert.Equal("1;0.5;0;4", Saved(s.Local));
        HairSession.SetFromNative(new Color(1f, 0.5f, 0f), 0f);
        s.Frames(6);
        Assert.Equal("1;0.5;0;0", Saved(s.Local));
        // At brightness 0 the eyes are hidden on both the local and the remote player.
        Assert.False(EyesShown(s.Local) || EyesShown(s.Remote));
    }

    [Fact]
    public void TheSessionEndsAfterTwoFramesUnseen()
    {
        var s = Start();
        s.Drag(1, 0.2f);
        s.Panel.m_rootPanel.SetActive(false);
        s.Frames(1);
        s.Local.SetHairColor(Vector3.one);
        s.Panel.m_rootPanel.SetActive(true);
        s.Frames(1);
        // After one unseen frame the session survives and puts the dragged colour back over the
        // reset.
        Near(new Vector3(0.2f, 0.5f, 0.3f), s.Local.m_hairColor);

        s.Panel.m_rootPanel.SetActive(false);
        s.Frames(2);
        s.Local.SetHairColor(Vector3.one);
        s.Panel.m_rootPanel.SetActive(true);
        s.Frames(1);
        // After two unseen frames the session has ended, so the reopened sliders read the reset
        // white hair at brightness 1.
        Near(new[] { 1f, 1f, 1f, 1f }, Values(s));
    }

    private static Mesh WithUvs(Mesh mesh, System.Func<Vector2, Vector2> uv)
    {
        mesh.uv = mesh.uv.Select(uv).ToArray();
        return mesh;
    }

    /// <summary>
    /// Swaps the body mesh, lets two frames rebuild the shell, and counts its vertices, or 0 when
    /// no skinned shell exists.
    /// </summary>
    private static int ShellVertices(Scene s, Mesh body)
    {
        s.Body.sharedMesh = body;
        s.Frames(2);
        return Scene.Eyes(s.Local) is SkinnedMeshRenderer shell ? shell.sharedMesh.vertices.Length : 0;
    }

    [Fact]
    public void TheShellIsCutFromTheEyeSockets()
    {
        var s = Start();
        // Flipped V coordinates still yield both sockets, 8 vertices, and the flip is logged.
        Assert.Equal(8, ShellVertices(s, WithUvs(Scene.BodyMesh(), uv => new Vector2(uv.x, 1f - uv.y))));
        Assert.Contains("V invertido", Log);

        // Submesh 0 holds the left eye and the torso, submesh 1 the right eye: only 0 is cut.
        var split = Scene.BodyMesh();
        var tris = split.GetTriangles(0);
        split.subMeshCount = 2;
        split.SetTriangles(tris.Take(6).Concat(tris.Skip(12)), 0);
        split.SetTriangles(tris.Skip(6).Take(6), 1);
        // Only the left eye's 4 vertices are cut.
        Assert.Equal(4, ShellVertices(s, split));
        // With no eye in submesh 0, the others are searched.
        var eyesLater = Scene.BodyMesh();
        eyesLater.subMeshCount = 2;
        eyesLater.SetTriangles(tris.Skip(12), 0);
        eyesLater.SetTriangles(tris.Take(12), 1);
        Assert.Equal(8, ShellVertices(s, eyesLater));

        // With every UV at one point no socket is found, so no shell is made.
        Assert.Equal(0, ShellVertices(s, WithUvs(Scene.BodyMesh(), uv => new Vector2(0.1f, 0.1f))));
    }

    [Fact]
    public void WithoutAWoodenFrameOnlyTheSlidersAreAdded()
    {
        var s = Start(s => Object.Destroy(s.Wood.GetComponent<Image>()));
        Assert.Contains("[Warning: ValheimBarber] Quadro de madeira não encontrado", Log);
        Assert.Equal(4, s.Sliders.Count);
        // The Ok button is expected to end at a yMin of 583.
        Assert.Equal(583f, Scene.ScreenRect(s.Canvas.GetComponentsInChildren<Button>().First(b => b.name == "Ok")).yMin);
    }

    [Fact]
    public void InALayoutGroupTheRowsAreInsertedInSiblingOrder()
    {
        var s = Start(s => s.Rows.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 20f);
        // The hair tone and hair level rows are relabelled Red and Green, and the new Blue and
        // Brightness rows are inserted before Buttons.
        Assert.Equal(new[] { "Beard", "HairTone", "HairLevel", "ValheimBarber_Row_Blue", "ValheimBarber_Row_Brightness", "Buttons" },
            Enumerable.Range(0, s.Rows.childCount).Select(i => s.Rows.GetChild(i).name));
        Assert.Equal(new[] { "Beard | < | Beard 0 | >", "Red | [0.8 of 0-1]", "Green | [0.5 of 0-1]", "Blue | [0.3 of 0-1]",
            "Brightness | [1 of 0.1-2]", "OK | Cancel" }, Lines(s));
    }

    [Fact]
    public void APanelWithoutTheHairSlidersStaysAsItIs()
    {
        var s = Start(s => s.Panel.m_hairLevel = null);
        Assert.Contains("[Error: ValheimBarber] Não deu pra criar os sliders no painel", Log);
        // The panel keeps its original rows and labels.
        Assert.Equal(new[] { "Beard | < | Beard 0 | >", "Hair tone | [0.5 of 0-1]", "Hair level | [1 of 0-1]", "OK | Cancel" }, Lines(s));
    }
}
