/*
 * UiBob and SlideIn animate RectTransforms with unscaled time, so they keep moving while the time
 * scale is zero. UiBob sways an element up and down around its resting position. Tooltip passes
 * hover and selection events on to UiController to show or hide a tip. SlideIn fades and stretches
 * an element in once after a delay, then disables itself until it is enabled again.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace MonstersParty.Client
{
    // small ambient motion that makes the UI feel alive
    public sealed class UiBob : MonoBehaviour
    {
        public float Amplitude = 4f;           // px
        public float Speed = 2.4f;
        private RectTransform _rt;
        private Vector2 _base;
        private float _phase;
        private bool _init;
        /// <summary>
        /// A random phase of up to 6 radians keeps several bobbing elements out of step, and
        /// clearing _init makes each enable read the rest position again.
        /// </summary>
        private void OnEnable() { _rt = (RectTransform)transform; _init = false; _phase = UnityEngine.Random.value * 6f; }
        private void Update()
        {
            // Reading the rest position in the first Update rather than in OnEnable gives layout a
            // chance to place the element first.
            if (!_init) { _base = _rt.anchoredPosition; _init = true; }
            _rt.anchoredPosition = _base + Vector2.up * Mathf.Sin(Time.unscaledTime * Speed + _phase) * Amplitude;
        }
        /// <summary>
        /// Putting the element back at its rest position keeps it from staying offset while
        /// disabled.
        /// </summary>
        private void OnDisable() { if (_init) _rt.anchoredPosition = _base; }
    }

    // hover/focus tooltip
    public sealed class Tooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        [TextArea(1, 3)] public string Text;
        public UiController Ui;
        public void OnPointerEnter(PointerEventData e) => Ui?.ShowTip(Text, (RectTransform)transform);
        public void OnPointerExit(PointerEventData e) => Ui?.HideTip();
        /// <summary>
        /// Selection mirrors the pointer handlers so keyboard or gamepad focus shows the tip too.
        /// </summary>
        public void OnSelect(BaseEventData e) => Ui?.ShowTip(Text, (RectTransform)transform);
        public void OnDeselect(BaseEventData e) => Ui?.HideTip();
        private void OnDisable() => Ui?.HideTip();
    }

    // delayed fade-in with a springy horizontal scale entrance
    public sealed class SlideIn : MonoBehaviour
    {
        public float Duration = 0.3f, Delay;
        public float From = 380f;
        private CanvasGroup _g; private float _t; private RectTransform _rt; private Vector3 _base;
        private void OnEnable()
        {
            _g = GetComponent<CanvasGroup>(); if (_g == null) _g = gameObject.AddComponent<CanvasGroup>();
            // Starting _t at -Delay keeps the element invisible until Delay seconds have passed.
            _g.alpha = 0f; _t = -Delay; _rt = (RectTransform)transform;
        }
        private void LateUpdate()
        {
            _t += Time.unscaledDeltaTime;
            var x = Mathf.Clamp01(_t / Duration);
            if (_t < 0f) { _g.alpha = 0f; return; }
            // At x=0, e = 1 - 2.70158 + 1.70158 = 0, a scale of 0.6; at x=0.7, e is about 1.08, an
            // overshoot; at x=1, e is 1.
            var e = 1f + 2.70158f * Mathf.Pow(x - 1f, 3f) + 1.70158f * Mathf.Pow(x - 1f, 2f); // easeOutBack
            // Alpha reaches full at half the duration, before the scale settles.
            _g.alpha = Mathf.Clamp01(x * 2f);
            transform.localScale = new Vector3(Mathf.LerpUnclamped(0.6f, 1f, e), 1f, 1f);
            // Snapping to exactly one and disabling the component makes the entrance play once per
            // enable.
            if (x >= 1f) { transform.localScale = Vector3.one; enabled = false; }
        }
    }
}
