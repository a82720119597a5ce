using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimBarber.Example;
using Xunit;

namespace ValheimBarber.Tests;

/// <summary>One test a job of ../shared/jobs.md, run as the example runs it.</summary>
public class JobTests : PluginTest
{
    /// <summary>
    /// The methods the plugin's own ID must patch on a client, written as "Type.Method"; the check
    /// compares them in sorted order.
    /// </summary>
    private static readonly string[] Patched = { "PlayerCustomizaton.Update", "Player.SetHairColor", "PlayerCustomizaton.OnCancel", "Player.Awake" };

    /// <summary>
    /// Walks the patched methods of every Harmony instance and keeps those whose patch info names
    /// the given owner, so another mod's patch on the same method is not counted.
    /// </summary>
    private static IEnumerable<string> PatchedBy(string owner)
        => Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(owner))
            .Select(m => m.DeclaringType.Name + "." + m.Name);

    [Fact]
    public void StartOnAClient()
    {
        Start(frames: 0);
        Assert.Contains("[Info: ValheimBarber] ValheimBarber 1.0.0 carregado.", Log);
        Assert.Contains("DefaultColor = #00FFFF", File.ReadAllText(SettingsFile));
        Assert.Equal(Patched.OrderBy(n => n), PatchedBy(Plugin.ModGUID).OrderBy(n => n));
        var update = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(PlayerCustomizaton), "Update"));
        // These counts include every owner's patches, so they hold only while no other patch sits
        // on Update.
        Assert.Equal(new[] { 1, 1, 1 }, new[] { update.Prefixes.Count, update.Postfixes.Count, update.Finalizers.Count });
    }

    [Fact]
    public void StartOnADedicatedServer()
    {
        var s = Start(server: true);
        Assert.Contains("servidor dedicado detectado, mod inativo", Log);
        Assert.Empty(PatchedBy(Plugin.ModGUID));
        // With no patch applied, the panel shows the game's own tone and level sliders in place of
        // the colour rows.
        Assert.Equal(new[] { "Beard | < | Beard 0 | >", "Hair tone | [0.5 of 0-1]", "Hair level | [1 of 0-1]", "OK | Cancel" }, Lines(s));
    }

    /// <summary>
    /// A void prefix lets the original run; it only gives another owner a patch on a method the
    /// plugin also patches.
    /// </summary>
    private static void Nothing() { }

    [Fact]
    public void Unload()
    {
        var s = Start();
        var other = new Harmony("other.mod");
        other.Patch(AccessTools.DeclaredMethod(typeof(Player), "SetHairColor"), prefix: new HarmonyMethod(typeof(JobTests), nameof(Nothing)));
        try
        {
            // Destroying the plugin must remove its own patches and leave other.mod's prefix on
            // SetHairColor in place.
            Object.Destroy(s.Plugin);
            Assert.Empty(PatchedBy(Plugin.ModGUID));
            Assert.Equal(new[] { "Player.SetHairColor" }, PatchedBy("other.mod"));
        }
        finally { other.UnpatchAll("other.mod"); }
    }

    [Fact]
    public void RgbSliders()
    {
        var s = Start(frames: 0);
        // OK's bottom edge is measured with the root panel inactive, as the baseline for the check
        // after it opens.
        s.Panel.m_rootPanel.SetActive(false);
        s.Frames(1);
        var ok = s.Canvas.GetComponentsInChildren<Button>(true).Last();
        float okBottom = Scene.ScreenRect(ok).yMin;
        s.Panel.m_rootPanel.SetActive(true);
        s.Frames(1);
        Assert.Equal(new[] { "Beard | < | Beard 0 | >", "Edit | < | Hair | >", "Red | [0.8 of 0-1]", "Green | [0.5 of 0-1]",
            "Blue | [0.3 of 0-1]", "Brightness | [1 of 0.1-2]", "OK | Cancel" }, Lines(s));
        Assert.Equal(new[] { 0.85f, 0.25f, 0.25f, 0.95f }, s.Sliders.Select(x => x.fillRect.GetComponent<Image>().color.r));
        // Two slider rows and the edit row, 60 px each, push OK down; the frame still holds it.
        Assert.Equal(okBottom - 180f, Scene.ScreenRect(ok).yMin, 0.01f);
        // The frame behind the rows ends 22 px below the bottom of OK's parent, so it moves down
        // with OK.
        Assert.Equal(Scene.ScreenRect(ok.transform.parent).yMin - 22f, Scene.ScreenRect(s.Wood).yMin, 0.01f);
    }

    private static readonly List<(Vector3 color, bool ran)> HairWrites = new List<(Vector3, bool)>();
    /// <summary>
    /// A Harmony postfix must be static, so the writes go to a static list; Harmony fills
    /// __runOriginal with false when a prefix skipped the original.
    /// </summary>
    private static void RecordHairWrite(Vector3 color, bool __runOriginal) => HairWrites.Add((color, __runOriginal));

    [Fact]
    public void HairColour()
    {
        var s = Start();
        var recorder = new Harmony("test.recorder");
        recorder.Patch(AccessTools.DeclaredMethod(typeof(Player), "SetHairColor"), postfix: new HarmonyMethod(typeof(JobTests), nameof(RecordHairWrite)));
        try
        {
            HairWrites.Clear();
            s.Drag(1, 0.2f);
            s.Drag(4, 1.5f);
            s.Frames(1);
            // Red 0.2 with brightness 1.5 gives (0.2, 0.5, 0.3) × 1.5 = (0.3, 0.75, 0.45).
            Near(new Vector3(0.3f, 0.75f, 0.45f), s.Local.m_hairColor);
            // The panel's own write (tone x level as grey) came and was held back.
            var games = Vector3.one * 0.2f * 0.5f;
            Assert.Contains(HairWrites, w => w.color == games && !w.ran);
            Assert.DoesNotContain(HairWrites, w => w.color == games && w.ran);
        }
        finally { recorder.UnpatchAll("test.recorder"); }

        s.Drag(4, 0f);
        // A drag to 0 is clamped to the slider's minimum of 0.1, so (0.2, 0.5, 0.3) × 0.1 = (0.02,
        // 0.05, 0.03).
        Near(new Vector3(0.02f, 0.05f, 0.03f), s.Local.m_hairColor);

        s.Panel.m_rootPanel.SetActive(false);
        s.Frames(3);
        s.Local.SetHairColor(new Vector3(2f, 1f, 0.5f));
        s.Panel.m_rootPanel.SetActive(true);
        s.Frames(1);
        // Reopening reads the game's hair colour back: its largest channel, 2, becomes the
        // brightness and (2, 1, 0.5) / 2 the colour.
        Near(new[] { 1f, 0.5f, 0.25f, 2f }, Values(s));
    }

    [Fact]
    public void EditRow()
    {
        var s = Start();
        Assert.True(s.Click(">", 2));
        s.Frames(1);
        // The beard row still reading Beard 0 shows that the press went to the edit row's arrow.
        Assert.Equal("Beard | < | Beard 0 | >", Lines(s)[0]);
        Assert.Equal("Edit | < | Eyes | >", Lines(s)[1]);
        Assert.Equal("Brightness | [1 of 0-4]", Lines(s)[5]);
        // The eye defaults are cyan at brightness 1, the #00FFFF the settings file holds.
        Near(new[] { 0f, 1f, 1f, 1f }, Values(s));
        s.Click("<", 2);
        s.Frames(1);
        Assert.Equal("Edit | < | Hair | >", Lines(s)[1]);
        Near(new[] { 0.8f, 0.5f, 0.3f, 1f }, Values(s));
    }

    [Fact]
    public void EyeColour()
    {
        var s = Start();
        EyesMode(s);
        s.Drag(1, 1f);
        s.Drag(2, 0.5f);
        s.Drag(3, 0f);
        s.Drag(4, 3f);
        s.Frames(1);
        Assert.Equal("1;0.5;0;3", Saved(s.Local));
        // In these checks a channel of 0 shows as 0.003 times the brightness: 0.009 at brightness
        // 3.
        Near(new Vector3(3f, 1.5f, 0.009f), ZdoEyes(s));
        // The material's colour is the hue at most 1x; brightness over 1 goes to the emission.
        Near(new Vector3(1f, 0.5f, 0.003f), EyeColor(s.Local));
        // Editing the eyes leaves the hair at its start colour.
        Near(new Vector3(0.8f, 0.5f, 0.3f), s.Local.m_hairColor);
    }

    [Fact]
    public void Cancel()
    {
        var s = Start();
        EyesMode(s);
        s.Drag(4, 0.5f);
        s.Frames(1);
        Assert.True(s.Click("Cancel"));
        s.Frames(2);
        Assert.Null(Saved(s.Local));
        Near(new Vector3(0.003f, 1f, 1f), ZdoEyes(s));
        Near(new Vector3(0.003f, 1f, 1f), EyeColor(s.Local));

        // With a saved value in place, Cancel must bring back that value rather than the defaults:
        // red at brightness 2.
        s.Local.m_customData[EyeKey] = "1;0;0;2";
        s.Panel.m_rootPanel.SetActive(true);
        s.Frames(1);
        EyesMode(s);
        s.Drag(2, 1f);
        s.Click("Cancel");
        s.Frames(2);
        Assert.Equal("1;0;0;2", Saved(s.Local));
        Near(new Vector3(2f, 0.006f, 0.006f), ZdoEyes(s));
    }

    [Fact]
    public void GlowingEyes()
    {
        var s = Start();
        Assert.True(EyesShown(s.Local) && EyesShown(s.Remote));
        var shell = (SkinnedMeshRenderer)Scene.Eyes(s.Local);
        Assert.Equal(s.Body.bones, shell.bones);
        // The eye shell shares the body's bones.
        Assert.Equal(8, shell.sharedMesh.vertices.Length);

        s.Body.enabled = false;
        s.Frames(1);
        Assert.False(EyesShown(s.Local));
        s.Body.enabled = true;
        s.Frames(1);
        Assert.True(EyesShown(s.Local));

        s.Body.sharedMesh = Scene.BodyMesh();
        // A new body mesh makes a new eye renderer within two frames.
        s.Frames(2);
        Assert.NotSame(shell, Scene.Eyes(s.Local));
        Assert.True(EyesShown(s.Local));

        var unreadable = Scene.BodyMesh();
        unreadable.UploadMeshData(true);
        s.Body.sharedMesh = unreadable;
        s.Frames(2);
        Assert.Contains("[Warning: ValheimBarber] Olhos: malha do corpo 'body' não é legível", Log);
        Assert.Null(Scene.Eyes(s.Local));
    }

    [Fact]
    public void OtherPlayers()
    {
        var s = Start();
        EyesMode(s);
        s.Drag(1, 1f);
        s.Drag(2, 0f);
        s.Frames(6);
        Assert.Null(Saved(s.Remote));
        // The remote player's eyes follow the local edit, red 1 and green 0 with blue left at 1,
        // while its own custom data stays empty.
        Near(new Vector3(1f, 0.003f, 1f), EyeColor(s.Remote));
    }

    [Fact]
    public void Settings()
    {
        WriteSettings("DefaultColor = FF0000\nDefaultBrightness = 0.5\n");
        var s = Start();
        // FF0000 at brightness 0.5 gives red 0.5 and zero channels of 0.003 × 0.5 = 0.0015.
        Near(new Vector3(0.5f, 0.0015f, 0.0015f), EyeColor(s.Local));
        Stop(s);

        WriteSettings("Enabled = false\n");
        s = Start(s => s.Local.m_customData[EyeKey] = "1;0;0;1");
        Assert.False(EyesShown(s.Local) || EyesShown(s.Remote));
        Assert.Equal("1;0;0;1", Saved(s.Local));
        // When disabled, the mod shows no eyes and no Edit row and keeps the saved string as it
        // was.
        Assert.DoesNotContain(Lines(s), l => l.StartsWith("Edit"));
    }

    [Fact]
    public void OlderSaves()
    {
        var s = Start(s => s.Local.m_customData[EyeKey] = "0.5;1;2");
        EyesMode(s);
        // A three-part string is read as colour times brightness: the largest part, 2, becomes the
        // brightness and the colour becomes (0.25, 0.5, 1).
        Near(new[] { 0.25f, 0.5f, 1f, 2f }, Values(s));
        Near(new Vector3(0.5f, 1f, 2f), ZdoEyes(s));
    }

    [Fact]
    public void LabelsInTheGamesLanguage()
    {
        var s = Start(language: "Portuguese_Brazilian");
        Assert.Equal(new[] { "Editar | < | Cabelo | >", "Vermelho | [0.8 of 0-1]", "Verde | [0.5 of 0-1]", "Azul | [0.3 of 0-1]", "Brilho | [1 of 0.1-2]" },
            Lines(s).Skip(1).Take(5));
    }
}
