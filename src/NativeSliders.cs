/*
 * Adds two cloned slider rows to a character customization panel, so the two existing hair sliders
 * and the two copies act as red, green, blue and brightness controls, and can insert a cloned row
 * that toggles between editing hair and eyes. Ensure builds the controls once per panel instance
 * and stores them in a shared cache. Sync pushes session values into the sliders while a static
 * flag suppresses callbacks, and OnChanged reads all four sliders back into HairSession. Layout
 * work is measured in screen pixels: rows under the new controls move down and the wooden frame
 * found by FindWood grows to enclose them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValheimBarber
{
    internal static class NativeSliders
    {
        /// <summary>
        /// Per-panel record of the built controls. Sliders and Labels are indexed 0 red, 1 green, 2
        /// blue and 3 brightness. Built is set only after Build returns without throwing, so a
        /// failed build keeps its cache entry but IsReplaced reports false for it.
        /// </summary>
        private class Data
        {
            public RectTransform Wood;
            public TMP_Text ModeLabel;
            public TMP_Text ModeValue;
            public GameObject ModeRow;
            public bool Built;
            public readonly Slider[] Sliders = new Slider[4];
            public readonly TMP_Text[] Labels = new TMP_Text[4];
        }

        /// <summary>
        /// Keyed by panel instance. Entries whose Unity object has been destroyed compare equal to
        /// null, and CleanCache drops them on the next Ensure.
        /// </summary>
        private static readonly Dictionary<PlayerCustomizaton, Data> Cache
            = new Dictionary<PlayerCustomizaton, Data>();

        /// <summary>
        /// True while Sync writes slider values, so OnChanged ignores callbacks raised during that
        /// write and the values do not echo back into HairSession.
        /// </summary>
        private static bool _syncing;

        /// <summary>
        /// Screen pixels of space kept between the lowest moved element and the bottom edge of the
        /// wooden frame in GrowToFit.
        /// </summary>
        private const float BottomMarginPx = 22f;

        /// <summary>
        /// Scratch buffer for GetWorldCorners shared by every geometry call. Its contents are valid
        /// only until the next call that fills it.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// Fill colors by slider index: red, green, blue, then a warm tone for brightness.
        /// </summary>
        private static readonly Color[] Tints =
        {
            new Color(0.85f, 0.20f, 0.18f),
            new Color(0.25f, 0.75f, 0.30f),
            new Color(0.25f, 0.45f, 0.90f),
            new Color(0.95f, 0.85f, 0.60f)
        };

        internal static void Ensure(PlayerCustomizaton pc)
        {
            if (pc == null) return;
            CleanCache();
            // Only one build attempt is made per panel instance, whether it succeeded or not.
            if (Cache.ContainsKey(pc)) return;

            Data data = new Data();
            // The entry is registered before building, so a throw still leaves it in place and
            // later calls do not retry a failing build.
            Cache[pc] = data;
            try
            {
                Build(pc, data);
                data.Built = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Não deu pra criar os sliders no painel: {e}");
            }
        }

        internal static bool IsReplaced(PlayerCustomizaton pc)
        {
            return pc != null && Cache.TryGetValue(pc, out Data d) && d.Built;
        }

        internal static void Sync(PlayerCustomizaton pc, Color rgb, float intensity,
            float minBright, float maxBright)
        {
            // Does nothing for panels that were never built. Each text is compared before it is
            // assigned, so labels are touched only when their content changes.
            if (pc == null || !Cache.TryGetValue(pc, out Data d) || !d.Built) return;
            // The array must hold at least four names, in slider index order.
            string[] names = Translations.SliderNames;
            for (int i = 0; i < 4; i++)
                if (d.Labels[i] != null && d.Labels[i].text != names[i]) d.Labels[i].text = names[i];

            // The mode row is visible only while Plugin.EyesEnabled is true. Checking activeSelf
            // first avoids a SetActive call on every sync.
            if (d.ModeRow != null && d.ModeRow.activeSelf != Plugin.EyesEnabled)
                d.ModeRow.SetActive(Plugin.EyesEnabled);
            string modeAction = Translations.Text("edit");
            string modeName = Translations.Text(HairSession.Mode == HairSession.EditMode.Hair ? "hair" : "eyes");
            if (d.ModeLabel != null && d.ModeLabel.text != modeAction)
                d.ModeLabel.text = modeAction;
            if (d.ModeValue != null && d.ModeValue.text != modeName)
                d.ModeValue.text = modeName;

            _syncing = true;
            try
            {
                Slider b = d.Sliders[3];
                if (b != null)
                {
                    // The brightness range is widened to the current intensity when needed, so the
                    // slider does not clamp the value. For example, maxBright 2 with intensity 2.5
                    // gives a maximum of 2.5.
                    float hi = Mathf.Max(maxBright, intensity);
                    if (!Mathf.Approximately(b.minValue, minBright)) b.minValue = minBright;
                    if (!Mathf.Approximately(b.maxValue, hi)) b.maxValue = hi;
                }
                // Values are listed in slider index order. Differences of 0.0005 or less are
                // ignored, and SetValueWithoutNotify writes without raising onValueChanged.
                float[] vals = { rgb.r, rgb.g, rgb.b, intensity };
                for (int i = 0; i < 4; i++)
                    if (d.Sliders[i] != null && Mathf.Abs(d.Sliders[i].value - vals[i]) > 0.0005f)
                        d.Sliders[i].SetValueWithoutNotify(vals[i]);
            }
            finally { _syncing = false; }
        }

        /// <summary>
        /// Rebuilds the whole color from all four sliders whenever any one of them moves, so
        /// HairSession always receives a complete set. A missing channel slider reads as 0 and a
        /// missing brightness slider reads as 1.
        /// </summary>
        private static void OnChanged(PlayerCustomizaton pc)
        {
            if (_syncing || pc == null || !Cache.TryGetValue(pc, out Data d)) return;
            Color rgb = new Color(
                d.Sliders[0] != null ? d.Sliders[0].value : 0f,
                d.Sliders[1] != null ? d.Sliders[1].value : 0f,
                d.Sliders[2] != null ? d.Sliders[2].value : 0f);
            float intensity = d.Sliders[3] != null ? d.Sliders[3].value : 1f;
            HairSession.SetFromNative(rgb, intensity);
        }

        private static void CleanCache()
        {
            // Destroyed Unity objects compare equal to null through the overloaded operator. The
            // keys are copied to a list first, because removing entries while enumerating Keys
            // would throw.
            foreach (PlayerCustomizaton k in Cache.Keys.Where(k => k == null).ToList())
                Cache.Remove(k);
        }

        // --- geometria em pixels de tela ---

        internal static bool TryGetScreenRect(RectTransform rt, out Rect rect)
        {
            // Projects the four world corners through the canvas camera and takes their bounding
            // box, which stays correct under rotation and scale. Screen y grows upward, so yMin is
            // the bottom edge. Returns false for null input or for boxes one pixel or less in
            // either size, and callers skip such elements.
            rect = default;
            if (rt == null) return false;
            rt.GetWorldCorners(Corners);
            Camera cam = CanvasCamera(rt);
            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector2 s = RectTransformUtility.WorldToScreenPoint(cam, Corners[i]);
                minX = Mathf.Min(minX, s.x); maxX = Mathf.Max(maxX, s.x);
                minY = Mathf.Min(minY, s.y); maxY = Mathf.Max(maxY, s.y);
            }
            rect = Rect.MinMaxRect(minX, minY, maxX, maxY);
            return rect.width > 1f && rect.height > 1f;
        }

        private static Camera CanvasCamera(Transform t)
        {
            // RectTransformUtility projects overlay canvases with a null camera, so the root
            // canvas's render mode decides the result. A transform under no canvas also gets null.
            Canvas c = t.GetComponentInParent<Canvas>();
            if (c == null) return null;
            c = c.rootCanvas;
            return c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;
        }

        // quantas unidades world do rect equivalem a 1 pixel de tela nele
        private static float WorldPerPixel(RectTransform rt)
        {
            // Gives the ratio of world height to on-screen height for the same rect. For example,
            // a rect 0.5 world units tall drawn 100 pixels high gives 0.005. Falls back to 1 when
            // the rect cannot be measured.
            if (!TryGetScreenRect(rt, out Rect r) || r.height < 1f) return 1f;
            rt.GetWorldCorners(Corners);
            // GetWorldCorners yields bottom-left and then top-left first, so index 1 minus index 0
            // is the world height.
            float world = Mathf.Abs(Corners[1].y - Corners[0].y);
            return world > 0f ? world / r.height : 1f;
        }

        private static RectTransform FindWood(PlayerCustomizaton pc)
        {
            // Returns null unless both vanilla sliders exist and have a measurable screen box.
            if (pc.m_hairTone == null || pc.m_hairLevel == null) return null;
            if (!TryGetScreenRect(pc.m_hairTone.transform as RectTransform, out Rect r1)) return null;
            if (!TryGetScreenRect(pc.m_hairLevel.transform as RectTransform, out Rect r2)) return null;

            Transform content = pc.m_hairTone.transform;
            // Climbs until the parent is a Canvas, so content is the highest ancestor below the
            // canvas. With no canvas above, it stops at the hierarchy root.
            while (content.parent != null && content.parent.GetComponent<Canvas>() == null)
                content = content.parent;

            RectTransform best = null;
            float bestArea = 0f;
            // Keeps the largest active Image whose box holds both sliders. Images inside the
            // sliders, or created here with the ValheimBarber_ prefix, are ignored.
            foreach (Image img in content.GetComponentsInChildren<Image>(true))
            {
                if (img == null || !img.gameObject.activeInHierarchy) continue;
                if (img.transform.IsChildOf(pc.m_hairTone.transform)
                    || img.transform.IsChildOf(pc.m_hairLevel.transform)
                    || img.name.StartsWith("ValheimBarber_")) continue;
                RectTransform rt = img.rectTransform;
                if (!TryGetScreenRect(rt, out Rect r)) continue;
                // Boxes wider than 40% of the screen or taller than 95% of it are skipped, which
                // excludes full-screen backgrounds from the search.
                if (r.width > Screen.width * 0.4f || r.height > Screen.height * 0.95f) continue;
                if (!Contains(r, r1) || !Contains(r, r2)) continue;
                float area = r.width * r.height;
                if (area > bestArea) { bestArea = area; best = rt; }
            }
            return best;
        }

        private static bool Contains(Rect outer, Rect inner)
        {
            // Lets the inner box stick out by up to 4 pixels on each side and still count as
            // contained.
            const float pad = 4f;
            return inner.xMin >= outer.xMin - pad && inner.xMax <= outer.xMax + pad
                && inner.yMin >= outer.yMin - pad && inner.yMax <= outer.yMax + pad;
        }

        private static void GrowToFit(RectTransform wood, float lowestScreenY)
        {
            if (wood == null || !TryGetScreenRect(wood, out Rect r)) return;
            // Overflow is how far the frame bottom must drop to sit BottomMarginPx under
            // lowestScreenY. For example, a frame bottom at 300 and an element bottom at 310 give
            // a target of 288 and an overflow of 12.
            float overflow = (lowestScreenY - BottomMarginPx) < r.yMin
                ? r.yMin - (lowestScreenY - BottomMarginPx) : 0f;
            if (overflow <= 0.5f) return;
            // Pixels are converted to world units with WorldPerPixel, then to the frame's local
            // units by dividing by its world y scale. The floor of 0.0001 avoids dividing by zero.
            float ownLocal = overflow * WorldPerPixel(wood) / Mathf.Max(0.0001f, Mathf.Abs(wood.lossyScale.y));
            if (Mathf.Approximately(wood.anchorMin.y, wood.anchorMax.y))
            {
                wood.sizeDelta += new Vector2(0f, ownLocal);
                // With fixed y anchors, the height grows by ownLocal and the frame moves down by
                // ownLocal times (1 − pivot.y), so its top edge stays put. For example, pivot 0.5
                // and growth 20 gives a move of 10.
                wood.anchoredPosition -= new Vector2(0f, ownLocal * (1f - wood.pivot.y));
            }
            else
                wood.offsetMin -= new Vector2(0f, ownLocal); // stretch: só o piso desce
        }

        private static void Build(PlayerCustomizaton pc, Data data)
        {
            Slider toneSlider = pc.m_hairTone;
            Slider levelSlider = pc.m_hairLevel;
            // Throws, which Ensure catches and logs, so the panel is left unchanged.
            if (toneSlider == null || levelSlider == null)
                throw new Exception("sliders vanilla não encontrados");

            data.Wood = FindWood(pc);
            // Without a frame, CollectBelow returns nothing and GrowToFit does nothing, so only
            // the new sliders are added.
            if (data.Wood == null)
                Plugin.Log.LogWarning("Quadro de madeira não encontrado, o painel não vai crescer.");

            // lower takes the slider with the smaller or equal world y, which is the one drawn
            // lower on screen when world y points up. The new rows are stacked beneath it.
            Slider lower = toneSlider.transform.position.y <= levelSlider.transform.position.y ? toneSlider : levelSlider;
            Slider upper = lower == toneSlider ? levelSlider : toneSlider;
            Transform lowerRow = RowOf(lower);
            Transform upperRow = RowOf(upper);

            RectTransform panel = lowerRow.parent as RectTransform;
            if (panel == null) throw new Exception("slider sem pai RectTransform");

            TMP_Text upperLabel = FindLabel(upperRow, upper.transform);
            TMP_Text lowerLabel = FindLabel(lowerRow, lower.transform);

            // When the row is the slider itself, its label is a separate sibling, so each cloned
            // row also needs a cloned label.
            bool oneSliderPerRow = lowerRow == lower.transform;
            bool hasLayout = panel.GetComponent<LayoutGroup>() != null;

            RectTransform lowerLocal = (RectTransform)lowerRow;
            float step = 0f;
            // step is the local distance between the two rows when they share a parent. Below 1 it
            // falls back to 54 local units.
            if (upperRow.parent == panel)
                step = Mathf.Abs(((RectTransform)upperRow).anchoredPosition.y - lowerLocal.anchoredPosition.y);
            if (step < 1f) step = 54f;

            // passo real em coordenada de tela: é o que se desce nas linhas que ficam embaixo
            float screenStep = 0f;
            if (TryGetScreenRect(upper.transform as RectTransform, out Rect rUpper)
                && TryGetScreenRect(lower.transform as RectTransform, out Rect rLower))
                screenStep = Mathf.Abs(rUpper.center.y - rLower.center.y);
            // The screen distance between slider centers drives the shift of the elements below.
            // When it cannot be measured, the local step is used.
            if (screenStep < 1f) screenStep = step;

            // limiar em pixels de tela: a base do slider de baixo
            float threshold = TryGetScreenRect(lower.transform as RectTransform, out Rect lowerScreen)
                ? lowerScreen.yMin : 0f;
            // num painel com layout o próprio layout reposiciona as linhas
            List<RectTransform> toShift = hasLayout
                ? new List<RectTransform>()
                : CollectBelow(data.Wood, lower.transform, lower.transform, threshold);

            // Order sets channels: upper becomes red and lower becomes green. SetupSlider mutes
            // their persistent listeners, so they no longer drive the game's own hair tone and
            // level.
            SetupSlider(pc, upper, 0);
            SetupSlider(pc, lower, 1);
            if (upperLabel != null) StripLocalize(upperLabel.gameObject);
            if (lowerLabel != null) StripLocalize(lowerLabel.gameObject);

            // In a layout group, stacking follows sibling order. Clones go right after lowerRow,
            // and insert advances, so each label precedes its row.
            int insert = lowerRow.GetSiblingIndex() + 1;
            List<RectTransform> inserted = new List<RectTransform>();
            string[] tags = { "Blue", "Brightness" };
            for (int k = 0; k < 2; k++)
            {
                int idx = 2 + k;
                // The new rows sit one and two steps below the lower row. With step 54, the
                // offsets are −54 and −108.
                Vector2 offset = new Vector2(0f, -step * (k + 1));

                TMP_Text label = null;
                if (oneSliderPerRow && lowerLabel != null)
                {
                    GameObject lbl = UnityEngine.Object.Instantiate(lowerLabel.gameObject, lowerLabel.transform.parent);
                    lbl.name = "ValheimBarber_Label_" + tags[k];
                    StripLocalize(lbl);
                    if (hasLayout) lbl.transform.SetSiblingIndex(insert++);
                    else ((RectTransform)lbl.transform).anchoredPosition = ((RectTransform)lowerLabel.transform).anchoredPosition + offset;
                    label = lbl.GetComponent<TMP_Text>();
                    inserted.Add((RectTransform)lbl.transform);
                }

                // Clones of the already configured lower row. SetupSlider runs again on each
                // clone, so it gets its own index, range, tint and listener.
                GameObject row = UnityEngine.Object.Instantiate(lowerRow.gameObject, panel);
                row.name = "ValheimBarber_Row_" + tags[k];
                StripLocalize(row);
                if (hasLayout) row.transform.SetSiblingIndex(insert++);
                else ((RectTransform)row.transform).anchoredPosition = lowerLocal.anchoredPosition + offset;
                inserted.Add((RectTransform)row.transform);

                // When the row contains its own label, the first text in the clone is taken as
                // that label.
                if (!oneSliderPerRow)
                    label = row.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault();

                Slider s = row.GetComponent<Slider>();
                if (s == null) s = row.GetComponentInChildren<Slider>(true);
                if (s == null) throw new Exception("slider clonado sem componente Slider");
                SetupSlider(pc, s, idx);
                data.Sliders[idx] = s;
                data.Labels[idx] = label;
            }

            data.Sliders[0] = upper;
            data.Sliders[1] = lower;
            data.Labels[0] = upperLabel;
            data.Labels[1] = lowerLabel;

            // desce o que está abaixo o equivalente a duas linhas novas
            float addWorldY = screenStep * 2f * WorldPerPixel(lower.transform as RectTransform);
            // Moves by two screen steps, converted to world units and applied to world position,
            // so the distance is the same whatever each element's scale. For example, a 50 pixel
            // step at 0.01 world per pixel moves 1.0 world unit.
            foreach (RectTransform t in toShift)
            {
                if (t.parent != null && t.parent.GetComponent<LayoutGroup>() != null)
                    Plugin.Log.LogWarning($"'{t.name}' está num LayoutGroup, mover ele pode não funcionar.");
                t.position -= new Vector3(0f, addWorldY, 0f);
            }
            // Forces the layout to run now, so the positions measured below are current.
            if (hasLayout) LayoutRebuilder.ForceRebuildLayoutImmediate(panel);

            // Takes the smallest bottom edge, which is the lowest point on screen, among the new
            // and shifted elements. The frame grows only when at least one of them was measured.
            float lowestScreenY = float.MaxValue;
            foreach (RectTransform t in inserted.Concat(toShift))
                if (TryGetScreenRect(t, out Rect r)) lowestScreenY = Mathf.Min(lowestScreenY, r.yMin);
            if (lowestScreenY < float.MaxValue) GrowToFit(data.Wood, lowestScreenY);

            // The selector is placed by world offsets, so it is built only without a layout group.
            // Its failure is logged on its own, so the sliders stay usable.
            if (!hasLayout)
            {
                // upperRow and upperLabel are the highest row and label of the block. The selector
                // therefore takes the top position, and everything from there down moves.
                try { BuildModeSelector(pc, data, panel, upperRow, upperLabel); }
                catch (Exception e) { Plugin.Log.LogError($"Não deu pra criar a linha Editar (Cabelo/Olhos): {e}"); }
            }

            Plugin.Log.LogInfo($"Sliders RGB + Brilho no painel (layout: {hasLayout}, passo: {screenStep:0.#}px, " +
                               $"quadro: {(data.Wood != null ? data.Wood.name : "nenhum")}, empurrados: {toShift.Count}).");
        }

        /// <summary>
        /// Duplica a linha da Barba e transforma ela no seletor Editar [Cabelo/Olhos];
        /// os botões clonados passam a alternar o modo em vez de trocar a barba.
        /// </summary>
        private static void BuildModeSelector(PlayerCustomizaton pc, Data data, Transform rowsParent,
            Transform upperRow, TMP_Text upperLabel)
        {
            // Clones the panel's beard row to get a label, a value text and buttons in the game's
            // own style. Without a measurable beard row, nothing is built.
            RectTransform beardRow = pc.m_beardPanel != null
                ? pc.m_beardPanel.transform as RectTransform : null;
            if (beardRow == null || !TryGetScreenRect(beardRow, out Rect beardScreen))
            {
                Plugin.Log.LogWarning("Linha da Barba não encontrada: sem seletor Cabelo/Olhos.");
                return;
            }

            // contentTop is the higher top edge of the given row and its label. If neither can be
            // measured, the method returns before moving anything.
            float contentTop = float.MinValue;
            if (TryGetScreenRect((RectTransform)upperRow, out Rect upperRowScreen)) contentTop = upperRowScreen.yMax;
            if (upperLabel != null && TryGetScreenRect(upperLabel.rectTransform, out Rect upperLabelScreen))
                contentTop = Mathf.Max(contentTop, upperLabelScreen.yMax);
            if (contentTop == float.MinValue) return;

            // Space opened is the beard row height plus its gap to the content, so spacing is
            // preserved. For example, a 40 pixel row with a 10 pixel gap moves everything down 50
            // pixels.
            float gap = Mathf.Max(0f, beardScreen.yMin - contentTop);
            float need = beardScreen.height + gap;
            float worldPerPixel = WorldPerPixel(beardRow);

            // abre espaço: tudo que está abaixo desce a altura da linha nova
            List<RectTransform> belowBeard = CollectBelow(data.Wood, rowsParent, null, contentTop);
            foreach (RectTransform t in belowBeard)
                t.position = t.position - new Vector3(0f, need * worldPerPixel, 0f);

            // Instantiated under the same parent with local values kept, so the clone starts
            // exactly on the beard row.
            GameObject selectorGo = UnityEngine.Object.Instantiate(beardRow.gameObject, beardRow.parent, false);
            selectorGo.name = "ValheimBarber_ModeRow";
            data.ModeRow = selectorGo;
            selectorGo.SetActive(true);
            StripLocalize(selectorGo);

            RectTransform selector = (RectTransform)selectorGo.transform;
            // Lifts the clone so its top meets contentTop. The pixel offset is converted to world
            // units with the beard row's ratio.
            selector.position += new Vector3(0f, (contentTop - beardScreen.yMax) * worldPerPixel, 0f);

            TMP_Text value = null;
            // The value text is found by the same relative path that the game's selected beard
            // text has inside the original row.
            if (pc.m_selectedBeard != null && pc.m_selectedBeard.transform.IsChildOf(beardRow))
            {
                string path = RelativePath(beardRow, pc.m_selectedBeard.transform);
                Transform sel = selector.Find(path);
                if (sel != null) value = sel.GetComponent<TMP_Text>();
            }

            Button[] buttons = selectorGo.GetComponentsInChildren<Button>(true);
            // Texts inside buttons are excluded. The last remaining text is the fallback value,
            // and the first text other than the value becomes the label.
            List<TMP_Text> texts = selectorGo.GetComponentsInChildren<TMP_Text>(true)
                .Where(t => !buttons.Any(btn => t.transform.IsChildOf(btn.transform))).ToList();
            if (value == null) value = texts.LastOrDefault();
            data.ModeValue = value;
            data.ModeLabel = texts.FirstOrDefault(t => t != value);

            foreach (Button b in buttons)
            {
                // The cloned beard handlers are switched off, so every button in the row only
                // toggles the mode.
                MutePersistent(b.onClick);
                b.onClick.AddListener(HairSession.ToggleMode);
            }

            float bottom = float.MaxValue;
            foreach (RectTransform t in belowBeard)
                if (TryGetScreenRect(t, out Rect r)) bottom = Mathf.Min(bottom, r.yMin);
            // Grows the frame to reach the lowest element that was moved.
            if (bottom < float.MaxValue) GrowToFit(data.Wood, bottom);
        }

        // desliga os listeners persistentes que vieram do objeto clonado
        private static void MutePersistent(UnityEventBase ev)
        {
            // Affects only serialized listeners; runtime listeners added with AddListener keep
            // running.
            for (int i = 0; i < ev.GetPersistentEventCount(); i++)
                ev.SetPersistentListenerState(i, UnityEventCallState.Off);
        }

        private static string RelativePath(Transform root, Transform t)
        {
            List<string> parts = new List<string>();
            // Walks up from t and prepends each name until root is reached, giving a path such as
            // "A/B/Text" that Transform.Find can resolve from a copy of root.
            for (Transform c = t; c != null && c != root; c = c.parent)
                parts.Insert(0, c.name);
            return string.Join("/", parts);
        }

        /// <summary>
        /// Elementos na largura do quadro de madeira com o topo abaixo do limiar;
        /// devolve só o mais alto de cada subárvore.
        /// </summary>
        private static List<RectTransform> CollectBelow(
            RectTransform wood, Transform keepChainFrom, Transform skipSubtree, float thresholdPx)
        {
            List<RectTransform> result = new List<RectTransform>();
            // The search covers the frame's parent, so siblings of the frame are included. No
            // frame means nothing gets moved.
            if (wood == null || !TryGetScreenRect(wood, out Rect woodRect)) return result;
            Transform content = wood.parent != null ? wood.parent : wood;

            HashSet<Transform> keep = new HashSet<Transform>();
            // keepChainFrom and all its ancestors are never moved, since shifting a parent would
            // drag the upper rows along.
            for (Transform t = keepChainFrom; t != null; t = t.parent) keep.Add(t);

            List<RectTransform> candidates = new List<RectTransform>();
            foreach (RectTransform rt in content.GetComponentsInChildren<RectTransform>(true))
            {
                if (rt == wood || keep.Contains(rt) || !rt.gameObject.activeInHierarchy) continue;
                if (skipSubtree != null && rt.IsChildOf(skipSubtree)) continue;
                // Stretched elements are skipped because moving them would shift an anchored edge
                // instead of the element.
                if (!Mathf.Approximately(rt.anchorMin.y, rt.anchorMax.y)) continue; // borda do stretch

                if (wood.IsChildOf(rt)) continue; // ancestrais do quadro ficam
                if (!TryGetScreenRect(rt, out Rect r)) continue;
                // A candidate's center x lies within the frame, its bottom is no more than 6
                // pixels under the frame bottom, and its top is at or under the threshold plus 1
                // pixel.
                bool insideWood = r.center.x >= woodRect.xMin && r.center.x <= woodRect.xMax;
                bool belowWood  = r.yMin >= woodRect.yMin - 6f;
                bool topAbove   = r.yMax <= thresholdPx + 1f;
                if (insideWood && belowWood && topAbove) candidates.Add(rt);
            }
            // desce só o filho mais alto de cada subárvore, quem está abaixo vem junto
            HashSet<Transform> set = new HashSet<Transform>(candidates);
            // Keeps only candidates with no candidate ancestor. For example, a row and its child
            // text both qualify, but only the row is moved, and the text follows it.
            foreach (RectTransform rt in candidates)
            {
                bool nested = false;
                for (Transform p = rt.parent; p != null; p = p.parent)
                    if (set.Contains(p)) { nested = true; break; }
                if (!nested) result.Add(rt);
            }
            return result;
        }

        private static void SetupSlider(PlayerCustomizaton pc, Slider slider, int idx)
        {
            MutePersistent(slider.onValueChanged);
            // Channels range 0 to 1 and brightness 0.1 to 2. Sync later adjusts the brightness
            // range.
            slider.minValue = idx == 3 ? HairSession.MinBrightness : 0f;
            slider.maxValue = idx == 3 ? HairSession.MaxBrightness : 1f;
            slider.wholeNumbers = false;
            // The lambda captures the panel, so OnChanged reads every slider of this panel.
            slider.onValueChanged.AddListener(_ => OnChanged(pc));
            if (slider.fillRect != null)
            {
                Image fill = slider.fillRect.GetComponent<Image>();
                if (fill != null) fill.color = Tints[idx];
            }
        }

        // a linha é o pai quando ele tem só esse slider e algum texto fora dele;
        // senão é o próprio slider
        private static Transform RowOf(Slider s)
        {
            Transform parent = s.transform.parent;
            if (parent == null) return s.transform;
            // The parent counts as the row only when it holds this single slider plus text outside
            // it. For example, a parent with two sliders makes the slider its own row.
            bool alone = parent.GetComponentsInChildren<Slider>(true).Length == 1;
            bool hasLabel = parent.GetComponentsInChildren<TMP_Text>(true)
                .Any(t => !t.transform.IsChildOf(s.transform));
            return alone && hasLabel ? parent : s.transform;
        }

        private static TMP_Text FindLabel(Transform row, Transform slider)
        {
            // With a real row, the first text outside the slider is its label.
            if (row != slider)
                return row.GetComponentsInChildren<TMP_Text>(true)
                    .FirstOrDefault(t => !t.transform.IsChildOf(slider));

            Transform parent = slider.parent;
            if (parent == null) return null;
            float y = slider.localPosition.y;
            TMP_Text best = null;
            float bestDy = float.MaxValue;
            foreach (Transform child in parent)
            {
                if (child == slider) continue;
                TMP_Text t = child.GetComponent<TMP_Text>();
                if (t == null) continue;
                // Picks the nearest sibling text above the slider in local y. For example, texts
                // at +30 and +80 give the one at +30. Texts at or below the slider are ignored.
                float dy = child.localPosition.y - y;
                if (dy > 0f && dy < bestDy) { bestDy = dy; best = t; }
            }
            return best;
        }

        // tira qualquer Localize clonado: a gente ajusta o texto na mão
        private static void StripLocalize(GameObject go)
        {
            // Removes, across the whole subtree, every component whose type name starts with
            // Localiz. DestroyImmediate takes them out at once, so only text set here stays.
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                if (mb.GetType().Name.StartsWith("Localiz"))
                    UnityEngine.Object.DestroyImmediate(mb);
            }
        }
    }
}
