/*
 * Builds uGUI hierarchies entirely from code. Each helper creates a GameObject under a parent,
 * configures its RectTransform, Image, Text or layout components, and returns the piece the caller
 * needs to wire up. Art comes from Resources/UI through two caches, one for single sprites and one
 * for sprite-sheet frames. When art is missing, most helpers fall back to plain tints, static
 * icons or text, while FullImage and Drifting return null. Motion is handed to SpriteAnimator,
 * Drifter and PanelTransition, which run on their own once attached.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace MonstersParty.Client
{
    /// <summary>
    /// UGUI building helpers. Everything is built in code.
    /// </summary>
    public static class UiKit
    {
        static Font _font;
        public static Font Font
        {
            get
            {
                // Loaded on first use and kept for the rest of the session.
                if (_font == null)
                    _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                return _font;
            }
        }

        /// <summary>
        /// When Panel draws a sprite, only this colour's alpha is used; its RGB shows only on
        /// sprite-less fills.
        /// </summary>
        public static readonly Color PanelColor = new Color(0.05f, 0.04f, 0.09f, 0.82f);
        public static readonly Color ButtonColor = new Color(0.55f, 0.18f, 0.65f, 1f);
        public static readonly Color ButtonAlt = new Color(0.2f, 0.45f, 0.95f, 1f);
        public static readonly Color ButtonDanger = new Color(0.85f, 0.2f, 0.2f, 1f);
        public static readonly Color Accent = new Color(1f, 0.85f, 0.30f, 1f);

        // ---- sprites ----
        static readonly System.Collections.Generic.Dictionary<string, Sprite> _sprites =
            new System.Collections.Generic.Dictionary<string, Sprite>();

        /// <summary>Load a UI sprite by name from Resources/UI. null if missing.</summary>
        public static Sprite Sprite(string name)
        {
            Sprite s;
            // Null results are cached too, so a missing sprite costs one Resources lookup per name
            // rather than one per call.
            if (_sprites.TryGetValue(name, out s))
                return s;
            s = Resources.Load<Sprite>("UI/" + name);
            _sprites[name] = s;
            return s;
        }

        // ---- basic construction ----
        public static RectTransform Rect(GameObject go, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            // Stretches the rect between the anchors. offsetMin insets the bottom-left corner and
            // offsetMax the top-right, so (6,4) and (-6,-4) leave 6-unit side margins and 4-unit
            // top and bottom margins.
            var rt = go.GetComponent<RectTransform>(); if (rt == null) rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = offsetMin;
            rt.offsetMax = offsetMax;
            return rt;
        }

        /// <summary>Anchored box of fixed size at a fractional position on screen (pivot = same anchor).</summary>
        public static RectTransform Place(GameObject go, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            var rt = go.GetComponent<RectTransform>(); if (rt == null) rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            // With the pivot equal to the anchor, pos is measured from the same edge point. Anchor
            // (0.5,1) with pos (0,-70) puts the box's top centre 70 units below the parent's top
            // centre.
            rt.pivot = anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>
        /// Returns the GameObject without anchors or size; callers set them with Rect, Place or
        /// Size.
        /// </summary>
        public static GameObject Panel(Transform parent, string name, Color color, bool useSprite = true, string spriteName = "panel")
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            // An unknown spriteName falls back to the shared "panel" sprite before sprites are
            // dropped.
            var sprite = useSprite ? (Sprite(spriteName) ?? Sprite("panel")) : null;
            if (sprite != null)
            {
                img.sprite = sprite;
                img.type = Image.Type.Sliced;
                img.pixelsPerUnitMultiplier = 0.6f;
                // The sprite keeps its own colours under a white tint, and only the requested
                // alpha is used, raised by 0.10: PanelColor's 0.82 becomes 0.92.
                img.color = new Color(1f, 1f, 1f, Mathf.Clamp01(color.a + 0.10f));
            }
            else
            {
                img.color = color;
            }
            return go;
        }

        /// <summary>Panel that fills its parent (stretch all edges), plain tint without a sprite.</summary>
        public static GameObject FullPanel(Transform parent, string name, Color color)
        {
            var go = Panel(parent, name, color, false);
            Rect(go, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            return go;
        }

        /// <summary>A static, non-interactable full-cover image sprite (background art).</summary>
        public static Image FullImage(Transform parent, string spriteName, float alpha = 1f)
        {
            var sprite = Sprite(spriteName);
            // Missing art yields null rather than an empty image, so callers must check.
            if (sprite == null) return null;
            var go = new GameObject("Full_" + spriteName, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Rect(go, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.type = Image.Type.Simple;
            img.preserveAspect = false;
            // Background art never blocks clicks on the controls above it.
            img.raycastTarget = false;
            img.color = new Color(1f, 1f, 1f, alpha);
            return img;
        }

        /// <summary>
        /// Slow left->right drifting image (cloud / ghost) with a gentle vertical bob:
        /// continual, unintrusive motion. Wraps around the screen edges.
        /// </summary>
        public static Image Drifting(Transform parent, string sheetName, Vector2 pos, float size,
            float speed, float bob, float fps = 6f, float alpha = 1f)
        {
            var frames = Frames(sheetName);
            // With no frames, no object is created at all.
            if (frames.Length == 0) return null;
            var img = Animated(parent, sheetName, size, fps, null, true);
            img.color = new Color(1f, 1f, 1f, alpha);
            var rt = img.rectTransform;
            // Re-anchors to the centre so that pos and Drifter's wrap span are measured from the
            // parent's middle.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            // keep the aspect ratio of a frame
            var w = frames[0].rect.width;
            var h = frames[0].rect.height;
            // Height is fixed at size and width follows the frame's shape: a 96×48 frame at size
            // 60 becomes 120×60.
            rt.sizeDelta = new Vector2(size * (w / h), size);
            // Added after the position is set, so Drifter's Awake, which runs here when the object
            // is active, takes pos as its bob centre.
            var drifter = img.gameObject.AddComponent<Drifter>();
            drifter.Speed = speed;
            drifter.Bob = bob;
            // A random bob rate between 0.6 and 1.2, so several drifters do not move in sync.
            drifter.BobSpeed = 0.6f + UnityEngine.Random.value * 0.6f;
            return img;
        }

        /// <summary>Small tinted icon image. flipX mirrors it (used to make a wing point the other way).</summary>
        public static Image Icon(Transform parent, string name, float size = 20f, bool flipX = false, bool preserveAspect = true)
        {
            var go = new GameObject("Icon_" + name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.sprite = Sprite(name);
            img.preserveAspect = preserveAspect;
            img.raycastTarget = false;
            // An Image with a null sprite draws a white box. A transparent tint hides it while
            // keeping the slot in layouts.
            if (img.sprite == null) img.color = new Color(1, 1, 1, 0f);
            var rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(size, size);
            // Mirroring by a negative x scale leaves the rect size and the layout unchanged.
            if (flipX)
                rt.localScale = new Vector3(-1f, 1f, 1f);
            // keep the icon its own size when placed in a layout group
            var le = go.AddComponent<LayoutElement>();
            // minWidth together with flexibleWidth 0 stops a horizontal layout from stretching or
            // squeezing the icon.
            le.preferredWidth = size; le.preferredHeight = size; le.minWidth = size;
            le.flexibleWidth = 0f;
            return img;
        }

        static readonly System.Collections.Generic.Dictionary<string, Sprite[]> _frames =
            new System.Collections.Generic.Dictionary<string, Sprite[]>();

        /// <summary>Frames of a sprite sheet. Prefers the sprite sub-assets of the sheet (sorted by name);
        /// falls back to deriving them from a "{name}_sheet_NxFWxFH" texture
        /// (N frames of FW x FH, in a horizontal strip).</summary>
        public static Sprite[] Frames(string sheetName)
        {
            Sprite[] cached;
            if (_frames.TryGetValue(sheetName, out cached))
                return cached;

            var all = new System.Collections.Generic.List<Sprite>(Resources.LoadAll<Sprite>("UI/" + sheetName));
            // Ordinal order puts "f10" before "f2", so frame names need zero-padded numbers to
            // play in sequence.
            all.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            // fallback: grid sheet "{name}_sheet_NxFWxFH" (N frames of FW x FH, horizontal strip)
            var m = System.Text.RegularExpressions.Regex.Match(sheetName, @"_sheet_(\d+)x(\d+)x(\d+)$");
            // Grid cutting happens only when the sheet loaded as at most one sprite and the name
            // ends in _sheet_NxFWxFH. In that case any single loaded sprite is discarded.
            if (all.Count <= 1 && m.Success)
            {
                var count = int.Parse(m.Groups[1].Value);
                var fw = int.Parse(m.Groups[2].Value);
                var fh = int.Parse(m.Groups[3].Value);
                var tex = Resources.Load<Texture2D>("UI/" + sheetName);
                all.Clear();
                // Example: "button_glow_sheet_4x48x48" needs a texture at least 192 wide and cuts
                // frames at x = 0, 48, 96 and 144 along the bottom row, since texture y starts at
                // the bottom. A missing or narrower texture gives no frames.
                if (tex != null && tex.width >= count * fw)
                {
                    for (int i = 0; i < count; i++)
                        all.Add(UnityEngine.Sprite.Create(tex, new Rect(i * fw, 0, fw, fh),
                            new Vector2(0.5f, 0.5f), 100f));
                }
            }
            cached = all.ToArray();
            // Empty results are cached as well, so a missing sheet is searched only once.
            _frames[sheetName] = cached;
            return cached;
        }

        /// <summary>
        /// Animated image: cycles the frames of a sprite sheet at `fps`.
        /// Falls back to a static icon of the same name if the sheet is missing.
        /// </summary>
        public static Image Animated(Transform parent, string sheetName, float size,
            float fps = 8f, string fallbackIcon = null, bool loop = true)
        {
            var frames = Frames(sheetName);
            // Without a sheet the result is a plain Icon with no animator.
            if (frames.Length == 0) return Icon(parent, fallbackIcon ?? sheetName, size);
            // Built through Icon for size and layout. frames[0] and the white colour then
            // overwrite the transparent tint that Icon applies when the icon name has no sprite of
            // its own.
            var img = Icon(parent, fallbackIcon ?? sheetName, size);
            img.sprite = frames[0];
            img.color = Color.white;
            // The first sprite is set above because the animator's own first Apply runs before
            // Frames is assigned.
            var anim = img.gameObject.AddComponent<SpriteAnimator>();
            anim.Frames = frames;
            anim.Fps = fps;
            anim.Loop = loop;
            return img;
        }

        /// <summary>Monster portrait sprite by id ("portrait_{id}" / "portrait_{id}_big"), or null.</summary>
        public static Sprite Portrait(string monsterId, bool big = false)
        {
            if (monsterId == null) return null;
            // Big portraits fall back to the normal one. For big = false both lookups use the same
            // name, and the second is a cache hit.
            return Sprite("portrait_" + monsterId + (big ? "_big" : "")) ?? Sprite("portrait_" + monsterId);
        }

        /// <summary>
        /// The shared logo: the painted wordmark when present (with a blinking sprite-sheet
        /// animation), else the sigil + text fallback.
        /// </summary>
        public static GameObject Logo(Transform parent, string fallbackText, float height, int fallbackFontSize = 44)
        {
            var row = Row(parent, height, 10);
            // The slime wordmark takes priority over the plain "logo" sprite, and the same choice
            // picks which blink sheet to load.
            var hasWordmark = Sprite("logo_slime") != null;
            var logoSprite = hasWordmark ? Sprite("logo_slime") : Sprite("logo");
            if (logoSprite != null)
            {
                var go = new GameObject("Logo", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(row.transform, false);
                var img = go.GetComponent<Image>();
                img.sprite = logoSprite;
                img.preserveAspect = true;
                img.raycastTarget = false;
                // blink animation
                var blink = Frames(hasWordmark ? "logo_slime_sheet_4x320x120" : "logo_sheet_4x256x64");
                if (blink.Length > 0)
                {
                    var anim = go.AddComponent<SpriteAnimator>();
                    anim.Frames = blink;
                    anim.Fps = 5f;
                    anim.Loop = true;
                }
                // The static sprite stays when no blink frames exist.
                return row;
            }
            // Text fallback with icons at 60% of the row height, so a height of 80 gives 48-unit
            // icons on each side.
            Icon(row.transform, "icon_dice", height * 0.6f);
            Text(row.transform, fallbackText, fallbackFontSize, TextAnchor.MiddleCenter,
                FontStyle.Bold).color = Accent;
            Icon(row.transform, "icon_star", height * 0.6f);
            return row;
        }

        /// <summary>
        /// The returned Text has no anchors set; callers position it with Rect or a layout group.
        /// </summary>
        public static Text Text(Transform parent, string text, int size, TextAnchor align = TextAnchor.MiddleCenter, FontStyle style = FontStyle.Normal)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = Font;
            t.fontSize = size;
            t.text = text;
            t.alignment = align;
            t.fontStyle = style;
            t.color = Color.white;
            // Wraps horizontally and grows vertically, so long text spills below its rect instead
            // of being cut.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Text never takes pointer events, which leaves clicks to the button or panel
            // underneath.
            t.raycastTarget = false;
            // outline keeps text readable over any painted background
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
            shadow.effectDistance = new Vector2(1.5f, -1.5f);
            return t;
        }

        public static Button Button(Transform parent, string label, UnityAction onClick, Color? color = null, int fontSize = 22, bool big = false)
        {
            var go = new GameObject("Button_" + label, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);

            var bg = go.GetComponent<Image>();
            // With a sprite, this colour tints it; without one, it is the button's flat fill.
            bg.color = color ?? ButtonColor;

            Sprite sprite = big ? (Sprite("button_big") ?? Sprite("button")) : Sprite("button");
            if (sprite != null)
            {
                bg.sprite = sprite;
                bg.type = Image.Type.Sliced;
                bg.pixelsPerUnitMultiplier = big ? 0.7f : 0.8f;
            }

            var btn = go.GetComponent<Button>();
            var hover = Sprite("button_hover");
            var pressed = Sprite("button_pressed");
            var disabled = Sprite("button_disabled");
            // Sprite swapping needs the base sprite and all three state sprites. If any is
            // missing, the Selectable colour tint is used instead.
            if (sprite != null && hover != null && pressed != null && disabled != null)
            {
                btn.transition = Selectable.Transition.SpriteSwap;
                btn.spriteState = new SpriteState
                {
                    highlightedSprite = hover,
                    selectedSprite = hover,
                    pressedSprite = pressed,
                    disabledSprite = disabled
                };
            }
            else
            {
                var colors = btn.colors;
                // A multiplier above 1 brightens the base colour on hover.
                colors.highlightedColor = new Color(1.2f, 1.2f, 1.2f, 1f);
                colors.pressedColor = new Color(0.7f, 0.7f, 0.7f, 1f);
                colors.disabledColor = new Color(0.4f, 0.4f, 0.4f, 0.6f);
                btn.colors = colors;
            }

            // tiny juice on press
            go.AddComponent<JuicyButton>();

            // A null onClick leaves the button without a listener, for the caller to wire later.
            if (onClick != null)
                btn.onClick.AddListener(onClick);

            // big CTA buttons get an animated rune-circle glow behind them
            if (big)
            {
                var glowFrames = Frames("button_glow_sheet_4x48x48");
                if (glowFrames.Length > 0)
                {
                    var glow = new GameObject("RuneGlow", typeof(RectTransform), typeof(Image));
                    glow.transform.SetParent(go.transform, false);
                    // A negative offsetMin and a positive offsetMax extend the glow 4 units past
                    // every edge of the button.
                    Rect(glow, Vector2.zero, Vector2.one, new Vector2(-4f, -4f), new Vector2(4f, 4f));
                    var gimg = glow.GetComponent<Image>();
                    gimg.sprite = glowFrames[0];
                    gimg.type = Image.Type.Sliced;
                    gimg.pixelsPerUnitMultiplier = 0.7f;
                    gimg.raycastTarget = false;
                    var anim = glow.AddComponent<SpriteAnimator>();
                    anim.Frames = glowFrames;
                    anim.Fps = 6f;
                    anim.Loop = true;
                }
            }

            // Created after the glow, so the label draws on top of it as a later sibling.
            var labelText = Text(go.transform, label, fontSize, TextAnchor.MiddleCenter, FontStyle.Bold);
            Rect(labelText.gameObject, Vector2.zero, Vector2.one, new Vector2(6, 4), new Vector2(-6, -4));
            return btn;
        }

        /// <summary>Top ribbon with centered title.</summary>
        public static Text TitleBar(Transform parent, string text, float height = 34f, int fontSize = 18)
        {
            var go = Panel(parent, "TitleBar_" + text, PanelColor, true, "titlebar");
            // Only a parent layout group reads this height; outside a layout it has no effect.
            Size(go, height);
            var t = Text(go.transform, text, fontSize, TextAnchor.MiddleCenter, FontStyle.Bold);
            t.color = Accent;
            Rect(t.gameObject, Vector2.zero, Vector2.one, new Vector2(8, 2), new Vector2(-8, -2));
            return t;
        }

        /// <summary>Small floating status banner that hides and destroys itself after `seconds`.</summary>
        public static GameObject Toast(Transform root, string message, string icon = "icon_warn", float seconds = 3.5f)
        {
            var go = Panel(root, "Toast", new Color(0.10f, 0.05f, 0.08f, 0.95f), true, "toast");
            Place(go, new Vector2(0.5f, 1f), new Vector2(0f, -70f), new Vector2(520f, 48f));
            // The toast itself lays out its icon and message in one row with 10 units of padding.
            var row = HList(go, 10, 10);
            // Without force-expand, the icon keeps its 24-unit width and the message's
            // flexibleWidth takes the rest.
            row.childForceExpandWidth = false;
            row.childAlignment = TextAnchor.MiddleCenter;
            // When the icon sprite is missing, the icon is skipped entirely and the message gets
            // the full width.
            if (Sprite(icon) != null)
                Icon(go.transform, icon, 24f);
            var t = Text(go.transform, message, 17, TextAnchor.MiddleLeft);
            t.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            go.AddComponent<CanvasGroup>();
            var tr = go.AddComponent<PanelTransition>();
            // With the default 0.15 s Duration, the toast fades in over 0.15 s, starts hiding 3.5
            // s after enable, and is destroyed about 0.15 s later.
            tr.AutoHideAfter = seconds;
            tr.DestroyOnHide = true;
            return go;
        }

        /// <summary>Ensure a panel has the pop-in/fade transition (CanvasGroup + component). Idempotent.</summary>
        public static PanelTransition Appear(GameObject go)
        {
            if (go.GetComponent<CanvasGroup>() == null) go.AddComponent<CanvasGroup>();
            // Adding the component to an active object runs its OnEnable at once, so the panel
            // starts transparent and fades in. An existing component is returned as is and does
            // not replay.
            var t = go.GetComponent<PanelTransition>(); return t != null ? t : go.AddComponent<PanelTransition>();
        }

        public static InputField Input(Transform parent, string placeholder, string value = "", int fontSize = 20)
        {
            var go = new GameObject("Input_" + placeholder, typeof(RectTransform), typeof(Image), typeof(InputField));
            go.transform.SetParent(parent, false);
            var bg = go.GetComponent<Image>();
            var inputSprite = Sprite("input");
            if (inputSprite != null)
            {
                bg.sprite = inputSprite;
                bg.type = Image.Type.Sliced;
                bg.pixelsPerUnitMultiplier = 0.8f;
                bg.color = Color.white;
            }
            else
            {
                bg.color = new Color(1f, 1f, 1f, 0.12f);
            }

            var input = go.GetComponent<InputField>();
            // Starts empty; the InputField fills it from input.text.
            var inputText = Text(go.transform, "", fontSize, TextAnchor.MiddleLeft);
            // Typed markup is shown literally rather than interpreted.
            inputText.supportRichText = false;
            Rect(inputText.gameObject, Vector2.zero, Vector2.one, new Vector2(10, 4), new Vector2(-10, -4));
            var ph = Text(go.transform, placeholder, fontSize, TextAnchor.MiddleLeft, FontStyle.Italic);
            ph.color = new Color(1f, 1f, 1f, 0.45f);
            Rect(ph.gameObject, Vector2.zero, Vector2.one, new Vector2(10, 4), new Vector2(-10, -4));

            input.textComponent = inputText;
            input.placeholder = ph;
            // Set after textComponent and placeholder are assigned, so the initial value renders
            // in the text child.
            input.text = value;
            input.caretColor = Color.white;
            input.selectionColor = new Color(0.6f, 0.3f, 0.8f, 0.6f);
            return input;
        }

        // ---- layout helpers ----
        public static VerticalLayoutGroup VList(GameObject go, float spacing = 8f, int padding = 10)
        {
            var g = go.AddComponent<VerticalLayoutGroup>();
            g.spacing = spacing;
            g.padding = new RectOffset(padding, padding, padding, padding);
            // Children get their preferred heights, as set by Size, but all stretch to the list's
            // width.
            g.childForceExpandHeight = false;
            g.childForceExpandWidth = true;
            g.childControlHeight = true;
            g.childControlWidth = true;
            return g;
        }

        public static HorizontalLayoutGroup HList(GameObject go, float spacing = 8f, int padding = 0)
        {
            var g = go.AddComponent<HorizontalLayoutGroup>();
            g.spacing = spacing;
            g.padding = new RectOffset(padding, padding, padding, padding);
            g.childForceExpandHeight = true;
            // Both axes expand, so unsized children share the row width equally and fill its
            // height.
            g.childForceExpandWidth = true;
            g.childControlHeight = true;
            g.childControlWidth = true;
            return g;
        }

        public static LayoutElement Size(GameObject go, float height, float minWidth = -1)
        {
            var le = go.GetComponent<LayoutElement>(); if (le == null) le = go.AddComponent<LayoutElement>();
            le.preferredHeight = height;
            // A min height equal to the preferred height, with no flex, pins the height. minWidth
            // is set only when positive, so the -1 default leaves it alone.
            le.minHeight = height;
            le.flexibleHeight = 0;
            if (minWidth > 0) le.minWidth = minWidth;
            return le;
        }

        public static GameObject Row(Transform parent, float height, float spacing = 8f)
        {
            // A bare container with no Image, so it draws nothing and catches no clicks.
            var row = new GameObject("Row", typeof(RectTransform));
            row.transform.SetParent(parent, false);
            HList(row, spacing, 0);
            Size(row, height);
            return row;
        }

        /// <summary>
        /// Alpha is dropped; white gives "#FFFFFF".
        /// </summary>
        public static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);
    }
}
