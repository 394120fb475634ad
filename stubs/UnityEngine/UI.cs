// Stand-in for the Unity engine (UnityEngine.UI, EventSystems, Events): UI components that hold their state; no layout or drawing.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        /// <summary>
        /// Internal in this stub, whereas Unity's UnityEvent&lt;T0&gt;.Invoke is public.
        /// </summary>
        internal void Invoke(T0 arg0) { foreach (var l in _listeners.ToArray()) l(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface ISelectHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
        internal BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        internal PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    // Only selection is modelled (no pointer raycasts); current is the last enabled EventSystem.
    public class EventSystem : MonoBehaviour
    {
        static readonly List<EventSystem> _on = new List<EventSystem>();
        public static EventSystem current { get; private set; }

        GameObject _selected;
        public GameObject currentSelectedGameObject => _selected;

        // Deselects the old object (IDeselectHandler), then selects the new one (ISelectHandler).
        public void SetSelectedGameObject(GameObject selected)
        {
            if (ReferenceEquals(_selected, selected)) return;
            var old = _selected;
            _selected = selected;
            var data = new BaseEventData(this);
            if (old != null) foreach (var h in old.Handlers<IDeselectHandler>()) Run(() => h.OnDeselect(data));
            if (selected != null) foreach (var h in selected.Handlers<ISelectHandler>()) Run(() => h.OnSelect(data));
        }

        static void Run(Action a)
        {
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }

        void OnEnable() { _on.Add(this); current = this; }

        void OnDisable()
        {
            _on.Remove(this);
            if (current == this) current = _on.Count > 0 ? _on[_on.Count - 1] : null;
        }
    }
}

namespace UnityEngine.UI
{
    public enum HorizontalWrapMode { Wrap }
    public enum VerticalWrapMode { Overflow = 1 }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class Text : Graphic
    {
        string _text = "";
        public string text { get => _text; set => _text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color disabledColor { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { SpriteSwap = 2 }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; }
        public SpriteState spriteState { get; set; }
        public ColorBlock colors { get; set; }
        /// <summary>
        /// Only the interactable flag is checked here; Unity's Selectable also returns false when
        /// an enclosing CanvasGroup blocks interaction.
        /// </summary>
        public bool IsInteractable() => interactable;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        /// <summary>
        /// Nothing in the stub clicks a button, so listeners run only when Invoke is called
        /// directly; Unity raises onClick on a pointer click or a submit event.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    // Focus and onEndEdit: the field is focused when the EventSystem selects it (or ActivateInputField);
    // editing ends, raising onEndEdit with the text, when the EventSystem selection moves away from it.
    public class InputField : Selectable, ISelectHandler, IDeselectHandler
    {
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        string _text = "";
        int _limit;
        bool _focused;

        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public Color caretColor { get; set; }
        public Color selectionColor { get; set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public bool isFocused => _focused;

        // Cut to characterLimit; a change shows in textComponent, hides the placeholder and raises onValueChanged.
        public string text
        {
            get => _text;
            set
            {
                var v = value ?? "";
                if (_limit > 0 && v.Length > _limit) v = v.Substring(0, _limit);
                if (v == _text) return;
                _text = v;
                if (textComponent != null) textComponent.text = v;
                if (placeholder != null) placeholder.enabled = v.Length == 0;
                onValueChanged.Invoke(v);
            }
        }

        public int characterLimit
        {
            get => _limit;
            set { _limit = value; text = _text; }
        }

        /// <summary>
        /// Focus is set at once in this stub, whereas Unity's InputField defers activation to its
        /// next update, so isFocused there stays false for the rest of the current frame.
        /// </summary>
        public void ActivateInputField()
        {
            var es = EventSystem.current;
            if (es != null && !ReferenceEquals(es.currentSelectedGameObject, gameObject)) es.SetSelectedGameObject(gameObject);
            if (IsInteractable()) _focused = true;
        }

        void ISelectHandler.OnSelect(BaseEventData eventData) { if (IsInteractable()) _focused = true; }

        void IDeselectHandler.OnDeselect(BaseEventData eventData)
        {
            if (!_focused) return;
            _focused = false;
            onEndEdit.Invoke(_text);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
    }
}
