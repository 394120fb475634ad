using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MonstersParty.Shared;

namespace MonstersParty.Client
{
    /// <summary>
    /// O dado que aparece FLUTUANDO ACIMA do monstrinho: mostra valores
    /// girando, acompanha o monstrinho e, no impacto, estoura e mostra o
    /// número sorteado. Monstro animado toca o clipe Hit e o impacto cai
    /// em <see cref="ImpactDelay"/>.
    /// </summary>
    public sealed class DiceView : MonoBehaviour
    {
        /// <summary>
        /// Height above the pawn's pivot; it clears the head of a model spawned at scale 0.7, which
        /// is about 1.8 tall.
        /// </summary>
        public const float HeadHeight = 2.45f;   // folga da cabeça do monstro de 0.7 (~1.8)
        public const float ImpactDelay = 0.38f;  // t do clipe Hit em que o golpe acerta

        readonly List<TextMesh> _faces = new List<TextMesh>();
        /// <summary>
        /// Each ghost keeps its own material instances and fixed alpha, so ApplyKind can recolor
        /// them without touching shared materials.
        /// </summary>
        readonly List<(GameObject go, List<Material> mats, float alpha)> _ghosts
            = new List<(GameObject, List<Material>, float)>();
        GameObject _block;
        int _shown = 1;
        bool _cycling;
        float _cycleTimer;
        float _appear = 1f;       // 0→1: cresce e assenta ao aparecer
        Transform _follow;        // pawn acompanhado enquanto gira
        public Vector3 Offset;    // deslocamento extra a partir da cabeça
        string _kind;             // null normal | "cursed" | "double" | "monster"
        float _squash;

        /// <summary>Cria o dado flutuante (escondido até ser mostrado).</summary>
        public static DiceView Create(Transform parent)
        {
            var go = new GameObject("DiceBlock");
            go.transform.SetParent(parent, false);
            var d = go.AddComponent<DiceView>();

            // o prefab já vem como dado (6 faces) e com pontos pretos
            d._block = Props.Spawn("dice", go.transform, Vector3.zero, 0.75f);
            if (d._block == null)
            {
                d._block = GameObject.CreatePrimitive(PrimitiveType.Cube);
                d._block.transform.SetParent(go.transform, false);
                d._block.transform.localScale = Vector3.one * 0.6f;
                d._block.GetComponent<Renderer>().material = Materials.Colored(Color.white);
                Object.Destroy(d._block.GetComponent<Collider>());
            }
            else
            {
                // a base do prefab fica em y=0: baixa o bloco pra ele ficar centrado
                d._block.transform.localPosition = new Vector3(0, -0.3f, 0);
                Props.Tint(d._block, "Dice", new Color(1f, 0.97f, 0.9f));
            }

            // AURA 3D: cópias transparentes do cubo, no mesmo centro, giradas
            // em ângulos crescentes e cada vez mais apagadas.
            var transp = Resources.Load<Material>("TransparentLit");
            if (transp != null)
            {
                // Item1 is the extra yaw of each copy and Item2 its alpha.
                foreach (var g in new[] { (-17f, 0.38f), (-34f, 0.2f), (-51f, 0.09f) })
                {
                    // Cloned before the number faces are added, so the ghosts carry no text.
                    var ghost = Object.Instantiate(d._block, go.transform, false);
                    ghost.name = "DiceGhost";
                    ghost.transform.localRotation = Quaternion.Euler(0, g.Item1, 0) * d._block.transform.localRotation;
                    var list = new List<Material>();
                    foreach (var r in ghost.GetComponentsInChildren<Renderer>())
                    {
                        var mats = r.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++)
                        {
                            // Every slot gets a new transparent material so the ghosts can fade by
                            // alpha; shadows are turned off so the faint copies cast none.
                            mats[i] = new Material(transp);
                            list.Add(mats[i]);
                        }
                        r.sharedMaterials = mats;
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                    d._ghosts.Add((ghost, list, g.Item2));
                }
            }

            // o número vai nas 4 faces laterais (em pé, legíveis ao girar).
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            foreach (var face in new[] { Vector3.back, Vector3.forward, Vector3.left, Vector3.right })
            {
                var num = new GameObject("Face");
                num.transform.SetParent(go.transform, false);
                // 0.315 is just past the half-size of the 0.6 fallback cube, so the text sits in
                // front of the face.
                num.transform.localPosition = face * 0.315f;   // um pouco acima da face: sem z-fighting
                num.transform.localRotation = Quaternion.LookRotation(-face, Vector3.up);
                var tm = num.AddComponent<TextMesh>();
                tm.fontSize = 96;
                tm.characterSize = 0.045f;
                tm.anchor = TextAnchor.MiddleCenter;
                tm.alignment = TextAlignment.Center;
                tm.fontStyle = FontStyle.Bold;
                tm.color = new Color(0.85f, 0.15f, 0.2f);
                if (font != null) { tm.font = font; num.GetComponent<Renderer>().material = font.material; }
                tm.text = "1";
                d._faces.Add(tm);
            }

            // Starts hidden; ShowOver turns it on.
            go.SetActive(false);
            return d;
        }

