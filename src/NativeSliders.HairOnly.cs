using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValheimBarber;

/// <summary>
/// Os dois sliders nativos do painel viram vermelho e verde; a linha de baixo é
/// clonada duas vezes para azul e brilho. O que fica abaixo deles no quadro é
/// empurrado pra baixo e o quadro de madeira cresce até cobrir tudo.
/// </summary>
internal static class NativeSliders
{
    /// <summary>
    /// Per-panel state; slots 0..3 are red, green, blue and brightness, matching Tints and the
    /// values order in Sync.
    /// </summary>
    private class Data
    {
        public RectTransform Wood;
        public bool Built;
        public readonly UnityEngine.UI.Slider[] Sliders = new UnityEngine.UI.Slider[4];
        public readonly TMP_Text[] Labels = new TMP_Text[4];
    }

    /// <summary>
    /// Keyed by panel instance; entries whose panel was destroyed compare equal to null under
    /// Unity's overloaded equality and are swept by CleanCache.
    /// </summary>
    private static readonly Dictionary<PlayerCustomizaton, Data> Cache = new Dictionary<PlayerCustomizaton, Data>();
    /// <summary>
    /// Set while Sync writes values, so OnChanged ignores any callback that arrives during a
    /// programmatic update.
    /// </summary>
    private static bool _syncing;
    /// <summary>
    /// Shared scratch buffer for GetWorldCorners; main-thread use only, and callers must not keep
    /// its contents across another geometry call.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    // Respiro entre o último item do painel e a borda de baixo do quadro.
    private const float BottomMarginPx = 22f;

    // Vermelho, verde, azul e brilho.
    private static readonly Color[] Tints =
    {
        new Color(0.85f, 0.2f, 0.18f),
        new Color(0.25f, 0.75f, 0.3f),
        new Color(0.25f, 0.45f, 0.9f),
        new Color(0.95f, 0.85f, 0.6f),
    };

    // ------------------------------------------------------------- ciclo
    // Uma vez por instância do painel. As outras reaproveitam.
    internal static void Ensure(PlayerCustomizaton pc)
    {
        if (pc == null) return;

        CleanCache();

        if (Cache.ContainsKey(pc)) return;
        var data = new Data();
        // The entry is stored before Build runs, so a failed build is never retried for this panel
        // and IsReplaced stays false.
        Cache[pc] = data;
        try
        {
            Build(pc, data);
            data.Built = true;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Não deu pra criar os sliders no painel: " + e);
        }
    }

    internal static bool IsReplaced(PlayerCustomizaton pc) =>
        pc != null && Cache.TryGetValue(pc, out var d) && d.Built;

    internal static void Sync(PlayerCustomizaton pc, Color rgb, float intensity)
    {
        if (pc == null || !Cache.TryGetValue(pc, out var data) || !data.Built) return;

        // Labels are rewritten every frame because StripLocalize removed the components that would
        // otherwise own their text.
        var loc = Loc.SliderNames;
        for (int i = 0; i < 4; i++)
        {
            if (data.Labels[i] != null && data.Labels[i].text != loc[i]) data.Labels[i].text = loc[i];
        }

        _syncing = true;
        try
        {
            var bright = data.Sliders[3];
            if (bright != null)
            {
                // The brightness slider's maximum widens to hold a loaded brightness above
                // MaxBrightness, so the value is shown rather than clamped.
                float max = Mathf.Max(HairSession.MaxBrightness, intensity);
                if (!Mathf.Approximately(bright.maxValue, max)) bright.maxValue = max;
            }

            var values = new[] { rgb.r, rgb.g, rgb.b, intensity };
            for (int i = 0; i < 4; i++)
            {
                // The small tolerance avoids rewriting values every frame over float noise while
                // the user is dragging.
                if (data.Sliders[i] != null && Mathf.Abs(data.Sliders[i].value - values[i]) > 0.0005f)
                    data.Sliders[i].SetValueWithoutNotify(values[i]);
            }
        }
        finally { _syncing = false; }
    }

    private static void OnChanged(PlayerCustomizaton pc)
    {
        // Rebuilds the color from all four sliders, not just the moved one; a missing RGB slider
        // counts as 0 and a missing brightness as 1.
        if (_syncing || pc == null || !Cache.TryGetValue(pc, out var data)) return;
        var rgb = new Color(
            data.Sliders[0] != null ? data.Sliders[0].value : 0f,
            data.Sliders[1] != null ? data.Sliders[1].value : 0f,
            data.Sliders[2] != null ? data.Sliders[2].value : 0f);
        float intensity = data.Sliders[3] != null ? data.Sliders[3].value : 1f;
        HairSession.SetFromNative(rgb, intensity);
    }

