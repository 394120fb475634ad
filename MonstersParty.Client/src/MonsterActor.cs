/*
 * Builds and drives one monster on screen. Spawn creates a root object carrying this component,
 * takes the colour from the monster definition (grey when none is found), and tries to load a
 * model prop, keeping its Animation only when it has an Idle clip; without a prop it assembles a
 * tinted capsule body and sphere head. The clip methods do nothing, or just wait, when there is no
 * Animation. SetLabel adds a floating text child on first use, and SetDimmed recolours every
 * non-text renderer under the root.
 */
using System.Collections;
using UnityEngine;
namespace MonstersParty.Client
{
    using Shared;
    public sealed class MonsterActor : MonoBehaviour
    {
        /// <summary>
        /// Null when there is no model or its Animation lacks Idle; every clip method checks this
        /// first.
        /// </summary>
        private Animation _anim;
        private TextMesh _label;
        public string MonsterId { get; private set; }
        public Color Color { get; private set; }
        /// <summary>
        /// The prop's transform, or the root itself for the primitive fallback.
        /// </summary>
        public Transform Model { get; private set; }
        public bool Animated => _anim != null;

        public static MonsterActor Spawn(string monsterId, Transform parent, Vector3 localPos, float scale = 1f, float yaw = 180f)
        {
            var root = new GameObject("Actor_" + monsterId);
            root.transform.SetParent(parent, false);
            root.transform.localPosition = localPos;
            var actor = root.AddComponent<MonsterActor>();
            actor.MonsterId = monsterId;
            var def = Monsters.Find(monsterId);
            ColorUtility.TryParseHtmlString(def != null ? def.Color : "#888888", out var col);
            actor.Color = col;

            var model = Props.Spawn("monster_" + monsterId, root.transform, Vector3.zero, scale, yaw, false);
            if (model != null)
            {
                actor.Model = model.transform;
                actor._anim = model.GetComponentInChildren<Animation>();
                if (actor._anim != null && actor._anim["Idle"] != null)
                {
                    // A random start point keeps several actors' idle loops out of step.
                    actor._anim["Idle"].time = Random.Range(0f, actor._anim["Idle"].length);
                    actor._anim.Play("Idle");
                }
                else actor._anim = null;
            }
            else
            {
                // fallback: stylized capsule+sphere when no model prop is available
                var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                body.transform.SetParent(root.transform, false);
                // Unity's capsule is 2 units tall, so a y scale of 0.8 makes it 1.6 high, centred
                // at 0.8, with its base on the root's origin; all of it times scale.
                body.transform.localPosition = new Vector3(0f, 0.8f * scale, 0f);
                body.transform.localScale = new Vector3(0.7f, 0.8f, 0.7f) * scale;
                body.GetComponent<Renderer>().material = Materials.Colored(col);
                // Primitives come with colliders; removing them leaves the placeholder purely
                // visual.
                Object.Destroy(body.GetComponent<Collider>());
                var head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                head.transform.SetParent(root.transform, false);
                head.transform.localPosition = new Vector3(0f, 1.75f * scale, 0f);
                head.transform.localScale = Vector3.one * 0.7f * scale;
                // Multiplying a Color scales all four channels, giving a lighter head and an alpha
                // above 1.
                head.GetComponent<Renderer>().material = Materials.Colored(col * 1.15f);
                Object.Destroy(head.GetComponent<Collider>());
                actor.Model = body.transform.parent;
            }
            return actor;
        }

        public bool Has(string clip) { return _anim != null && _anim[clip] != null; }

        public void Play(string clip, float fade = 0.15f, string fallback = null)
        {
            if (_anim == null) return;
            if (_anim[clip] == null)
            {
                if (fallback != null && _anim[fallback] != null) clip = fallback; else return;
            }
            _anim.CrossFade(clip, fade);
        }
        public void Idle() { Play("Idle", 0.25f); }
        /// <summary>
        /// A coroutine the caller must start. Without the clip it still waits 0.6 s so sequences
        /// keep their pacing; otherwise it waits the clip's length, then fades to then, which null
        /// skips.
        /// </summary>
        public IEnumerator PlayOnce(string clip, string then = "Idle")
        {
            if (_anim == null || _anim[clip] == null) { yield return new WaitForSeconds(0.6f); yield break; }
            _anim.CrossFade(clip, 0.1f);
            yield return new WaitForSeconds(_anim[clip].length);
            if (then != null && _anim[then] != null) _anim.CrossFade(then, 0.2f);
        }

        public void SetLabel(string text, Color color, float height = 2.1f)
        {
            // The label object is created once; later calls only move, retext and recolour it, and
            // null text shows as empty.
            if (_label == null)
            {
                var go = new GameObject("Label");
                go.transform.SetParent(transform, false);
                var tm = go.AddComponent<TextMesh>();
                tm.fontSize = 48;
                tm.characterSize = 0.07f;
                tm.anchor = TextAnchor.LowerCenter;
                tm.alignment = TextAlignment.Center;
                // the builtin LegacyRuntime font needs its own shared material (the default font material fails URP)
                var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                if (font != null) { tm.font = font; go.GetComponent<Renderer>().material = font.material; }
                go.AddComponent<Billboard>();
                _label = tm;
            }
            _label.transform.localPosition = new Vector3(0f, height, 0f);
            _label.text = text ?? "";
            _label.color = color;
        }

        // dim the monster, or restore its own colour
        public void SetDimmed(bool dimmed)
        {
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                // The label's own renderer is skipped so its text colour survives.
                if (r.GetComponent<TextMesh>() != null) continue;
                // Renderer.materials returns this renderer's own material instances, so changes
                // stay on this actor.
                foreach (var mat in r.materials)
                {
                    var c = dimmed ? new Color(0.35f, 0.33f, 0.4f) : Color.white;
                    // Restoring uses white on textured materials so the texture shows unmodified,
                    // and the actor's Color on untextured ones.
                    if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", dimmed ? c : (mat.HasProperty("_BaseMap") && mat.GetTexture("_BaseMap") != null ? Color.white : Color));
                    else mat.color = dimmed ? c : Color;
                }
            }
        }
    }
}
