// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events) and for
// TextMesh Pro (TMPro): graphics hold their settings, buttons and toggles hold listeners and navigation,
// selection reaches ISelectHandler components. Nothing is drawn; the start program reads the texts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class PersistentCall
    {
        public Object target;
        public string methodName;
    }

    [Serializable]
    public class UnityEvent
    {
        public List<PersistentCall> persistent = new List<PersistentCall>();
        [NonSerialized] List<UnityAction> calls;
        List<UnityAction> Calls => calls ??= new List<UnityAction>();
        public void AddListener(UnityAction call) => Calls.Add(call);
        public int GetPersistentEventCount() => persistent.Count;
        public string GetPersistentMethodName(int index) => persistent[index].methodName;
        /// <summary>A listener saved with the scene: a method of the target, called by name.</summary>
        public void AddPersistentListener(Object target, string method) => persistent.Add(new PersistentCall { target = target, methodName = method });
        public void Invoke()
        {
            foreach (var p in persistent.ToArray())
                if (p.target) p.target.GetType().GetMethod(p.methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(p.target, null);
            foreach (var call in Calls.ToArray()) call();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public class BaseEventData { }
    public class PointerEventData : BaseEventData { }
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject { get; private set; }
        void OnEnable() => current = this;
        void OnDisable() { if (current == this) current = null; }
        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            var old = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            if (old) foreach (var h in old.GetComponents<IDeselectHandler>()) h.OnDeselect(new BaseEventData());
            if (selected) foreach (var h in selected.GetComponents<ISelectHandler>()) h.OnSelect(new BaseEventData());
        }
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<int> indices = new List<int>();
        public int currentVertCount => vertices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        /// <summary>
        /// Only the position is kept: color and uv are dropped, unlike Unity, whose VertexHelper
        /// stores them with each vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector2 uv) => vertices.Add(position);
        public void AddTriangle(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
    }

    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which queues the graphic to rebuild its mesh on
        /// the next canvas update.
        /// </summary>
        public void SetVerticesDirty() { }
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
        public Rect GetPixelAdjustedRect() => rectTransform ? rectTransform.rect : new Rect();
    }

    public class MaskableGraphic : Graphic { }
    public class RawImage : MaskableGraphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite, overrideSprite;
        public Type type;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
        public bool interactable = true;
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors;
        public Graphic targetGraphic;
        public void Select() { if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject); }
        /// <summary>Interactable here and in every CanvasGroup above.</summary>
        public bool IsInteractable() => interactable && GetComponentsInParentAll<CanvasGroup>().All(g => g.interactable);
        /// <summary>
        /// Every CanvasGroup up to the root counts here, unlike Unity, which stops climbing at a
        /// group whose ignoreParentGroups is set.
        /// </summary>
        IEnumerable<T> GetComponentsInParentAll<T>() where T : Component
        {
            for (var t = transform; t; t = t.parent) foreach (var c in t.gameObject.GetComponents<T>()) yield return c;
        }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        /// <summary>A click: selects the button and runs its listeners, if it can be used.</summary>
        public void Press()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            Select();
            onClick.Invoke();
        }
    }

    public class Toggle : Selectable
    {
        /// <summary>
        /// A plain field: setting it calls nothing, and this Toggle has no onValueChanged, unlike
        /// Unity, whose isOn setter fires that event.
        /// </summary>
        public bool isOn;
        public void SetIsOnWithoutNotify(bool value) => isOn = value;
        public void Press()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            isOn = !isOn;
        }
    }

    public class LayoutGroup : UIBehaviour { }
}

namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { TopLeft, Top, Left, Center, Right }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : ScriptableObject { public Material material; }

    public class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 20, fontSizeMin = 10, fontSizeMax = 40;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public FontStyles fontStyle;
        public TextOverflowModes overflowMode;
        public int maxVisibleLines = 99999;
        /// <summary>Size of the text laid out at the given width: half-em characters, 1.2 em lines.</summary>
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            // The returned x is always the width passed in, unlike TextMesh Pro, which returns the
            // measured width of the laid-out text.
            int perLine = Math.Max(1, (int)(width / (fontSize * .5f)));
            int lines = (value ?? "").Split('\n').Sum(l => Math.Max(1, (l.Length + perLine - 1) / perLine));
            return new Vector2(width, lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
