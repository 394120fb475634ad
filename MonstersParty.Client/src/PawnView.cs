/*
 * Builds one board piece and drives all of its on-board motion. Create uses the monster model if
 * one loads; otherwise it assembles a primitive figure with eyes, and in both cases it adds a name
 * label above. MoveAlong, Jump and Bounce are coroutines that animate position and then commit
 * SpaceId. MoveAlong also counts down StepsLeft on the attached StepCounter. The Moving flag is
 * shared with PlayOnce and FaceCamera so that neither one overrides a walk that starts while they
 * run. Each LateUpdate compares SpaceId, Slot and highlight state with every other pawn on the
 * board to stack or hide labels on a shared space.
 */
using System.Collections;
using System.Collections.Generic;
using MonstersParty.Shared;
using UnityEngine;

namespace MonstersParty.Client
{
    /// <summary>uma peça (monstrinho) no tabuleiro.</summary>
    public sealed class PawnView : MonoBehaviour
    {
        public string PlayerId { get; private set; }
        public int Slot { get; private set; }
        public int SpaceId { get; private set; }
        /// <summary>
        /// True only while MoveAlong runs; PlayOnce and FaceCamera read it to avoid disturbing a
        /// walk.
        /// </summary>
        public bool Moving { get; private set; }
        public Color Color { get; private set; }

        BoardView _board;
        Transform _body;
        TextMesh _label;
        Animation _anim;
        StepCounter _counter;
        /// <summary>
        /// Read directly by other pawns' LateUpdate to decide whether their labels should hide.
        /// </summary>
        bool _highlighted;

        // ---------------------------------------------------- animação

        /// <summary>esse monstro tem o esqueleto animado (Idle/Walk/Jump/Hit/Win/Lose…)</summary>
        public bool Animated => _anim != null;

        /// <summary>
        /// The Animation indexer yields null for a missing clip, so this is false without a
        /// skeleton or without that clip.
        /// </summary>
        public bool Has(string clip) => _anim != null && _anim[clip] != null;

        /// <summary>toca um clipe (idle / walk / jump / hit / win / lose / victory).</summary>
        public void Play(string clip, float fade = 0.15f)
        {
            // Missing animation or clip makes this a silent no-op, so callers can request clips
            // without checking first.
            if (_anim == null || _anim[clip] == null) return;
            _anim.CrossFade(clip, fade);
        }

        /// <summary>toca um clipe uma vez e volta para o idle sozinho.</summary>
        public IEnumerator PlayOnce(string clip)
        {
            if (_anim == null || _anim[clip] == null) yield break;
            _anim.CrossFade(clip, 0.1f);
            // Waits the clip's full length before returning to Idle.
            yield return new WaitForSeconds(_anim[clip].length);
            // If a walk started meanwhile, the Walk clip is left playing.
            if (!Moving) _anim.CrossFade("Idle", 0.2f);
        }

        public void PlayWin() => Play("Win");
        public void PlayLose() => Play("Lose");
        public void PlayIdle() => Play("Idle", 0.25f);

        public static PawnView Create(BoardView board, PlayerState p, int slot)
        {
            var go = new GameObject("Pawn_" + p.Id);
            var pawn = go.AddComponent<PawnView>();
            pawn._board = board;
            pawn.PlayerId = p.Id;
            pawn.Slot = slot;

            var info = Monsters.Find(p.Monster);
            // An unknown monster falls back to grey.
            ColorUtility.TryParseHtmlString(info?.Color ?? "#888888", out Color c);
            pawn.Color = c;

            // modelo 3D + animações do monstro (sem modelo: boneco de primitivas).
            var model = Props.Spawn("monster_" + p.Monster, go.transform, Vector3.zero, 0.7f);
            if (model != null)
            {
                pawn._body = model.transform;
                pawn._anim = model.GetComponentInChildren<Animation>();
                // A model without an Idle clip is treated as unanimated: Animated becomes false
                // and the model root gets the hop and sway used for primitive figures.
                if (pawn._anim != null && pawn._anim["Idle"] != null)
                {
                    // Starting Idle at a random time keeps pawns of the same monster out of step.
                    pawn._anim["Idle"].time = Random.Range(0f, pawn._anim["Idle"].length); // nem todo monstro respira junto
                    pawn._anim.Play("Idle");
                }
                else pawn._anim = null;
                Debug.Log("[pawn] monster_" + p.Monster + ": " + (pawn._anim != null
                    ? "esqueleto ok, clipes " + pawn._anim.GetClipCount()
                    : "sem animação"));
            }
            else
            {
                // Fallback figure: capsule body, sphere head and two eyes, all tinted from the
                // monster colour.
                var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                body.name = "Body";
                body.transform.SetParent(go.transform, false);
                body.transform.localPosition = new Vector3(0, 0.55f, 0);
                body.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                body.GetComponent<Renderer>().material = Materials.Colored(c);
                Object.Destroy(body.GetComponent<Collider>());
                pawn._body = body.transform;

                var head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                head.name = "Head";
                head.transform.SetParent(go.transform, false);
                head.transform.localPosition = new Vector3(0, 1.25f, 0);
                head.transform.localScale = Vector3.one * 0.5f;
                // Multiplying by 1.15 makes the head a little brighter than the body.
                head.GetComponent<Renderer>().material = Materials.Colored(c * 1.15f);
                Object.Destroy(head.GetComponent<Collider>());

                for (int s = -1; s <= 1; s += 2)
                {
                    var eye = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    eye.name = "Eye";
                    eye.transform.SetParent(head.transform, false);
                    // s takes only -1 and +1, which mirrors the two eyes on x; the positive z puts
                    // them on the face that LookRotation turns toward the walking direction.
                    eye.transform.localPosition = new Vector3(0.28f * s, 0.15f, 0.4f);
                    eye.transform.localScale = Vector3.one * 0.22f;
                    eye.GetComponent<Renderer>().material = Materials.Colored(Color.white, unlit: true);
                    Object.Destroy(eye.GetComponent<Collider>());
                }
            }

            var labelGo = new GameObject("Label");
            labelGo.transform.SetParent(go.transform, false);
            // 1.6 is also the base height that LateUpdate eases the label back to.
            labelGo.transform.localPosition = new Vector3(0, 1.6f, 0);
            var label = labelGo.AddComponent<TextMesh>();
            label.text = p.Name;
            label.fontSize = 48;
            label.characterSize = 0.06f;
            label.anchor = TextAnchor.LowerCenter;
            label.alignment = TextAlignment.Center;
            label.color = Color.white;
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (font != null) { label.font = font; labelGo.GetComponent<Renderer>().material = font.material; }
            labelGo.AddComponent<Billboard>();

            pawn._label = label;
            return pawn;
        }

