// Stand-in for Unity's UI, events and TextMeshPro: buttons, events with persistent and runtime
// listeners, text components. There is no layout engine and no input.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
        internal List<(Object target, string method)> persistent = new List<(Object, string)>();

        public int GetPersistentEventCount() => persistent.Count;
        public Object GetPersistentTarget(int index) => persistent[index].target;
        public string GetPersistentMethodName(int index) => persistent[index].method;

        /// <summary>A listener saved with the scene: a target and the name of its method.</summary>
        internal void AddPersistentListener(Object target, string method) => persistent.Add((target, method));

        /// <summary>The copy an instantiated object gets: persistent listeners only, targets mapped into the copy.</summary>
        internal UnityEventBase Copy(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)System.Activator.CreateInstance(GetType());
            foreach (var (target, method) in persistent)
                copy.persistent.Add((target != null && map.TryGetValue(target, out Object t) ? t : target, method));
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (var (target, method) in persistent.ToArray())
                if (target != null)
                    target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, System.Type.EmptyTypes)
                        ?.Invoke(target, null);
            foreach (UnityAction call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public class Button : UIBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public abstract class LayoutGroup : UIBehaviour { }

    public static class LayoutRebuilder
    {
        /// <summary>No layout engine here, so there is nothing to rebuild.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.EventSystems.UIBehaviour
    {
        public string text;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