    // Objetos destruídos do mapa anterior.
    private static void CleanCache()
    {
        foreach (var key in Cache.Keys.Where(k => k == null).ToList()) Cache.Remove(key);
    }

    // ------------------------------------------------------------- geometria

    /// <summary>
    /// Retângulo de um objeto em pixels de tela.
    /// </summary>
    internal static bool TryGetScreenRect(RectTransform rt, out Rect rect)
    {
        rect = new Rect();
        if (rt == null) return false;
        rt.GetWorldCorners(Corners);
        var cam = CanvasCamera(rt);
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (int i = 0; i < 4; i++)
        {
            var sp = RectTransformUtility.WorldToScreenPoint(cam, Corners[i]);
            minX = Mathf.Min(minX, sp.x); maxX = Mathf.Max(maxX, sp.x);
            minY = Mathf.Min(minY, sp.y); maxY = Mathf.Max(maxY, sp.y);
        }
        rect = Rect.MinMaxRect(minX, minY, maxX, maxY);
        // Rects of one pixel or less count as failure, which screens out collapsed or hidden
        // objects.
        return rect.width > 1f && rect.height > 1f;
    }

    private static Camera CanvasCamera(Transform t)
    {
        var canvas = t.GetComponentInParent<Canvas>();
        if (canvas == null) return null;
        canvas = canvas.rootCanvas;
        // Overlay canvases map world to screen with no camera, which WorldToScreenPoint expects as
        // null.
        return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
    }

    private static float WorldPerPixel(RectTransform rt)
    {
        // Altura em mundo dividida pela altura em pixels de tela.
        if (!TryGetScreenRect(rt, out var r) || r.height < 1f) return 1f;
        rt.GetWorldCorners(Corners);
        var dy = Mathf.Abs(Corners[1].y - Corners[0].y);
        // Falls back to 1 when the size can't be measured, so callers always get a usable nonzero
        // factor.
        return dy > 0 ? dy / r.height : 1f;
    }

    /// <summary>
    /// O quadro que emoldura os sliders: entre as imagens que contêm os dois
    /// sliders nativos, a maior.
    /// </summary>
    private static RectTransform FindWood(PlayerCustomizaton pc)
    {
        if (pc.m_hairTone == null || pc.m_hairLevel == null) return null;
        if (!TryGetScreenRect(pc.m_hairTone.transform as RectTransform, out var a)) return null;
        if (!TryGetScreenRect(pc.m_hairLevel.transform as RectTransform, out var b)) return null;

        // Sobe até o objeto cujo pai é o canvas.
        Transform block = pc.m_hairTone.transform;
        while (block.parent != null && block.parent.GetComponent<Canvas>() == null) block = block.parent;

        RectTransform best = null;
        float bestArea = 0f;
        // Inactive images are included in the search and then skipped here, so only the visible
        // frame can win.
        foreach (var img in block.GetComponentsInChildren<Image>(true))
        {
            if (img == null || !img.gameObject.activeInHierarchy) continue;
            if (img.transform.IsChildOf(pc.m_hairTone.transform)) continue;
            if (img.transform.IsChildOf(pc.m_hairLevel.transform)) continue;
            // Skips images this mod created, so a rebuild never picks a clone as the frame.
            if (img.name.StartsWith("ValheimBarber_")) continue;

            var rt = img.rectTransform;
            if (!TryGetScreenRect(rt, out var r)) continue;
            // Fundo da cena e o que for imagem de enfeite de tela cheia ficam de fora.
            if (r.width > Screen.width * 0.4f || r.height > Screen.height * 0.95f) continue;
            // Both native sliders must fit inside the candidate; the largest such image is taken
            // as the frame.
            if (!Contains(r, a) || !Contains(r, b)) continue;

            var area = r.width * r.height;
            if (area > bestArea) { bestArea = area; best = rt; }
        }
        return best;
    }

