/*
 * Two world-space text effects, each billboarded, using a built-in font and a darker offset copy
 * as an outline. NumberPop.Spawn is a coroutine that does nothing until a caller runs it. It then
 * builds the text, pops its scale while rising, can track a follow transform, holds for `hold`
 * seconds, and destroys the text together with its outline. StepCounter is attached to a pawn and
 * stays hidden until Set receives a positive number. It pulses its scale every time Set is called.
 */
using System.Collections;
using UnityEngine;

namespace MonstersParty.Client
{
    // Animated outlined text: scale-pops in near a spot, rises a little, holds, then disappears.
    public sealed class NumberPop : MonoBehaviour
    {
        /// <summary>
        /// The total lifetime is 0.25 s of pop plus `hold`, and a hold of 0 or less destroys the
        /// text right after the pop.
        /// </summary>
        public static IEnumerator Spawn(Vector3 at, string text, Color color, float hold, Transform follow = null)
        {
            GameObject go = new GameObject("NumberPop");
            go.transform.position = at;
            TextMesh tm = go.AddComponent<TextMesh>();
            tm.text = text;
            tm.fontSize = 120; tm.characterSize = 0.06f;
            tm.anchor = TextAnchor.MiddleCenter; tm.alignment = TextAlignment.Center; tm.fontStyle = FontStyle.Bold;
            tm.color = color;
            // If the built-in font cannot be loaded, the TextMesh keeps its default font and
            // material.
            Font f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (f != null) { tm.font = f; go.GetComponent<Renderer>().material = f.material; }
            go.AddComponent<Billboard>();
            // dark outline
            GameObject shadow = Instantiate(go, go.transform);
            Destroy(shadow.GetComponent<NumberPop>());
            // The outline is offset slightly right, down and behind, so it reads as a drop shadow.
            shadow.transform.localPosition = new Vector3(0.03f, -0.03f, 0.02f);
            shadow.GetComponent<TextMesh>().color = new Color(0.1f, 0.05f, 0.1f, 0.85f);
            float t = 0f;
            while (t < 0.25f)
            {
                t += Time.deltaTime;
                float u = t / 0.25f;
                // Over 0.25 s the scale grows from 0.2 to 1.35 during the first 60% of the time,
                // then settles to 1. For example, at u = 0.8 the scale is 1.175.
                go.transform.localScale = Vector3.one * (u < 0.6f ? Mathf.Lerp(0.2f, 1.35f, u / 0.6f) : Mathf.Lerp(1.35f, 1f, (u - 0.6f) / 0.4f));
                // With a follow target, the text is re-placed 2.45 above that target every frame,
                // otherwise it stays at `at`. In both cases it gets an extra rise of up to 0.3.
                go.transform.position = (follow != null ? follow.position + Vector3.up * 2.45f : at) + Vector3.up * u * 0.3f;
                yield return null;
            }
            go.transform.localScale = Vector3.one;
            float h = 0f;
            while (h < hold)
            {
                h += Time.deltaTime;
                // During the hold, followed text sits at 2.75, which is the 2.45 base plus the
                // full 0.3 rise, so there is no jump when the pop ends. Unfollowed text stays
                // where the pop left it.
                if (follow != null) go.transform.position = follow.position + Vector3.up * 2.75f;
                yield return null;
            }
            Destroy(go);
        }
    }

    // Step counter above a pawn; pulses each time the number changes.
    public sealed class StepCounter : MonoBehaviour
    {
        /// <summary>
        /// _tm is the visible number and _shadow is the offset child used as its outline. Set
        /// writes the same text to both.
        /// </summary>
        private TextMesh _tm, _shadow;
        /// <summary>
        /// Set raises this to 1, and Update decays it to drive the scale pulse.
        /// </summary>
        private float _pulse;

        public static StepCounter Create(Transform pawn)
        {
            GameObject go = new GameObject("StepCounter");
            go.transform.SetParent(pawn, false);
            go.transform.localPosition = Vector3.up * 2.45f;
            StepCounter s = go.AddComponent<StepCounter>();
            Font f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // This local helper shares the font lookup, so the main text and the shadow get
            // identical settings apart from their colour.
            TextMesh Make(GameObject g, Color c)
            {
                TextMesh t = g.AddComponent<TextMesh>();
                t.fontSize = 110; t.characterSize = 0.05f;
                t.anchor = TextAnchor.MiddleCenter; t.alignment = TextAlignment.Center; t.fontStyle = FontStyle.Bold;
                t.color = c;
                if (f != null) { t.font = f; g.GetComponent<Renderer>().material = f.material; }
                return t;
            }
            s._tm = Make(go, new Color(1f, 0.92f, 0.30f));
            GameObject sh = new GameObject("Shadow");
            sh.transform.SetParent(go.transform, false);
            sh.transform.localPosition = new Vector3(0.035f, -0.035f, 0.02f);
            s._shadow = Make(sh, new Color(0.15f, 0.05f, 0.15f, 0.9f));
            go.AddComponent<Billboard>();
            // The counter starts hidden until Set gets a positive value.
            go.SetActive(false);
            return s;
        }

        public void Set(int n)
        {
            // A value of 0 or less hides the counter, but the text and pulse are still updated.
            gameObject.SetActive(n > 0);
            _tm.text = _shadow.text = n.ToString();
            _pulse = 1f;
        }

        private void Update()
        {
            // Right after Set the scale is 1.35, and it shrinks back to 1 over 0.2 s at a rate of
            // 5 per second.
            _pulse = Mathf.MoveTowards(_pulse, 0f, Time.deltaTime * 5f);
            transform.localScale = Vector3.one * (1f + _pulse * 0.35f);
        }
    }
}