        /// <summary>
        /// Places the pawn instantly with no animation. Create never positions the pawn, so this or
        /// a move must run first. Updating SpaceId also changes label stacking.
        /// </summary>
        public void SnapTo(int spaceId)
        {
            SpaceId = spaceId;
            transform.position = _board.PawnPosition(spaceId, Slot);
        }

        public int StepsLeft { get; private set; }

        /// <summary>
        /// The counter is created lazily on first use and reused afterwards.
        /// </summary>
        public void ShowSteps(int n)
        {
            StepsLeft = n;
            if (_counter == null) _counter = StepCounter.Create(transform);
            _counter.Set(n);
        }

        /// <summary>
        /// Keeps the counter object and only sets it to zero.
        /// </summary>
        public void HideSteps()
        {
            StepsLeft = 0;
            if (_counter != null) _counter.Set(0);
        }

        /// <summary>anda casa por casa, contando os passos.</summary>
        public IEnumerator MoveAlong(IList<int> path)
        {
            Moving = true;
            if (Animated) Play("Walk", 0.12f);     // andando pelo tabuleiro
            // Only unanimated pawns hop on each step; animated ones walk flat.
            float hop = Animated ? 0f : 0.6f;      // com modelo animado não pula

            foreach (var id in path)
            {
                Vector3 from = transform.position;
                Vector3 to = _board.PawnPosition(id, Slot);
                var dir = to - from;
                dir.y = 0;
                // A step with no horizontal distance keeps the current facing, since LookRotation
                // needs a non-zero vector.
                Quaternion want = dir.sqrMagnitude > 0.001f ? Quaternion.LookRotation(dir) : transform.rotation;
                float dist = dir.magnitude;
                // Step time grows with distance but is clamped: a step under 0.88 units takes 0.26 s
                // (the floor), one of 1.7 units 0.5 s, and anything past 2.04 units 0.6 s.
                float stepTime = Mathf.Clamp(dist / 3.4f, 0.26f, 0.6f);
                float t = 0f;
                while (t < 1f)
                {
                    t += Time.deltaTime / stepTime;
                    // Clamping keeps the final frame from overshooting the target or the arc.
                    float k = Mathf.Clamp01(t);
                    Vector3 p = Vector3.Lerp(from, to, k);
                    p.y += Mathf.Sin(k * Mathf.PI) * hop;
                    transform.position = p;
                    // Turns only part of the way each frame; at 60 fps that is 20% of the
                    // remaining angle, so facing lags slightly on corners.
                    transform.rotation = Quaternion.Slerp(transform.rotation, want, Mathf.Clamp01(Time.deltaTime * 12f));
                    // Sways ±8 degrees about z, one full cycle per step.
                    if (_body != null && !Animated) _body.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(k * Mathf.PI * 2f) * 8f);
                    yield return null;
                }
                transform.position = to;
                SpaceId = id;
                // Counts down only when steps are shown; for example, ShowSteps(3) over a
                // three-space path displays 2, 1, 0.
                if (StepsLeft > 0) ShowSteps(StepsLeft - 1);
                Sfx.Play("step", 0.25f, 0.04f, 0.03f);
            }
            // Clears any leftover sway from the last step.
            if (_body != null) _body.localRotation = Quaternion.identity;
            Moving = false;
            if (Animated) PlayIdle();