    /// <summary>
    /// Allows 4 pixels of slack on every side so borders and rounding don't reject the real frame.
    /// </summary>
    private static bool Contains(Rect outer, Rect inner) =>
        inner.xMin >= outer.xMin - 4f && inner.xMax <= outer.xMax + 4f &&
        inner.yMin >= outer.yMin - 4f && inner.yMax <= outer.yMax + 4f;

    /// <summary>
    /// Mexe no baixo do quadro pra caber o que clonamos; o topo não mexe.
    ///
    /// <paramref name="lowestScreenY"/> é o ponto mais baixo do que clonamos, em pixels de tela.
    /// </summary>
    private static void GrowToFit(RectTransform wood, float lowestScreenY)
    {
        if (wood == null || !TryGetScreenRect(wood, out var r)) return;

        // Se ainda cabe, fica como está.
        float needed = (lowestScreenY - BottomMarginPx) < r.yMin ? r.yMin - (lowestScreenY - BottomMarginPx) : 0f;
        if (needed <= 0.5f) return;

        float wpp = WorldPerPixel(wood);
        // Quanto de mundo baixar:
        float dy = needed * wpp / Mathf.Max(0.0001f, Mathf.Abs(wood.lossyScale.y));

        // Quadro que ancora nos dois lados usa offsetMin; o resto, sizeDelta + anchoredPosition.
        if (Mathf.Approximately(wood.anchorMin.y, wood.anchorMax.y))
        {
            // With a fixed anchor, height grows by dy and the position moves down by dy times (1 -
            // pivot.y), which keeps the top edge in place.
            wood.sizeDelta += new Vector2(0f, dy);
            wood.anchoredPosition -= new Vector2(0f, dy * (1f - wood.pivot.y));
        }
        else
        {
            // With stretched anchors, lowering only the bottom offset grows the frame downward.
            wood.offsetMin -= new Vector2(0f, dy);
        }
    }

    // ------------------------------------------------------------- construção

