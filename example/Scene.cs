/*
 * Builds a windowless imitation of the game around the plugin and drives it. Build sets the screen
 * and graphics globals, adds the plugin and the game, lays out the customisation panel on an
 * overlay canvas, and makes a local and a remote player that share one ZDO. Callers then step
 * frames, drag sliders and click buttons found by their on-screen place. Show reads back a text
 * picture of the panel rows and of each player's hair, saved and networked eye colour, and eye
 * renderer. The overlay canvas maps world x and y one to one to screen pixels, so every position
 * here is in pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValheimBarber.Example;

/// <summary>
/// The game's part, as far as the plugin sees it: the loader loads the plugin, then the game makes
/// its customisation panel and its players. Then frames run and a user drags and clicks.
/// </summary>
public class Scene
{
    /// <summary>
    /// Frames always advance by this fixed step, so 20 frames make one second of game time.
    /// </summary>
    public const float DeltaTime = 0.05f;

    public Plugin Plugin;
    public Canvas Canvas;
    public PlayerCustomizaton Panel;
    public RectTransform Wood;
    public RectTransform Rows;
    public Player Local;
    public Player Remote;
    public SkinnedMeshRenderer Body;
    public ZDO Zdo;

    /// <summary>
    /// Top-level objects made by the scene; Destroy removes them, and their children go with them.
    /// </summary>
    private readonly List<GameObject> roots = new List<GameObject>();

    /// <summary>
    /// m_bodyModel is private, so the body renderer is read and written through reflection.
    /// </summary>
    private static readonly FieldInfo BodyModel =
        typeof(VisEquipment).GetField("m_bodyModel", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>Loads the plugin as the loader does and builds the scene; no frame has run yet.</summary>
    public static Scene Build(bool server = false, string language = "English")
    {
        Screen.width = 1920;
        Screen.height = 1080;
        // The Null device type marks a server without graphics; any other run gets Vulkan.
        SystemInfo.graphicsDeviceType = server ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        Localization.instance.m_language = language;

        var s = new Scene();
        // AddComponent sends Awake at once, so the plugin starts up here, before the panel and the
        // players exist.
        s.Plugin = s.Root(new GameObject("BepInEx_Manager")).AddComponent<Plugin>();
        s.Root(new GameObject("Game")).AddComponent<Game>();
        s.BuildPanel();
        s.Zdo = new ZDO();
        // Both players get the one shared ZDO, but only the local one, at x -1, owns it; the
        // remote one stands at x 1.
        s.Local = s.BuildPlayer("Player", true, -1f);
        s.Remote = s.BuildPlayer("Player (other client)", false, 1f);
        s.Body = (SkinnedMeshRenderer)BodyModel.GetValue(s.Local.GetComponent<VisEquipment>());
        // The local player is made known before the hair colour is set, so code reacting to
        // SetHairColor can find it.
        Player.m_localPlayer = s.Local;
        s.Local.SetHairColor(new Vector3(0.8f, 0.5f, 0.3f));
        // The panel edits the local player.
        s.Panel.m_player = s.Local;
        return s;
    }

    private GameObject Root(GameObject go)
    {
        roots.Add(go);
        return go;
    }

    /// <summary>Destroys the plugin and everything the scene made.</summary>
    public void Destroy()
    {
        foreach (var go in roots) UnityEngine.Object.Destroy(go);
    }

    private static RectTransform Ui(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size, params Type[] components)
    {
        // RectTransform is put first so that the GameObject makes it the transform component,
        // which makes this cast succeed.
        var rt = (RectTransform)new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray()).transform;
        rt.SetParent(parent, false);
        // With equal anchors the size is just sizeDelta, and anchoredPosition places the pivot
        // relative to that anchor point.
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = pivot;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    private static TMP_Text Text(string name, Transform parent, float x, float width, string text, bool localized)
    {
        var rt = Ui(name, parent, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(x, 0f), new Vector2(width, 30f), typeof(TMP_Text));
        var label = rt.GetComponent<TMP_Text>();
        label.text = text;
        // A Localize component is added carrying the text as its key.
        if (localized) rt.gameObject.AddComponent<Localize>().m_text = text;
        return label;
    }

    private static Button MakeButton(string name, Transform parent, float x, float width, string text, UnityAction onClick)
    {
        var rt = Ui(name, parent, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(x, 0f), new Vector2(width, 34f), typeof(Image), typeof(Button));
        Text("Text", rt, 0f, width, text, false);
        var button = rt.GetComponent<Button>();
        // The listener is added as persistent, so it is kept when the button is copied with
        // Instantiate.
        button.onClick.AddPersistentListener(onClick);
        return button;
    }

    private RectTransform Row(string name, int index, float height = 40f)
        => Ui(name, Rows, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -60f * index), new Vector2(480f, height));

    private Slider SliderRow(string name, int index, string label, float value)
    {
        var row = Row(name, index);
        Text("Label", row, 0f, 150f, label, true);
        // The slider is anchored at the right of its row, 300 wide, leaving the left part for the
        // label.
        var rt = Ui("Slider", row, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f), Vector2.zero, new Vector2(300f, 20f), typeof(Slider));
        var fill = Ui("Fill", rt, Vector2.zero, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, typeof(Image));
        // The fill stretches over the whole slider.
        fill.anchorMax = Vector2.one;
        var slider = rt.GetComponent<Slider>();
        slider.fillRect = fill;
        slider.value = value;
        return slider;
    }

    // An overlay canvas over the screen; in it the panel, a wooden frame and its column of rows:
    // beard, hair tone, hair level, then OK and Cancel.
    private void BuildPanel()
    {
        var canvas = Root(new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)));
        Canvas = canvas.GetComponent<Canvas>();
        var crt = (RectTransform)canvas.transform;
        // The canvas has no parent, so its position is anchoredPosition: a 1920 by 1080 screen
        // puts the centre at (960, 540) and the corners at (0, 0) and (1920, 1080).
        crt.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
        crt.sizeDelta = new Vector2(Screen.width, Screen.height);

        var panel = Ui("CustomizationPanel", crt, Vector2.zero, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, typeof(PlayerCustomizaton));
        // The panel stretches over the whole canvas, so its centre is the screen centre.
        panel.anchorMax = Vector2.one;
        Panel = panel.GetComponent<PlayerCustomizaton>();
        Panel.m_rootPanel = panel.gameObject;
        // Pivot at the top, 500 left and 300 up from the panel centre: at 1920 by 1080 the top
        // centre lands at (460, 840), and the frame spans x 200 to 720 and y 510 to 840.
        Wood = Ui("Wood", panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1f), new Vector2(-500f, 300f), new Vector2(520f, 330f), typeof(Image));
        // The rows start 20 pixels below the frame's top.
        Rows = Ui("Rows", Wood, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(480f, 290f));

        var beard = Row("Beard", 0);
        Text("Label", beard, 0f, 150f, "Beard", true);
        MakeButton("Left", beard, 170f, 30f, "<", Panel.OnBeardLeft);
        Panel.m_selectedBeard = Text("Value", beard, 210f, 200f, "Beard 0", false);
        MakeButton("Right", beard, 420f, 30f, ">", Panel.OnBeardRight);
        Panel.m_beardPanel = beard.gameObject;

        Panel.m_hairTone = SliderRow("HairTone", 1, "Hair tone", 0.5f);
        Panel.m_hairLevel = SliderRow("HairLevel", 2, "Hair level", 1f);

        var buttons = Row("Buttons", 3);
        // Moved 20 pixels further down, so with index 3 the button row sits 200 pixels below the
        // top of Rows.
        buttons.anchoredPosition -= new Vector2(0f, 20f);
        // OK only hides the panel and calls nothing on PlayerCustomizaton.
        MakeButton("Ok", buttons, 100f, 120f, "OK", () => panel.gameObject.SetActive(false));
        MakeButton("Cancel", buttons, 260f, 120f, "Cancel", Panel.OnCancel);
    }

    private static Transform Bone(string name, Transform parent, float y)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = new Vector3(0f, y, 0f);
        return t;
    }

    // A player with a network view over the shared ZDO and a skinned body on hips, spine and head.
    private Player BuildPlayer(string name, bool owner, float x)
    {
        var go = Root(new GameObject(name));
        go.transform.localPosition = new Vector3(x, 0f, 0f);
        var visual = new GameObject("Visual").transform;
        visual.SetParent(go.transform, false);
        var hips = Bone("Hips", visual, 1f);
        // The chain is Hips, Spine, Head; bones gets them in that order, so in BodyMesh index 1 is
        // the spine and index 2 is the head.
        var head = Bone("Head", Bone("Spine", hips, 0.4f), 0.3f);
        var body = new GameObject("body", typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
        body.transform.SetParent(visual, false);
        body.sharedMesh = BodyMesh();
        body.bones = new[] { hips, hips.GetChild(0), head };
        body.rootBone = hips;
        // Material made from the Standard shader found by name.
        body.sharedMaterial = new Material(Shader.Find("Standard"));

        var nview = go.AddComponent<ZNetView>();
        nview.m_zdo = Zdo;
        // Only the owning player's view is set as the ZDO owner.
        if (owner) Zdo.m_owner = nview;
        // The body renderer goes into the private field through the same reflection handle Build
        // reads it with.
        BodyModel.SetValue(go.AddComponent<VisEquipment>(), body);
        return go.AddComponent<Player>();
    }

    /// <summary>
    /// A readable body mesh of three quads: two eyes whose UVs lie in the eye sockets of the body
    /// texture (u 0.455-0.504, v 0.896-0.928), skinned to the head, and a torso elsewhere.
    /// </summary>
    public static Mesh BodyMesh()
    {
        // The first two quads are the eyes on bone 2 (head) and the third is the torso on bone 1
        // (spine).
        var quads = new[]
        {
            (pos: new Vector3(-0.04f, 1.72f, 0.1f), uv: new Vector2(0.46f, 0.90f), bone: 2),
            (pos: new Vector3(0.02f, 1.72f, 0.1f), uv: new Vector2(0.485f, 0.90f), bone: 2),
            (pos: new Vector3(-0.2f, 1.1f, 0.12f), uv: new Vector2(0.1f, 0.2f), bone: 1),
        };
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var weights = new List<BoneWeight>();
        var tris = new List<int>();
        foreach (var q in quads)
        {
            // Index of this quad's first vertex, used to offset its triangles.
            int b = verts.Count;
            // Eye quads are 0.02 units wide with a 0.015 UV span; the torso is 0.4 units wide with
            // a 0.3 UV span.
            float size = q.bone == 2 ? 0.02f : 0.4f, uvSize = q.bone == 2 ? 0.015f : 0.3f;
            foreach (var (dx, dy) in new[] { (0, 0), (0, 1), (1, 1), (1, 0) })
            {
                verts.Add(q.pos + new Vector3(dx * size, dy * size));
                // The v span is half the u span. The first eye covers u 0.46 to 0.475 and v 0.90
                // to 0.9075, and the second eye u 0.485 to 0.5, both inside the eye sockets.
                uvs.Add(q.uv + new Vector2(dx * uvSize, dy * uvSize * 0.5f));
                weights.Add(new BoneWeight { boneIndex0 = q.bone, weight0 = 1f });
            }
            // Two triangles over the corners in order (0,0), (0,1), (1,1), (1,0).
            tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
        }
        var mesh = new Mesh { name = "body" };
        mesh.vertices = verts.ToArray();
        mesh.normals = verts.Select(_ => new Vector3(0f, 0f, 1f)).ToArray();
        mesh.uv = uvs.ToArray();
        mesh.boneWeights = weights.ToArray();
        // One identity bind pose per bone.
        mesh.bindposes = new[] { Matrix4x4.identity, Matrix4x4.identity, Matrix4x4.identity };
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    public void Frames(int n)
    {
        for (int i = 0; i < n; i++) Engine.RunFrame(DeltaTime);
    }

    public static Rect ScreenRect(Component c)
    {
        // Corners 0 and 2 are bottom-left and top-right, which in overlay-canvas world space are
        // screen pixels.
        var corners = new Vector3[4];
        ((RectTransform)c.transform).GetWorldCorners(corners);
        return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
    }

    // What is visible on the panel, top to bottom, then left to right.
    private IEnumerable<T> Visible<T>() where T : Component
        => Canvas.GetComponentsInChildren<T>().OrderByDescending(c => Math.Round(ScreenRect(c).center.y)).ThenBy(c => ScreenRect(c).x);

    /// <summary>
    /// Rebuilt on each read, so it follows the panel opening, closing or changing.
    /// </summary>
    public IReadOnlyList<Slider> Sliders => Visible<Slider>().ToList();

    /// <summary>Moves the index-th visible slider (from 1, top first) to the value, as a mouse drag does.</summary>
    public void Drag(int index, float value) => Sliders[index - 1].value = value;

    /// <summary>Clicks the n-th visible button (from 1, top first) whose text is the given one.</summary>
    public bool Click(string text, int n = 1)
    {
        // A button is named by the first text below it. n counts from 1; with n 0 or less, Skip
        // skips nothing and the first match is used.
        var button = Visible<Button>().Where(b => b.GetComponentInChildren<TMP_Text>()?.text == text).Skip(n - 1).FirstOrDefault();
        button?.onClick.Invoke();
        // False when fewer than n visible buttons carry that text.
        return button != null;
    }

    /// <summary>The visible rows of the panel, each a line of texts and sliders.</summary>
    public IEnumerable<string> ScreenLines()
        => Canvas.GetComponentsInChildren<Component>().Where(c => c is TMP_Text || c is Slider)
            .GroupBy(c => Math.Round(ScreenRect(c).center.y)).OrderByDescending(g => g.Key)
            .Select(g => string.Join(" | ", g.OrderBy(c => ScreenRect(c).x).Select(c => c is Slider s
                ? FormattableString.Invariant($"[{s.value:0.###} of {s.minValue:0.###}-{s.maxValue:0.###}]")
                : ((TMP_Text)c).text)));

    /// <summary>
    /// The ZDO key for eye colour, hashed from the same string used as the custom-data key below.
    /// </summary>
    public static readonly int EyeZdoKey = "ValheimBarber_EyeColor".GetStableHashCode();

    /// <summary>The player's eyes object, or null when it has none.</summary>
    public static Renderer Eyes(Player p)
        => p.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.name.StartsWith("ValheimBarber_Eye"));

    public string PlayerLine(Player p)
    {
        // saved stays null when the player has no entry, and is then printed as none.
        p.m_customData.TryGetValue("ValheimBarber_EyeColor", out var saved);
        var eyes = Eyes(p);
        // none when no eye renderer exists, hidden when it exists but is inactive, otherwise each
        // colour property its material has.
        string shown = eyes == null ? "none" : !eyes.gameObject.activeInHierarchy ? "hidden"
            : "shown " + string.Join(" ", new[] { "_Color", "_EmissionColor", "_BaseColor", "_TintColor" }
                .Where(eyes.sharedMaterial.HasProperty).Select(k => $"{k} {eyes.sharedMaterial.GetColor(k)}"));
        // The ZDO value is read from the shared ZDO, so both players print the same one, with zero
        // when the key is missing.
        return $"{p.name}: hair {p.m_hairColor}; saved eyes {saved ?? "none"}; ZDO eyes {Zdo.GetVec3(EyeZdoKey, Vector3.zero)}; eyes {shown}";
    }

    public string Show()
    {
        var sb = new StringBuilder();
        // Rows are listed only while the panel is active, since an inactive canvas child yields no
        // components.
        sb.AppendLine(Panel.m_rootPanel.activeInHierarchy ? "Panel:" : "Panel: closed");
        foreach (var line in ScreenLines()) sb.AppendLine("  " + line);
        sb.AppendLine("Players:");
        foreach (var p in new[] { Local, Remote }) sb.AppendLine("  " + PlayerLine(p));
        return sb.ToString();
    }
}