        /// <summary>
        /// Aparece EM CIMA do monstrinho e começa a girar os valores
        /// acompanhando ele onde quer que ande.
        /// </summary>
        public void ShowOver(Transform pawn)
        {
            _follow = pawn;
            gameObject.SetActive(true);
            // Roll turns off the block, faces and ghosts at impact, so each showing has to bring
            // them back.
            _block.SetActive(true);     // um hit anterior pode ter escondido os dois
            foreach (var f in _faces) f.gameObject.SetActive(true);
            transform.localScale = Vector3.one;
            transform.position = pawn.position + Vector3.up * HeadHeight + Offset;
            _cycling = true;
            _appear = 0f;
            ApplyKind();
        }

        /// <summary>Esconde o dado.</summary>
        public void Hide()
        {
            _cycling = false;
            _follow = null;
            gameObject.SetActive(false);
        }

        /// <summary>Troca o tipo do dado (normal, cursed, double, monster) e a cor dele.</summary>
        public void SetKind(string kind)
        {
            _kind = kind;
            // While hidden, only the kind is stored; ShowOver applies it the next time the die
            // appears.
            if (gameObject.activeSelf) ApplyKind();
        }

        void ApplyKind()
        {
            var face = new Color(1f, 0.97f, 0.9f);
            var text = new Color(0.85f, 0.15f, 0.2f);
            if (_kind == "cursed") { face = new Color(0.42f, 0.2f, 0.6f); text = new Color(0.35f, 1f, 0.42f); }
            else if (_kind == "double") { face = new Color(0.6f, 0.78f, 1f); text = new Color(0.1f, 0.25f, 0.8f); }
            else if (_kind == "monster") { face = new Color(1f, 0.6f, 0.2f); text = new Color(0.15f, 0.05f, 0.25f); }
            if (_block != null) Props.Tint(_block, "Dice", face);
            foreach (var f in _faces) f.color = text;
            // aura 3D na cor da peça, cada cópia com o seu alpha
            foreach (var g in _ghosts)
            {
                g.go.SetActive(true);   // the hit hides them; a new roll brings them back
                foreach (var m in g.mats)
                {
                    var c = new Color(face.r, face.g, face.b, g.alpha);
                    m.SetColor("_BaseColor", c);
                    m.color = c;
                }
            }
        }

        /// <summary>
        /// Kinds other than "cursed" cycle 1..10.
        /// </summary>
        int MaxFace => _kind == "cursed" ? Rules.CursedDiceMax : Rules.DiceMax;   // a maldita só vai até 3