            // já na casa: vira para a câmera (sem esperar o giro terminar).
            StartCoroutine(FaceCamera(0.35f));
        }

        /// <summary>vira o monstro de frente para a câmera; para se ele voltar a andar.</summary>
        public IEnumerator FaceCamera(float seconds = 0.3f)
        {
            var cam = Camera.main;
            if (cam == null) yield break;
            // Only the horizontal direction is used, so the pawn turns without tilting.
            var toCam = cam.transform.position - transform.position;
            toCam.y = 0;
            // Skips the turn when the camera is almost straight above the pawn.
            if (toCam.sqrMagnitude < 0.01f) yield break;
            Quaternion from = transform.rotation;
            Quaternion to = Quaternion.LookRotation(toCam);
            float t = 0;
            // Stops early if MoveAlong starts again.
            while (t < 1f && !Moving)
            {
                // The Max guards against division by zero when seconds is 0.
                t += Time.deltaTime / Mathf.Max(0.01f, seconds);
                // SmoothStep clamps t, so a final frame past 1 lands exactly on the target.
                transform.rotation = Quaternion.Slerp(from, to, Mathf.SmoothStep(0, 1, t));
                yield return null;
            }
        }

        /// <summary>pula da casa atual para outra (vortex / cair no buraco).</summary>
        public IEnumerator Jump(int spaceId)
        {
            // Takes 0.8 s with an arc peaking 4 units up. Unlike MoveAlong, it does not set Moving
            // or change facing.
            if (Animated) Play("Jump", 0.05f);
            Vector3 from = transform.position;
            Vector3 to = _board.PawnPosition(spaceId, Slot);
            float t = 0f;
            while (t < 1f)
            {
                t += Time.deltaTime / 0.8f;
                float k = Mathf.Clamp01(t);
                Vector3 p = Vector3.Lerp(from, to, k);
                p.y += Mathf.Sin(k * Mathf.PI) * 4f;
                transform.position = p;
                yield return null;
            }
            transform.position = to;
            SpaceId = spaceId;
            if (Animated) PlayIdle();
        }

        public IEnumerator Bounce()
        {
            // Unanimated pawns bob only the body: over t = 0 to 1 the value of |sin(2πt)| peaks
            // twice, giving two 0.5-unit hops in 0.5 s.
            if (Animated) { yield return PlayOnce("Jump"); yield break; }   // monstro animado: pula de verdade
            float t = 0f;
            Vector3 basePos = _body.localPosition;
            while (t < 1f)
            {
                t += Time.deltaTime / 0.5f;
                _body.localPosition = basePos + Vector3.up * Mathf.Abs(Mathf.Sin(t * Mathf.PI * 2)) * 0.5f;
                yield return null;
            }
            _body.localPosition = basePos;
        }

        public void SetHighlighted(bool on)
        {
            if (_label != null) _label.color = on ? new Color(1f, 0.95f, 0.4f) : Color.white;
            // Highlighting also enlarges the whole pawn by 15%.
            transform.localScale = on ? Vector3.one * 1.15f : Vector3.one;
            _highlighted = on;
        }

        // ---------------------------------------------------- nomes no próprio tabuleiro

        /// <summary>
        /// Nomes empilhados: peças na mesma casa sobem o nome uma linha para
        /// cada peça de slot menor. Se uma delas está em destaque, os nomes
        /// das outras somem e o dela fica no lugar normal.
        /// </summary>
        private void LateUpdate()
        {
            if (_label == null || _board == null) return;

            // Counts pawns with a lower slot on the same space, so each label rises one row per
            // such pawn.
            int below = 0;
            bool otherHighlighted = false;
            foreach (var other in _board.Pawns)
            {
                if (other == this || other.SpaceId != SpaceId) continue;
                if (other.Slot < Slot) below++;
                otherHighlighted |= other._highlighted;
            }
            // A highlighted neighbour hides this label unless this pawn is highlighted too.
            bool hidden = otherHighlighted && !_highlighted;

            var pos = _label.transform.localPosition;
            // For example, with pawns in slots 0, 1 and 2 on one space, slot 2 aims for 1.6 + 2 ×
            // 0.55 = 2.7. A highlighted or hidden label returns to the base height.
            float target = hidden || _highlighted ? 0 : below;
            // Frame-rate-dependent easing; at 60 fps each frame covers about 17% of the remaining
            // gap.
            float k = Time.deltaTime * 10f;
            pos.y = Mathf.Lerp(pos.y, 1.6f + target * 0.55f, k);
            _label.transform.localPosition = pos;

            // Hidden labels shrink toward zero scale instead of being disabled, so they fade back
            // smoothly.
            _label.transform.localScale = Vector3.one * Mathf.Lerp(_label.transform.localScale.x, hidden ? 0f : 1f, k);
        }
    }
}
