// Stand-in for the Unity engine's events and UI (UnityEngine.Events, UnityEngine.UI) and the UI text
// package (TMPro): the listeners, sliders, buttons, images, texts and the vertical layout the
// plugin works with. Plain C# written from its calls; nothing is drawn or clicked but by the host.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public abstract class UnityEventBase
    {
        // Persistent listeners are the ones a scene file holds; they are copied with the object.
        private List<(Delegate call, UnityEventCallState state)> persistent = new List<(Delegate, UnityEventCallState)>();
        private List<Delegate> runtime = new List<Delegate>();

        public int GetPersistentEventCount() => persistent.Count;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => persistent[index] = (persistent[index].call, state);
        /// <summary>Stand-in only: the host adds a listener as a scene file would.</summary>
        public void AddPersistentListener(Delegate call) => persistent.Add((call, UnityEventCallState.RuntimeOnly));

        private protected void AddRuntime(Delegate call) => runtime.Add(call);
        private protected void Call(params object[] args)
        {
            foreach (var (call, state) in persistent.ToList())
                if (state != UnityEventCallState.Off) call.DynamicInvoke(call.Method.GetParameters().Length == 0 ? null : args);
            foreach (var call in runtime.ToList()) call.DynamicInvoke(args);
        }

        // A listener whose target lies in the copied tree calls the target's copy.
        internal UnityEventBase Copy(Dictionary<object, object> map)
        {
            var e = (UnityEventBase)MemberwiseClone();
            e.persistent = persistent.Select(p => (p.call.Target is Object o && map.TryGetValue(o, out var m)
                ? Delegate.CreateDelegate(p.call.GetType(), m, p.call.Method) : p.call, p.state)).ToList();
            e.runtime = new List<Delegate>();
            return e;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddRuntime(call);
        public void Invoke() => Call();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddRuntime(call);
        public void Invoke(T0 arg0) => Call(arg0);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { }

    public class Button : MonoBehaviour
    {
        public UnityEvent onClick { get; set; } = new UnityEvent();
    }

    public class Slider : MonoBehaviour
    {
        private float min, max = 1f, current;
        private bool whole;
        public RectTransform fillRect { get; set; }
        public UnityEvent<float> onValueChanged { get; set; } = new UnityEvent<float>();

        public float minValue { get => min; set { min = value; Set(current, true); } }
        public float maxValue { get => max; set { max = value; Set(current, true); } }
        public bool wholeNumbers { get => whole; set { whole = value; Set(current, true); } }
        public float value { get => current; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        // Clamped to the range; onValueChanged is raised only when a notifying set changes the value.
        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, min, max);
            if (whole) v = (float)Math.Round(v);
            if (v == current) return;
            current = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        internal abstract void Arrange();
    }

    // Stacks the active children top-down in sibling order.
    public class VerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        internal override void Arrange()
        {
            var rt = (RectTransform)transform;
            float top = rt.rect.yMax;
            foreach (Transform t in rt)
            {
                if (!(t is RectTransform child) || !child.gameObject.activeSelf) continue;
                float h = child.rect.height;
                child.localPosition = new Vector3(child.localPosition.x, top - (1f - child.pivot.y) * h, child.localPosition.z);
                top -= h + spacing;
            }
        }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            foreach (var g in layoutRoot.GetComponentsInChildren<LayoutGroup>()) g.Arrange();
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }
}
