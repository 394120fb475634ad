/*
 * Four small behaviours animate uGUI elements on unscaled time, so they keep moving while
 * Time.timeScale is zero. Drifter slides a RectTransform sideways with a bob. PanelTransition
 * fades and scales a panel in on enable, and out after an optional timer. SpriteAnimator swaps
 * sprites on an Image or SpriteRenderer, and ButtonFx eases scale from pointer events. Each keeps
 * its own state on its GameObject, and UiKit attaches the first three when it builds controls.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;

namespace MonstersParty.Client
{
    /// <summary>Slow left-right drift + a per-object random bob offset.</summary>
    public sealed class Drifter : MonoBehaviour
    {
        /// <summary>
        /// A negative value drifts leftward; the wrap check below handles both directions.
        /// </summary>
        public float Speed = 20f;      // px / second
        public float Bob = 10f;        // vertical half-amplitude, px
        public float BobSpeed = 1f;    // radians-ish multiplier
        /// <summary>
        /// The wrap span is centred on the anchor. With 1400, x runs from -700 to 700, and a step
        /// to 705 lands at -695.
        /// </summary>
        public float WrapWidth = 1400f; // reference-resolution width
        RectTransform _rt;
        /// <summary>
        /// Captured once in Awake. Only its y is used, as the bob centre, because x comes from the
        /// live position each frame.
        /// </summary>
        Vector2 _origin;
        float _phase;

        void Awake()
        {
            _rt = GetComponent<RectTransform>();
            _origin = _rt.anchoredPosition;
            // A random start angle across about one sine period, so objects created together bob
            // out of step.
            _phase = UnityEngine.Random.value * 6.28f;
        }

        void Update()
        {
            // Reads the current x, so the motion accumulates from frame to frame.
            float x = _rt.anchoredPosition.x + Speed * Time.unscaledDeltaTime;
            float half = WrapWidth * 0.5f;
            if (x > half) x -= WrapWidth;
            else if (x < -half) x += WrapWidth;
            // y is rebuilt from the origin rather than added to, so the bob stays within origin.y
            // ± Bob and never drifts.
            float y = _origin.y + Mathf.Sin(Time.unscaledTime * BobSpeed + _phase) * Bob;
            _rt.anchoredPosition = new Vector2(x, y);
        }
    }

    /// <summary>
    /// CanvasGroup fade + subtle scale pop-in/out. DestroyOnHide destroys the object;
    /// otherwise it deactivates (so the owning screen can re-show it later).
    /// </summary>
    public sealed class PanelTransition : MonoBehaviour
    {
        public float Duration = 0.15f;
        public bool DestroyOnHide;
        public float AutoHideAfter = -1f; // seconds until auto-hide (<=0 = never)
        CanvasGroup _group;
        float _t;
        float _life;
        bool _hiding;

        void OnEnable()
        {
            _group = GetComponent<CanvasGroup>(); if (_group == null) _group = gameObject.AddComponent<CanvasGroup>();
            // Every enable restarts the fade-in and the auto-hide timer, which is how a
            // deactivated panel re-shows from transparent.
            _t = 0f; _life = 0f; _hiding = false;
            Apply(0f);
        }

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            if (!_hiding)
            {
                if (_t < Duration) { _t += dt; Apply(Mathf.Clamp01(_t / Duration)); }
                if (AutoHideAfter > 0f)
                {
                    // The lifetime counts from enable, including the fade-in.
                    _life += dt;
                    // Resetting _t gives the fade-out its own full Duration.
                    if (_life >= AutoHideAfter) { _hiding = true; _t = 0f; }
                }
            }
            else
            {
                _t += dt;
                Apply(1f - Mathf.Clamp01(_t / Duration));
                if (_t >= Duration)
                {
                    if (DestroyOnHide) Destroy(gameObject);
                    else gameObject.SetActive(false);
                }
            }
        }

        void Apply(float k)
        {
            // ease-out, with a slight 0.92 -> 1.0 scale pop
            float e = 1f - (1f - k) * (1f - k);
            // Example: k = 0.5 gives e = 0.75, so alpha 0.75 and scale 0.92 + 0.08 × 0.75 = 0.98.
            _group.alpha = e;
            transform.localScale = Vector3.one * Mathf.Lerp(0.92f, 1f, e);
        }
    }

    /// <summary>
    /// Plays the frames of a sprite sheet on a UI Image or a world SpriteRenderer.
    /// Driven by unscaled time. Optionally destroys the object when finished.
    /// </summary>
    public sealed class SpriteAnimator : MonoBehaviour
    {
        public Sprite[] Frames;
        public float Fps = 8f;
        public bool Loop = true;
        public bool DestroyOnEnd;

        Image _image;
        SpriteRenderer _renderer;
        float _t;
        int _index;

        void Awake()
        {
            _image = GetComponent<Image>();
            _renderer = GetComponent<SpriteRenderer>();
        }

        void OnEnable()
        {
            // When this is added with AddComponent on an active object, it runs before Frames is
            // assigned, so Apply does nothing and the caller must set the first sprite itself.
            _t = 0f;
            _index = 0;
            Apply();
        }

        public void Restart()
        {
            _t = 0f; _index = 0;
            Apply();
        }

        void Update()
        {
            // With fewer than two frames, or a zero or negative Fps, the sprite set by Apply stays
            // frozen.
            if (Frames == null || Frames.Length < 2 || Fps <= 0f) return;
            _t += Time.unscaledDeltaTime;
            float frameTime = 1f / Fps;
            if (_t < frameTime) return;
            // Subtracting keeps the leftover. At 8 fps (0.125 s per frame), 0.2 s advances one
            // frame and carries 0.075 s, and at most one frame moves per Update.
            _t -= frameTime;

            // At the last frame, looping wraps to 0. Otherwise it holds the last sprite, and
            // destroys the object if DestroyOnEnd is set.
            if (_index + 1 >= Frames.Length)
            {
                if (Loop) _index = 0;
                else
                {
                    if (DestroyOnEnd) Destroy(gameObject);
                    return;
                }
            }
            else _index++;
            Apply();
        }

        void Apply()
        {
            if (Frames == null || Frames.Length == 0) return;
            // The clamp guards an index left from a longer Frames array assigned earlier.
            var s = Frames[Mathf.Clamp(_index, 0, Frames.Length - 1)];
            if (_image != null) _image.sprite = s;
            if (_renderer != null) _renderer.sprite = s;
        }
    }

    /// <summary>Tiny pointer feedback: grow slightly on hover, scale down while pressed, ease back otherwise.</summary>
    public sealed class ButtonFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler
    {
        bool _hover;
        bool _down;
        float _target = 1f;
        float _factor = 1f;
        Vector3 _baseScale = Vector3.one;

        void OnEnable()
        {
            // The rest scale is whatever the transform has at enable.
            _baseScale = transform.localScale;
            _hover = false;
            _down = false;
        }

        // Back to rest when hidden, so the next enable does not take a hovered or pressed size as rest.
        void OnDisable() { transform.localScale = _baseScale; _factor = 1f; }

        public void OnPointerEnter(PointerEventData e) { _hover = true; }
        /// <summary>
        /// Leaving also clears the press, so dragging off a held button returns it to rest size.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { _hover = false; _down = false; }
        public void OnPointerDown(PointerEventData e) { _down = true; }
        public void OnPointerUp(PointerEventData e) { _down = false; }

        void Update()
        {
            var b = GetComponent<Button>();
            bool interactable = b == null || b.interactable;
            // Non-interactable buttons stay at 1. Otherwise pressed (0.95) outranks hover (1.04).
            _target = !interactable ? 1f : (_down ? 0.95f : (_hover ? 1.04f : 1f));
            // An exponential ease. At 60 fps the lerp step is about 0.3, closing roughly 30% of
            // the gap each frame.
            _factor = Mathf.Lerp(_factor, _target, Time.unscaledDeltaTime * 18f);
            transform.localScale = _baseScale * _factor;
        }
    }
}