    private static void Build(PlayerCustomizaton pc, Data data)
    {
        var tone = pc.m_hairTone;
        var level = pc.m_hairLevel;
        if (tone == null || level == null) throw new System.Exception("sliders vanilla não encontrados");
        data.Wood = FindWood(pc);
        if (data.Wood == null) Plugin.Log.LogWarning("Quadro de madeira não encontrado, o painel não vai crescer.");

        // Unity's y grows upward, so the slider with the smaller y is the lower one on screen.
        var lower = tone.transform.position.y <= level.transform.position.y ? tone : level;
        var upper = lower == tone ? level : tone;

        // A linha de baixo é a que serve de molde para os clones.
        var lowerRow = RowOf(lower);
        var upperRow = RowOf(upper);
        var parent = lowerRow.parent as RectTransform;
        if (parent == null) throw new System.Exception("slider sem pai RectTransform");
        var upperLabel = FindLabel(upperRow, upper.transform);
        var lowerLabel = FindLabel(lowerRow, lower.transform);
        // When the row is the slider itself, its label is a separate sibling that has to be cloned
        // alongside it.
        bool grouped = lowerRow == lower.transform;
        bool layout = parent.GetComponent<LayoutGroup>() != null;
        var stepRow = lowerRow as RectTransform;

        // O passo que separa os níveis do nativo.
        float step = 0f;
        if (upperRow.parent == parent) step = Mathf.Abs(((RectTransform)upperRow).anchoredPosition.y - stepRow.anchoredPosition.y);
        // Falls back to 54 units when no distance between the rows can be measured.
        if (step < 1f) step = 54f;

        // Distância em tela entre os dois sliders nativos.
        float spacing = 0f;
        if (TryGetScreenRect(upper.transform as RectTransform, out var ur) &&
            TryGetScreenRect(lower.transform as RectTransform, out var lr))
            spacing = Mathf.Abs(ur.center.y - lr.center.y);
        if (spacing < 1f) spacing = step;

        // Base do slider de baixo, em pixels de tela.
        float lowestY = 0f;
        if (TryGetScreenRect(lower.transform as RectTransform, out var lowRect)) lowestY = lowRect.yMin;

        // Fora do layout o que está abaixo dos sliders precisa ser empurrado à mão.
        var toMove = layout ? new List<RectTransform>() : CollectBelow(pc, data.Wood, lower, lowestY);

        // Os nativos ficam como vermelho e verde; o hook do SetHairColor impede que
        // eles mandem na cor durante a sessão.
        SetupSlider(pc, upper, 0);
        SetupSlider(pc, lower, 1);
        if (upperLabel != null) StripLocalize(upperLabel.gameObject);
        if (lowerLabel != null) StripLocalize(lowerLabel.gameObject);

        // Inside a layout group the sibling order sets the position, so the clones go straight
        // after the lower row.
        int nextSibling = lowerRow.GetSiblingIndex() + 1;
        var newRects = new List<RectTransform>();

        var names = new[] { "Blue", "Brightness" };
        for (int i = 0; i < 2; i++)
        {
            int idx = 2 + i;
            var offset = new Vector2(0f, -step * (i + 1));

            TMP_Text label = null;
            // Legenda solta fora da linha: clonada à parte, sem localização, senão
            // o texto volta ao do nativo.
            if (grouped && lowerLabel != null)
            {
                var go = Object.Instantiate(lowerLabel.gameObject, lowerLabel.transform.parent, false);
                go.name = "ValheimBarber_Label_" + names[i];
                StripLocalize(go);
                if (layout) go.transform.SetSiblingIndex(nextSibling++);
                else ((RectTransform)go.transform).anchoredPosition = ((RectTransform)lowerLabel.transform).anchoredPosition + offset;
                label = go.GetComponent<TMP_Text>();
                newRects.Add((RectTransform)go.transform);
            }

            // Clones inherit the lower row's events and localization, and both are reset right
            // after.
            var rowGo = Object.Instantiate(lowerRow.gameObject, parent, false);
            rowGo.name = "ValheimBarber_Row_" + names[i];
            StripLocalize(rowGo);
            if (layout) rowGo.transform.SetSiblingIndex(nextSibling++);
            else ((RectTransform)rowGo.transform).anchoredPosition = stepRow.anchoredPosition + offset;
            newRects.Add((RectTransform)rowGo.transform);

            if (!grouped) label = rowGo.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault();

            var clone = rowGo.GetComponent<UnityEngine.UI.Slider>();
            if (clone == null) clone = rowGo.GetComponentInChildren<UnityEngine.UI.Slider>(true);
            if (clone == null) throw new System.Exception("slider clonado sem componente Slider");
            SetupSlider(pc, clone, idx);
            data.Sliders[idx] = clone;
            data.Labels[idx] = label;
        }

        data.Sliders[0] = upper;
        data.Sliders[1] = lower;
        data.Labels[0] = upperLabel;
        data.Labels[1] = lowerLabel;

        // Desce o que estava abaixo dos sliders o espaço de dois sliders. Em layout
        // o LayoutRebuilder posiciona.
        float moveDy = spacing * 2f * WorldPerPixel(lower.transform as RectTransform);
        foreach (var r in toMove)
        {
            if (r.parent != null && r.parent.GetComponent<LayoutGroup>() != null)
                Plugin.Log.LogWarning("'" + r.name + "' está num LayoutGroup, mover ele pode não funcionar.");
            r.position -= new Vector3(0f, moveDy, 0f);
        }
        if (layout) UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(parent);

        // O menor yMin do que clonamos e do que empurramos define quanto o quadro cresce.
        float lowestScreenY = float.MaxValue;
        foreach (var r in newRects.Concat(toMove))
        {
            if (TryGetScreenRect(r, out var rr)) lowestScreenY = Mathf.Min(lowestScreenY, rr.yMin);
        }
        // Growth is measured after moving and rebuilding the layout, so it reflects the final
        // positions.
        if (lowestScreenY < float.MaxValue) GrowToFit(data.Wood, lowestScreenY);

        Plugin.Log.LogInfo($"Sliders RGB + Brilho no painel (layout: {layout}, passo: {spacing:0.#}px, " +
                           $"quadro: {(data.Wood != null ? data.Wood.name : "nenhum")}, empurrados: {toMove.Count}).");
    }

