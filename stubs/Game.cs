// Stand-in for the game's own classes that the plugin reads and patches: the players, the
// character-customisation panel, the network view and object (ZNetView, ZDO), the equipment that
// holds the body renderer, and the game's localisation. Plain C# written from the plugin's, the
// example's and the tests' calls; the methods the plugin patches are declared here and never
// inlined, so every caller goes through the patch, as in the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Character : MonoBehaviour
{
    private ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();
}

public class Player : Character
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Vector3 m_hairColor = Vector3.one;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake() => base.Awake();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHairColor(Vector3 color) => m_hairColor = color;
}

public class PlayerCustomizaton : MonoBehaviour
{
    public GameObject m_rootPanel;
    public Slider m_hairTone;
    public Slider m_hairLevel;
    public GameObject m_beardPanel;
    public TMP_Text m_selectedBeard;
    // The player this panel edits, given by whoever opens it.
    public Player m_player;
    private int m_beard;

    // Each frame the hair colour comes from the two hair sliders: a grey from the tone, scaled by
    // the level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_player != null) m_player.SetHairColor(Vector3.one * m_hairTone.value * m_hairLevel.value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCancel() => m_rootPanel.SetActive(false);

    public void OnBeardLeft() => SetBeard(m_beard - 1);
    public void OnBeardRight() => SetBeard(m_beard + 1);
    private void SetBeard(int index)
    {
        m_beard = index;
        m_selectedBeard.text = "Beard " + index;
    }
}

public class ZDO
{
    // The view that owns this object; another client's view of it is not the owner.
    public ZNetView m_owner;
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();

    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == this;
    public ZDO GetZDO() => m_zdo;
}

public class VisEquipment : MonoBehaviour
{
    private SkinnedMeshRenderer m_bodyModel;
}

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake() => instance = this;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    // Set by the host.
    public string m_language = "English";

    public string GetSelectedLanguage() => m_language;
}

// Rewrites its label's text every frame, as the game's localiser does.
public class Localize : MonoBehaviour
{
    public string m_text;

    private void Update() => GetComponent<TMP_Text>().text = m_text;
}

public static class StringExtensionMethods
{
    // FNV-1a over the characters: the same in every process, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}
