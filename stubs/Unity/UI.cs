// Stand-in for Unity UI, UnityEvents and TextMeshPro: plain state, nothing drawn. What the active
// canvases show is read back as text by StandIn.Screen, which also clicks buttons by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.UI;
using TMPro;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in _listeners.ToList()) a(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Selectable : Behaviour
    {
        public Graphic targetGraphic;
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        // Runtime listeners are not serialized, so a clone starts with a fresh event.
        private ButtonClickedEvent _onClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => _onClick; set => _onClick = value; }
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800, 600);
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : Behaviour { }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout;
    }
}

namespace TMPro
{
    /// <summary>
    /// Members here are numbered 0 to 3, unlike TextMeshPro, whose alignment values combine
    /// horizontal and vertical flags and list many more alignments, so stored numbers do not match.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft, Left, Center, Right }

    public class TMP_FontAsset : Object { }

    public class TextMeshProUGUI : Graphic
    {
        public string text = "";
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
        public TMP_FontAsset font;
    }
}

namespace StandIn
{
    /// <summary>Stands in for the screen: the text the active canvases show, and clicks.</summary>
    public static class Screen
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");

        public static string Dump()
        {
            var sb = new StringBuilder();
            IEnumerable<Canvas> roots = Object.FindObjectsOfType<Canvas>()
                .Where(c => c.enabled && !(c.transform.parent && c.transform.parent.GetComponentsInParent<Canvas>().Any()))
                .OrderBy(c => c.sortingOrder);
            foreach (Canvas canvas in roots)
            {
                sb.Append("== ").Append(canvas.name).Append(" ==\n");
                Walk(canvas.transform, 1, sb);
            }
            return sb.ToString();
        }

        private static IEnumerable<T> GetComponentsInParent<T>(this Transform t)
        {
            for (Transform p = t; p; p = p.parent) foreach (T c in p.gameObject.GetComponents<T>()) yield return c;
        }

        private static void Walk(Transform t, int depth, StringBuilder sb)
        {
            if (!t.gameObject.activeSelf) return;
            Button button = t.GetComponent<Button>();
            if (button && button.enabled) sb.Append(' ', depth * 2).Append("[boton ").Append(t.name).Append("]\n");
            TextMeshProUGUI text = t.GetComponent<TextMeshProUGUI>();
            if (text && text.enabled && !string.IsNullOrEmpty(text.text))
                sb.Append(' ', depth * 2).Append(Tags.Replace(text.text, "").Replace("\n", " / ")).Append('\n');
            foreach (Transform child in t.children) Walk(child, depth + 1, sb);
        }

        /// <summary>Clicks the active, enabled button with that object name; false if there is none.</summary>
        public static bool Click(string name)
        {
            Button b = Object.FindObjectsOfType<Button>().FirstOrDefault(x => x.name == name && x.enabled && x.interactable);
            if (!b) return false;
            b.onClick.Invoke();
            return true;
        }
    }
}