    /// <summary>
    /// O que está na coluna do quadro, abaixo do slider de baixo, sem repetir
    /// filhos de quem já entrou na lista.
    /// </summary>
    private static List<RectTransform> CollectBelow(PlayerCustomizaton pc, RectTransform wood, UnityEngine.UI.Slider lower, float lowerBottomPx)
    {
        // Em pixels de tela, como WorldToScreenPoint: y cresce pra cima.
        var list = new List<RectTransform>();
        if (wood == null || !TryGetScreenRect(wood, out var wr)) return list;

        var block = wood.parent != null ? wood.parent : wood;

        var exceptIn = new HashSet<Transform>();
        for (Transform t = lower.transform; t != null; t = t.parent) exceptIn.Add(t);

        var pass = new List<RectTransform>();
        foreach (var rt in block.GetComponentsInChildren<RectTransform>(true))
        {
            // Os pais do slider de baixo contêm ele todo; precisam ser excluídos explicitamente.
            if (rt == wood || exceptIn.Contains(rt)) continue;
            if (!rt.gameObject.activeInHierarchy) continue;
            // Objects inside the lower slider move with it and are never shifted on their own.
            if (rt.transform.IsChildOf(lower.transform)) continue;
            // Só o que não estica na vertical.
            if (!Mathf.Approximately(rt.anchorMin.y, rt.anchorMax.y)) continue;
            // Ancestors of the frame are skipped, since moving one would carry the frame along
            // with it.
            if (wood.transform.IsChildOf(rt.transform)) continue;
            if (!TryGetScreenRect(rt, out var rect)) continue;

            bool sameBlock = rect.center.x >= wr.xMin && rect.center.x <= wr.xMax;
            bool belowTop = rect.yMin >= wr.yMin - 6f;
            // Keeps only objects whose top lies below the lower slider's bottom, within 1 pixel.
            bool inside = rect.yMax <= lowerBottomPx + 1f;
            if (sameBlock && belowTop && inside) pass.Add(rt);
        }

        // Keeps only the topmost selected object of each branch, since moving a parent already
        // moves its children and a child would otherwise be shifted twice.
        var set = new HashSet<Transform>(pass);
        foreach (var rt in pass)
        {
            bool nested = false;
            for (Transform p = rt.parent; p != null; p = p.parent)
            {
                if (set.Contains(p)) { nested = true; break; }
            }
            if (!nested) list.Add(rt);
        }
        return list;
    }

    private static void SetupSlider(PlayerCustomizaton pc, UnityEngine.UI.Slider slider, int idx)
    {
        // Replacing the event drops the native listeners, so these sliders no longer drive the
        // game's own hair tone and level.
        slider.onValueChanged = new UnityEngine.UI.Slider.SliderEvent();
        slider.minValue = idx == 3 ? HairSession.MinBrightness : 0f;
        slider.maxValue = idx == 3 ? HairSession.MaxBrightness : 1f;
        slider.wholeNumbers = false;
        slider.onValueChanged.AddListener(_ => OnChanged(pc));

        if (slider.fillRect != null)
        {
            var fill = slider.fillRect.GetComponent<Image>();
            if (fill != null) fill.color = Tints[idx];
        }
    }

    /// <summary>
    /// O item que empilha legenda + slider: o pai, se ele só tem esse slider e
    /// alguma legenda fora dele; senão o próprio slider.
    /// </summary>
    private static Transform RowOf(UnityEngine.UI.Slider s)
    {
        var parent = s.transform.parent;
        if (parent == null) return s.transform;
        bool soleSlider = parent.GetComponentsInChildren<UnityEngine.UI.Slider>(true).Length == 1;
        bool labelAbove = parent.GetComponentsInChildren<TMP_Text>(true)
                                .Any(t => !t.transform.IsChildOf(s.transform));
        return soleSlider && labelAbove ? parent : s.transform;
    }

    /// <summary>
    /// A legenda de um slider. Se a linha é um item próprio, a legenda está dentro
    /// dela; senão, é o TMP irmão imediatamente acima do slider.
    /// </summary>
    private static TMP_Text FindLabel(Transform row, Transform slider)
    {
        if (row != slider)
            return row.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => !t.transform.IsChildOf(slider));

        var parent = slider.parent;
        if (parent == null) return null;
        float ownY = slider.localPosition.y;
        TMP_Text best = null;
        float bestDy = float.MaxValue;
        foreach (Transform s in parent)
        {
            if (s == slider) continue;
            var tmp = s.GetComponent<TMP_Text>();
            if (tmp == null) continue;
            float dy = s.localPosition.y - ownY;
            if (dy > 0f && dy < bestDy) { bestDy = dy; best = tmp; }
        }
        return best;
    }

    private static void StripLocalize(GameObject go)
    {
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Matched by type name prefix because the localization component's type isn't
            // referenced directly.
            if (mb != null && mb.GetType().Name.StartsWith("Localiz")) Object.DestroyImmediate(mb);
        }
    }
}