        void Update()
        {
            if (!_cycling) return;

            // aparece crescendo, quica e gira
            _appear = Mathf.Min(1f, _appear + Time.deltaTime / 0.25f);
            // The scale swells while appearing and ends at 1: at _appear 0.5 it is about 1.19, at
            // 1 it is exactly 1.
            float bump = 1f + 0.25f * Mathf.Sin(_appear * Mathf.PI) * (1f - _appear * 0.5f);
            float bob = Mathf.Abs(Mathf.Sin(Time.time * 4.2f)) * 0.22f;
            _squash = Mathf.Max(0f, _squash - Time.deltaTime * 4f);
            // The squash is set again each time the bob is near its lowest point and fades at 4
            // per second, giving a short flatten at every bounce.
            if (bob < 0.03f) _squash = 0.18f;     // no ponto mais baixo: achata um tico
            transform.localScale = new Vector3(bump * (1f + _squash * 0.6f), bump * (1f - _squash), bump * (1f + _squash * 0.6f));
            if (_follow != null)
                transform.position = _follow.position + Vector3.up * (HeadHeight + bob) + Offset;
            transform.Rotate(0, 560f * Time.deltaTime, 0, Space.Self);
            _cycleTimer -= Time.deltaTime;
            if (_cycleTimer <= 0f)
            {
                _cycleTimer = 0.045f;                 // troca rápido enquanto gira
                // Wraps into 1..MaxFace and then moves one more; with MaxFace 10, 10 goes to 1 or
                // 2 and 9 to 10 or 1.
                _shown = _shown % MaxFace + 1 + Random.Range(0, 2);   // avança 1 ou 2 de cada vez
                // A jump past MaxFace wraps around, so the shown face always stays in 1..MaxFace.
                if (_shown > MaxFace) _shown -= MaxFace;
                for (int i = 0; i < _faces.Count; i++)
                {
                    _faces[i].text = _shown.ToString();
                    var c = _faces[i].color;
                    // faces alternam a opacidade a cada frame
                    c.a = 0.55f + 0.45f * ((i + Time.frameCount) % 2);
                    _faces[i].color = c;
                }
            }
        }

        /// <summary>
        /// Para, o monstrinho bate (clipe Hit, impacto no ImpactDelay), o dado
        /// estoura em volta dele e o valor flutua — então some. Coroutine: o
        /// chamador espera.
        /// </summary>
        /// <param name="onImpact">Roda no frame do impacto.</param>
        public IEnumerator Roll(PawnView pawn, int value, float hold = 0.9f, System.Action onImpact = null)
        {
            // Roll also works with no ShowOver before it; the die appears at the pawn and shrinks
            // at once.
            if (!gameObject.activeSelf) ShowOver(pawn.transform);   // não estava visível: aparece agora
            if (pawn.Animated) pawn.Play("Hit", 0.05f);             // corta o clipe atual e bate AGORA
            // The impact is timed to the moment the Hit clip lands; pawns without animation use a
            // short fixed delay.
            float delay = pawn.Animated ? ImpactDelay : 0.15f;

            // encolhe até o impacto
            for (float t = 0; t < delay; t += Time.deltaTime)
            {
                float k = t / delay;
                transform.localScale = Vector3.one * Mathf.Lerp(1, 0.82f, k * k);
                yield return null;
            }
            // Stopping the cycle also stops following the pawn, so the burst stays where the
            // impact happened.
            _cycling = false;

            var at = transform.position;
            _block.SetActive(false);                              // o dado "rachou"
            foreach (var f in _faces) f.gameObject.SetActive(false);
            foreach (var g in _ghosts) g.go.SetActive(false);
            SpriteBurst.Spawn(at, "hit_burst_sheet_4x64x64", 2.4f, 0.05f);
            Shatter(at);
            Puff(at);
            Sfx.Play("dice_hit", 1f, 0.04f, 0.03f);
            onImpact?.Invoke();

            // The number's color is chosen before the kind is reset; the "monster" kind uses the
            // default yellow.
            var col = _kind == "cursed" ? new Color(0.45f, 1f, 0.5f) : _kind == "double" ? new Color(0.5f, 0.75f, 1f) : new Color(1f, 0.9f, 0.25f);
            // Resetting the kind means the next roll is normal unless SetKind is called again.
            _kind = null;
            // The caller waits for the number to finish before the die is turned off.
            yield return NumberPop.Spawn(at, value.ToString(), col, hold);
            gameObject.SetActive(false);
        }

