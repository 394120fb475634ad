/*
 * Floats an item sprite above a transform. Show builds a billboarded sprite object 2.3 units above
 * the target, and Update then drives a scale pop, a slow rise with a small bob, and a fade before
 * the object destroys itself at 1.4 seconds.
 */
using UnityEngine;

namespace MonstersParty.Client
{
    // A pixel-art item hovering over a pawn, with a little pop, then a fade.
    public sealed class ItemFx : MonoBehaviour
    {
        private float _t;
        private SpriteRenderer _sr;
        private Vector3 _base;

        // Billboarded sprite above a pawn.
        public static void Show(Transform over, string sprite)
        {
            Sprite s = UiKit.Sprite(sprite);
            // Nothing is created when the sprite cannot be found or there is no target.
            if (s == null || over == null) return;
            GameObject go = new GameObject("ItemFx", typeof(SpriteRenderer));
            go.transform.position = over.position + Vector3.up * 2.3f;
            go.AddComponent<Billboard>();
            ItemFx fx = go.AddComponent<ItemFx>();
            fx._sr = go.GetComponent<SpriteRenderer>();
            fx._sr.sprite = s;
            // Update offsets from this fixed spawn point, so the effect does not follow the target
            // once it has been shown.
            fx._base = go.transform.position;
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // pop: overshoot scale in, then settle; float up gently
            float s = _t < 0.25f ? (Mathf.Sin(_t / 0.25f * Mathf.PI * 0.5f) * 1.25f) : Mathf.Lerp(1.25f, 1f, Mathf.Clamp01((_t - 0.25f) / 0.2f));
            // This step keeps on-screen size similar across sprite resolutions. A 16 px wide
            // sprite gets a factor of 2.6, a 32 px sprite gets 1.3, and anything narrower than 16
            // px is capped at 2.6.
            float pxScale = 2.6f / Mathf.Max(1f, _sr.sprite.rect.width / 16f);
            transform.localScale = Vector3.one * s * pxScale;
            transform.position = _base + Vector3.up * (_t * 0.5f + Mathf.Sin(_t * 6f) * 0.05f);
            // After 1 s the alpha falls linearly from 1 to 0 over 0.4 s.
            if (_t > 1f) _sr.color = new Color(1, 1, 1, Mathf.Clamp01(1f - (_t - 1f) / 0.4f));
            if (_t > 1.4f) Destroy(gameObject);
        }
    }
}
