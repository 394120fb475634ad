/*
 * Spawns a world-space text popup, optionally with a looping animated icon, then each frame lifts
 * it, fades it and finally destroys it. Spawn builds the GameObject and hands the TextMesh and
 * icon renderer to the component, and Update reads them; _tm is assigned only in Spawn.
 */
using UnityEngine;
namespace MonstersParty.Client
{
    /// <summary>Rises and fades out over 1.2s. Optional animated icon left of the number.</summary>
    public sealed class FloatingText : MonoBehaviour
    {
        /// <summary>
        /// Seconds since spawn; alpha is 1 - _t/1.2, so at 0.6s it is 0.5.
        /// </summary>
        float _t;
        TextMesh _tm;
        SpriteRenderer _icon;
        public static void Spawn(Vector3 pos, string text, Color color, Sprite[] iconFrames = null)
        {
            var go = new GameObject("Float_" + text);
            go.transform.position = pos;
            var tm = go.AddComponent<TextMesh>(); tm.text = text; tm.fontSize = 64;
            tm.characterSize = 0.08f; tm.color = color; tm.anchor = TextAnchor.MiddleLeft; tm.alignment = TextAlignment.Left;
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // The font's material goes on the renderer so the text draws with that built-in font.
            if (font != null) { tm.font = font; go.GetComponent<Renderer>().material = font.material; }
            go.AddComponent<Billboard>();
            var ft = go.AddComponent<FloatingText>(); ft._tm = tm;
            // With an icon the text is left-anchored so the icon sits to its left; otherwise it is
            // centered.
            if (iconFrames != null && iconFrames.Length > 0)
            {
                var icon = new GameObject("Icon", typeof(SpriteRenderer), typeof(SpriteAnimator));
                // Passing false keeps the local placement instead of preserving world position.
                icon.transform.SetParent(go.transform, false); icon.transform.localPosition = new Vector3(-0.32f, 0f, 0f);
                icon.transform.localScale = Vector3.one * 3f;
                var sr = icon.GetComponent<SpriteRenderer>(); sr.sprite = iconFrames[0];
                var anim = icon.GetComponent<SpriteAnimator>(); anim.Frames = iconFrames; anim.Fps = 10f; anim.Loop = true;
                ft._icon = sr;
            }
            else { tm.anchor = TextAnchor.MiddleCenter; tm.alignment = TextAlignment.Center; }
        }
        void Update()
        {
            _t += Time.deltaTime;
            transform.position += Vector3.up * Time.deltaTime * 1.2f;
            var c = _tm.color; c.a = 1f - _t / 1.2f; _tm.color = c;
            if (_icon != null) _icon.color = new Color(1, 1, 1, c.a);
            // Destroyed once past 1.2s, when alpha has just gone below zero.
            if (_t > 1.2f) Destroy(gameObject);
        }
    }
}