        /// <summary>Anel de bolinhas brancas em volta do impacto.</summary>
        static void Puff(Vector3 at)
        {
            for (int i = 0; i < 10; i++)
            {
                var puff = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Object.Destroy(puff.GetComponent<Collider>());
                // Ten puffs spaced 36 degrees apart in a flat ring 0.3 units around the impact.
                float ang = i / 10f * Mathf.PI * 2f;
                puff.transform.position = at + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 0.3f;
                puff.transform.localScale = Vector3.one * 0.3f;
                puff.GetComponent<Renderer>().material = Materials.Colored(new Color(1f, 1f, 1f), unlit: true);
                puff.AddComponent<Puff>();
            }
        }

        static void Shatter(Vector3 at)
        {
            for (int i = 0; i < 12; i++)
            {
                var shard = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(shard.GetComponent<Collider>());
                shard.transform.position = at + Random.insideUnitSphere * 0.2f;
                shard.transform.localScale = Vector3.one * Random.Range(0.08f, 0.18f);
                shard.transform.rotation = Random.rotation;
                // About one shard in three takes the number's red, the rest the face color.
                shard.GetComponent<Renderer>().material = Materials.Colored(i % 3 == 0 ? new Color(0.85f, 0.15f, 0.2f) : new Color(1f, 0.97f, 0.9f));
                var deb = shard.AddComponent<Debris>();
                // The upward bias makes shards burst mostly upward before gravity pulls them down.
                deb.Velocity = (Random.insideUnitSphere + Vector3.up * 1.2f) * Random.Range(2.5f, 4.5f);
            }
        }
    }

    /// <summary>
    /// Animação em frames (sheet) rodando uma vez no mundo, virada pra
    /// câmera, e que se destrói no fim.
    /// </summary>
    public sealed class SpriteBurst : MonoBehaviour
    {
        Sprite[] _frames;
        float _step;
        float _t;
        SpriteRenderer _sr;

        /// <param name="worldSize">Largura do burst em unidades do mundo.</param>
        /// <param name="frameTime">Segundos por frame.</param>
        public static void Spawn(Vector3 at, string sheet, float worldSize, float frameTime)
        {
            var frames = UiKit.Frames(sheet);
            // A sheet with no frames spawns nothing.
            if (frames.Length == 0) return;
            var go = new GameObject("Burst_" + sheet, typeof(SpriteRenderer));
            go.transform.position = at;
            go.AddComponent<Billboard>();
            float px = frames[0].rect.width / frames[0].pixelsPerUnit;
            // Scales the sprite so frame 0 is worldSize units wide, e.g. a 64 px frame at 100
            // pixels per unit is 0.64 wide, so 2.4 needs a scale of 3.75.
            go.transform.localScale = Vector3.one * (worldSize / Mathf.Max(0.01f, px));
            var b = go.AddComponent<SpriteBurst>();
            b._frames = frames;
            b._step = frameTime;
            b._sr = go.GetComponent<SpriteRenderer>();
            b._sr.sprite = frames[0];
        }

        void Update()
        {
            _t += Time.deltaTime;
            int f = Mathf.FloorToInt(_t / _step);
            // The burst is destroyed after the last frame, so it plays only once.
            if (f >= _frames.Length) { Object.Destroy(gameObject); return; }
            _sr.sprite = _frames[f];
        }
    }
}
