/*
 * Builds and runs a separate 3D stage for the six minigames, placed far from the board at a fixed
 * origin, and drives it from the minigame snapshots the server sends. Show is the only entry
 * point: it hides the stage when the snapshot is null or the id is not handled, and otherwise
 * rebuilds the scene when the id changes or the root is hidden. It then saves and replaces the
 * global lighting and fog, and applies the snapshot. Build clears the root and creates floor,
 * scenery, lights, one Actor per player and a camera that it hands to the game camera as its
 * anchor. Apply only stores targets, animations, balloon sizes and the item set, and Update eases
 * the views toward those targets each frame. Update also reads local movement input in the
 * movement games and sends it to the server with a throttle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using MonstersParty.Shared;

namespace MonstersParty.Client
{
    /// <summary>Palco dos minijogos: quando um minijogo está ativo, monta um cenário
    /// próprio longe do tabuleiro e mostra os monstrinhos conforme o estado enviado
    /// pelo Server. Os HUDs (Canvas) continuam desenhados por cima.</summary>
    public sealed class MinigameStage : MonoBehaviour
    {
        /// <summary>
        /// Static so other code can ask whether a stage is on screen without holding the instance;
        /// Show sets it to true and Hide sets it back to false.
        /// </summary>
        public static bool Active { get; private set; }
        /// <summary>
        /// Id of the minigame currently shown; Hide sets it to null, so it is null whenever Active
        /// is false after a Hide.
        /// </summary>
        public static string CurrentId { get; private set; }

        /// <summary>
        /// Only these six ids get a stage; Show treats any other id like a null snapshot and hides
        /// the stage.
        /// </summary>
        public static bool Handles(string id) => id == "dodge" || id == "coins" || id == "mash" || id == "quickdraw" || id == "bump" || id == "crumble";
        /// <summary>
        /// The four arena games where the local player steers; mash and quickdraw get the theatre
        /// layout instead, and Update sends only zero moves while they run.
        /// </summary>
        public static bool UsesMovement(string id) => id == "dodge" || id == "coins" || id == "bump" || id == "crumble";

        private GameClient _game;
        /// <summary>
        /// One entry per player id from the snapshot that was used to build the stage; Apply skips
        /// ids that were not present at build time.
        /// </summary>
        private readonly Dictionary<string, Actor> _actors = new Dictionary<string, Actor>();
        /// <summary>
        /// Server item id to its scene object, kept in sync by Apply, which creates objects for new
        /// ids and destroys objects whose ids disappear.
        /// </summary>
        private readonly Dictionary<int, GameObject> _itemObjs = new Dictionary<int, GameObject>();
        /// <summary>
        /// _root holds everything built for a minigame, so destroying its children clears the
        /// stage; _cam is the anchor given to the game camera; _items parents every item object.
        /// </summary>
        private Transform _root, _cam, _items;
        /// <summary>
        /// Id the current children of _root were built for; Show compares it with the incoming id
        /// to decide whether to rebuild, and Hide clears it.
        /// </summary>
        private string _builtId;
        private GameObject _signal;
        /// <summary>
        /// Arena floor and its lighter centre, resized by Apply for bump; _floorInner is null when
        /// a floor model replaces the primitives, and both are null in crumble.
        /// </summary>
        private Transform _floor, _floorInner;
        /// <summary>
        /// True when the floor is the arena_floor model and not the cylinder primitives, which
        /// changes how Apply scales it and which scenery Build adds.
        /// </summary>
        private bool _floorModel;
        /// <summary>
        /// Latest snapshot; Update reads its phase and id to decide whether movement input is read.
        /// </summary>
        private MinigameSnapshot _last;
        /// <summary>
        /// Last move vector recorded by SendMove, which is used to detect changes.
        /// </summary>
        private Vector2 _lastSent;
        /// <summary>
        /// Counts down by frame time; SendMove resets it to 0.066 s after each send, so it limits
        /// how often unchanged or slightly changed input goes out.
        /// </summary>
        private float _sendTimer;
        private string _myId;
        /// <summary>
        /// Root canvases disabled by LateUpdate in -noui mode, kept so the same ones can be
        /// re-enabled later.
        /// </summary>
        private readonly List<Canvas> _hidden = new List<Canvas>();
        // -noui na linha de comando oculta os Canvas do jogo para o palco do
        // minigame aparecer nos screenshots. Não afeta builds de jogo normais.
        private static readonly bool NoUiCapture = Environment.GetCommandLineArgs().Contains("-noui");
        /// <summary>
        /// Every stage object is placed relative to this point through _root, so local coordinates
        /// from the server map straight onto the arena centre.
        /// </summary>
        private static readonly Vector3 Origin = new Vector3(0f, 0f, -600f); // fora do jogo, sem conflito de LOS

        /// <summary>
        /// Creates the holder object and an empty root at Origin. The root stays inactive until the
        /// first Build, so nothing shows before a minigame starts.
        /// </summary>
        public static MinigameStage Create(GameClient game)
        {
            var go = new GameObject("MinigameStage");
            var s = go.AddComponent<MinigameStage>();
            s._game = game;
            s._root = new GameObject("StageRoot").transform;
            s._root.SetParent(go.transform, false);
            s._root.position = Origin;
            go.SetActive(true);
            s._root.gameObject.SetActive(false);
            return s;
        }

        /// <summary>Chamado pelo GameClient em todo ShowMinigameAll. m==null/inativo => esconde.</summary>
        public void Show(MinigameSnapshot m, GameSnapshot snapshot, string myId)
        {
            // Logs only on the transition into a minigame, not on every snapshot update.
            if (m != null && !Active) Debug.Log($"[stage] Show {m.Id} fase={m.Phase} atores={m.Actors.Count} itens={m.Items.Count} raio={m.ArenaRadius}");
            if (m == null || !Handles(m.Id)) { Hide(); return; }
            _myId = myId;
            // Rebuilds on a new id or after a Hide, which deactivates the root; snapshots for the
            // same running minigame reuse the scene and only go through Apply.
            if (_builtId != m.Id || !_root.gameObject.activeSelf) Build(m, snapshot);
            // Runs before Active is set, so it fires once per activation; SaveAndBrightenScene
            // reads _builtId at this point because CurrentId is still null after a Hide.
            if (!Active) SaveAndBrightenScene();
            _last = m; Active = true; CurrentId = m.Id;
            Apply(m);
        }

        public void Hide()
        {
            // Already hidden: returns early so RestoreScene and the forced zero move are not
            // repeated.
            if (!Active && !_root.gameObject.activeSelf) return;
            Active = false; CurrentId = null;
            _root.gameObject.SetActive(false);
            RestoreScene();
            // Releases the camera only if it still follows this stage's camera, so an anchor set
            // elsewhere in the meantime is left alone.
            if (_game != null && _game.Camera != null && _game.Camera.Anchor == _cam) _game.Camera.Anchor = null;
            _builtId = null; _last = null;
            // Forced zero move after Active is cleared; force lets it bypass both the throttle and
            // the Active check in SendMove, so the server stops the player's movement.
            SendMove(Vector2.zero, true);
        }

        // ---------------------------------------------------------------
        // Cena: guarda a iluminação e o nevoeiro globais enquanto o palco
        // está ativo e os restaura ao sair.
        // ---------------------------------------------------------------

        private bool _saved;
        /// <summary>
        /// Copies of the global RenderSettings taken on entry, restored by RestoreScene; _saved
        /// marks whether they hold valid values.
        /// </summary>
        private bool _fog; private Color _ambient, _fogColor; private FogMode _fogMode;
        private float _fogStart, _fogEnd, _fogDensity; private UnityEngine.Rendering.AmbientMode _ambientMode;

        /// <summary>
        /// Saves the scene lighting once, then sets flat ambient light and linear fog. Fog is
        /// turned on only for movement games, with start and end distances of 22 and 62.
        /// </summary>
        private void SaveAndBrightenScene()
        {
            // Guard against a second save, which would overwrite the stored scene values with the
            // stage's own settings and make them impossible to restore.
            if (_saved) return;
            _fog = RenderSettings.fog; _ambient = RenderSettings.ambientLight; _ambientMode = RenderSettings.ambientMode;
            _fogColor = RenderSettings.fogColor; _fogMode = RenderSettings.fogMode; _fogStart = RenderSettings.fogStartDistance;
            _fogEnd = RenderSettings.fogEndDistance; _fogDensity = RenderSettings.fogDensity; _saved = true;
            // luz ambiente plana; nevoeiro só nos minijogos com movimento
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.55f, 0.55f, 0.62f);
            var gid = CurrentId ?? _builtId;
            RenderSettings.fog = UsesMovement(gid);
            RenderSettings.fogMode = FogMode.Linear; RenderSettings.fogColor = new Color(0.1f, 0.07f, 0.16f);
            RenderSettings.fogStartDistance = 22f; RenderSettings.fogEndDistance = 62f;
        }

        /// <summary>
        /// Puts back every setting saved on entry, fog density included even though the stage never
        /// changes it, and clears _saved so the next activation saves again.
        /// </summary>
        private void RestoreScene()
        {
            if (!_saved) return;
            RenderSettings.fog = _fog; RenderSettings.ambientLight = _ambient; RenderSettings.ambientMode = _ambientMode;
            RenderSettings.fogColor = _fogColor; RenderSettings.fogMode = _fogMode; RenderSettings.fogStartDistance = _fogStart;
            RenderSettings.fogEndDistance = _fogEnd; RenderSettings.fogDensity = _fogDensity; _saved = false;
        }

        /// <summary>
        /// Recolours every material on the object and its children whose name starts with prefix,
        /// sets the base colour, and turns on emission at 1.6 times that colour. Renderer.materials
        /// returns per-renderer instances, so other objects that share the material are not
        /// affected.
        /// </summary>
        private static void TintGlow(GameObject go, string prefix, Color c)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>())
                foreach (var mat in r.materials)
                    if (mat.name.StartsWith(prefix))
                    { mat.SetColor("_BaseColor", c); mat.EnableKeyword("_EMISSION"); mat.SetColor("_EmissionColor", c * 1.6f); }
        }

        /// <summary>
        /// Rune glow colour per game: dodge and coins have their own colours, and every other id,
        /// including bump and crumble, gets the third one.
        /// </summary>
        private static Color RuneColor(string id) => id == "dodge" ? new Color(1f, 0.45f, 0.2f) : id == "coins" ? new Color(1f, 0.82f, 0.3f) : new Color(0.3f, 0.9f, 1f);

        /// <summary>
        /// Adds decoration around a movement arena of the given radius: a glowing lake below, an
        /// optional spinning Ferris wheel with six carts, nine rock islands, four tentacles, and
        /// six candle lights on the rim.
        /// </summary>
        private void DressArena(float radius, string id)
        {
            // lago verde ao redor + roda-gigante + cenário em volta
            var lake = GameObject.CreatePrimitive(PrimitiveType.Cylinder); Destroy(lake.GetComponent<Collider>());
            // A very flat, wide cylinder used as a disc that spreads far beyond the arena.
            lake.transform.SetParent(_root, false); lake.transform.localScale = new Vector3(140f, 0.05f, 140f);
            lake.transform.localPosition = new Vector3(0f, -4.3f, 0f);
            lake.GetComponent<Renderer>().material = Materials.Colored(new Color(0.12f, 0.42f, 0.2f), true, -1f);
            lake.AddComponent<GlowPulse>().Speed = 0.8f;
            var ll = new GameObject("LakeLight", typeof(Light)); ll.transform.SetParent(_root, false); ll.transform.localPosition = new Vector3(0f, -2.6f, 0f);
            var l = ll.GetComponent<Light>(); l.type = LightType.Point; l.range = radius * 2.6f; l.intensity = 2.2f; l.color = new Color(0.35f, 1f, 0.5f);
            // roda-gigante atrás da arena
            var wp = new Vector3(radius * 0.9f, 3.6f, radius + 17f);
            // Wheel sits behind the arena, for example at (6.3, 3.6, 24) for radius 7; when the
            // model is missing, the carts and the wheel light are skipped as well.
            var wheel = Props.Spawn("ferris_wheel", _root, wp, 1f);
            if (wheel != null)
            {
                var spin = wheel.AddComponent<AxisSpin>(); spin.Axis = Vector3.forward; spin.Speed = 14f;
                const int cabs = 6;
                for (int i = 0; i < cabs; i++)
                {
                    var cab = Props.Spawn("ferris_cart", _root, wp, 1f);
                    if (cab == null) continue;
                    // Every cart spawns at the wheel centre and gets the wheel transform, its
                    // index out of six, a radius of 4.2 and the centre point.
                    var c = cab.AddComponent<FerrisCart>(); c.Wheel = wheel.transform; c.Index = i; c.Count = cabs; c.Radius = 4.2f; c.Center = wp;
                }
                var wl = new GameObject("WheelLight", typeof(Light)); wl.transform.SetParent(_root, false); wl.transform.localPosition = wp + new Vector3(0f, 0f, -3f);
                var l2 = wl.GetComponent<Light>(); l2.type = LightType.Point; l2.range = 12f; l2.intensity = 2f; l2.color = new Color(1f, 0.55f, 0.85f);
            }
            // ilhotas de pedra com árvores secas, lápides e cristais
            var rng = new System.Random(id.GetHashCode());
            // The generator is seeded from the id's hash, so the jitter below does not vary
            // between builds of the same game within a run. The nine islands fan out from -25° to
            // 205° in 28.75° steps, each with up to 0.2 rad of extra angle and 4.5 to 10.5 units
            // beyond the rim.
            int islands = 9;
            for (int i = 0; i < islands; i++)
            {
                float ang = Mathf.Lerp(-25f, 205f, i / (float)(islands - 1)) * Mathf.Deg2Rad + (float)rng.NextDouble() * 0.2f;
                float d = radius + 4.5f + (float)rng.NextDouble() * 6f;
                var islandPos = new Vector3(Mathf.Cos(ang) * d, -3.9f, Mathf.Sin(ang) * d);
                Props.Spawn("rock", _root, islandPos, 2.2f + (float)rng.NextDouble() * 1.4f, (float)rng.NextDouble() * 360f);
                // The decor type cycles by index: 0, 3 and 6 get dead trees, 1, 4 and 7
                // gravestones, and 2, 5 and 8 crystals.
                string decor = (i % 3 == 0) ? "dead_tree" : (i % 3 == 1) ? "gravestone" : "crystal";
                Props.Spawn(decor, _root, islandPos + Vector3.up * 1.6f, decor == "dead_tree" ? 1.3f : 1.1f, (float)rng.NextDouble() * 360f);
            }
            int tentacles = 4;
            for (int i = 0; i < tentacles; i++)
            {
                // Tentacles sit at 35°, 72°, 109° and 146°, three units outside the rim, and each
                // is rotated another 80°.
                float a2 = (35f + i * 37f) * Mathf.Deg2Rad;
                var sp = Props.Spawn("swamp_tentacle", _root, new Vector3(Mathf.Cos(a2) * (radius + 3f), -4.4f, Mathf.Sin(a2) * (radius + 3f)), 1.6f, i * 80f);
                if (sp != null) sp.AddComponent<Swayer>();
            }
            const int candles = 6;
            for (int i = 0; i < candles; i++)
            {
                // The half-step offset puts the six candles at 30°, 90° and so on, not at 0°, 60°
                // and so on.
                float a3 = (i + 0.5f) / candles * Mathf.PI * 2f;
                var cg = new GameObject("Candle", typeof(Light)); cg.transform.SetParent(_root, false);
                // Candles sit 0.2 units outside the rim and 0.7 units above the floor.
                cg.transform.localPosition = new Vector3(Mathf.Cos(a3), 0f, Mathf.Sin(a3)) * (radius + 0.2f) + Vector3.up * 0.7f;
                var l3 = cg.GetComponent<Light>(); l3.type = LightType.Point; l3.range = 4.5f; l3.intensity = 1.4f; l3.color = new Color(1f, 0.7f, 0.35f);
                cg.AddComponent<Flicker>().Amount = 0.3f;
            }
        }

        private void Build(MinigameSnapshot m, GameSnapshot snapshot)
        {
            // A build failure is logged, not thrown, so Show still marks the stage active and
            // applies the snapshot to whatever was built before the error.
            try { BuildInner(m, snapshot); }
            catch (Exception ex) { Debug.LogError("[stage] Build falhou: " + ex); }
            Debug.Log($"[stage] Build {m.Id}: root={_root.position} cam={(_cam != null ? _cam.position.ToString() : "null")} anchor={_game?.Camera?.Anchor != null}");
        }

        /// <summary>
        /// Rebuilds the whole scene for one minigame: floor and scenery by layout, actors from the
        /// snapshot, and the camera. The order matters: _items must exist before Apply creates
        /// items, and _cam is created last so the camera is anchored to the finished stage.
        /// </summary>
        private void BuildInner(MinigameSnapshot m, GameSnapshot snapshot)
        {
            // Unity's Destroy takes effect at the end of the frame, so the old children are still
            // in the hierarchy while the new ones are created.
            foreach (Transform c in _root) Destroy(c.gameObject);
            // Clears the lookup tables and the quickdraw signal so Apply does not touch objects
            // from the previous build.
            _actors.Clear(); _itemObjs.Clear(); _signal = null;
            _root.gameObject.SetActive(true);
            _builtId = m.Id;
            _items = new GameObject("Items").transform; _items.SetParent(_root, false);

            bool mover = UsesMovement(m.Id);
            // A radius of zero or less from the server falls back to 7, which is also the size the
            // arena_floor model is scaled against.
            float radius = m.ArenaRadius > 0 ? m.ArenaRadius : 7f;

            // placa de fundo "casa" (cinza/verde)
            var bed = GameObject.CreatePrimitive(PrimitiveType.Cylinder); Destroy(bed.GetComponent<Collider>());
            bed.transform.SetParent(_root, false); bed.transform.localScale = new Vector3(70f, 0.05f, 70f);
            bed.transform.localPosition = new Vector3(0f, -0.6f, 0f);
            bed.GetComponent<Renderer>().material = Materials.Colored(m.Id == "coins" ? new Color(0.16f, 0.3f, 0.18f) : new Color(0.12f, 0.1f, 0.16f), false);

            // Movement games: a cylinder floor with a lighter centre at 60 % of its diameter (1.2r
            // against 2r), replaced by a model or by water depending on the id.
            if (mover)
            {
                var floor = GameObject.CreatePrimitive(PrimitiveType.Cylinder); Destroy(floor.GetComponent<Collider>());
                floor.transform.SetParent(_root, false); floor.transform.localScale = new Vector3(radius * 2f, 0.25f, radius * 2f);
                floor.transform.localPosition = new Vector3(0f, -0.25f, 0f);
                floor.GetComponent<Renderer>().material = Materials.Colored(m.Id == "dodge" ? new Color(0.45f, 0.4f, 0.36f) : m.Id == "bump" ? new Color(0.85f, 0.55f, 0.2f) : new Color(0.35f, 0.62f, 0.3f), false);
                _floor = floor.transform;
                // miolo mais claro no chão
                var inner = GameObject.CreatePrimitive(PrimitiveType.Cylinder); Destroy(inner.GetComponent<Collider>());
                inner.transform.SetParent(_root, false);
                inner.transform.localScale = new Vector3(radius * 1.2f, 0.26f, radius * 1.2f);
                inner.transform.localPosition = new Vector3(0f, -0.245f, 0f);
                inner.GetComponent<Renderer>().material = Materials.Colored(m.Id == "dodge" ? new Color(0.5f, 0.45f, 0.4f) : m.Id == "bump" ? new Color(0.95f, 0.78f, 0.3f) : new Color(0.4f, 0.68f, 0.34f), false);
                _floorInner = inner.transform;
                _floorModel = false;

                // Every movement game except crumble tries the arena_floor model scaled by
                // radius/7, which gives 1 at the default radius of 7. The lake and props in
                // DressArena are added whether or not the model loads.
                if (m.Id != "crumble")
                {
                    bed.SetActive(false);
                    var runa = Props.Spawn("arena_floor", _root, Vector3.zero, radius / 7f);
                    if (runa != null)
                    {
                        floor.SetActive(false);
                        inner.SetActive(false);
                        _floor = runa.transform; _floorInner = null; _floorModel = true;
                        TintGlow(runa, "RuneGlow", RuneColor(m.Id));
                    }
                    DressArena(radius, m.Id);
                }

                // Crumble has no solid floor; the server's tile items form the ground over green
                // water. The water model is raised to -2.1, while the primitive fallback stays at
                // -2.4.
                if (m.Id == "crumble")
                {
                    floor.SetActive(false); inner.SetActive(false); _floor = null; _floorInner = null;
                    var water = Props.Spawn("board_swamp_water", _root, new Vector3(0f, -2.4f, 0f));
                    if (water == null)
                    {
                        water = GameObject.CreatePrimitive(PrimitiveType.Cylinder); Destroy(water.GetComponent<Collider>());
                        water.transform.SetParent(_root, false); water.transform.localScale = new Vector3(60f, 0.05f, 60f);
                        water.transform.localPosition = new Vector3(0f, -2.4f, 0f);
                        water.GetComponent<Renderer>().material = Materials.Colored(new Color(0.2f, 0.75f, 0.35f), true);
                    }
                    else water.transform.localPosition = new Vector3(0f, -2.1f, 0f);
                    water.AddComponent<GlowPulse>().Speed = 1.4f;
                    // brilho esverdeado de baixo para dentro do poço
                    var wl = new GameObject("GooLight", typeof(Light)); wl.transform.SetParent(_root, false);
                    wl.transform.localPosition = new Vector3(0f, -1.2f, 0f);
                    var lg = wl.GetComponent<Light>(); lg.type = LightType.Point; lg.range = 18f; lg.intensity = 3f; lg.color = new Color(0.35f, 1f, 0.45f);
                    // túmulos e lanternas no entorno (em pé na borda, virados para o poço)
                    const int edgeProps = 8;
                    // Eight props alternate gravestones and lanterns around the pit, starting at
                    // 0.2 rad. The yaw from Atan2(-x, -z) turns each one to face the centre, and
                    // only the lantern slots get a flickering torch light.
                    for (int i = 0; i < edgeProps; i++)
                    {
                        float ang = i / (float)edgeProps * Mathf.PI * 2f + 0.2f;
                        var p = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (radius + 2.6f);
                        Props.Spawn(i % 2 == 0 ? "gravestone" : "lantern", _root, p + Vector3.down * 0.4f, i % 2 == 0 ? 1.6f : 1.4f, Mathf.Atan2(-p.x, -p.z) * Mathf.Rad2Deg);
                        if (i % 2 == 1)
                        {
                            var tg = new GameObject("Torch", typeof(Light)); tg.transform.SetParent(_root, false); tg.transform.localPosition = p + Vector3.up * 1.8f;
                            var l = tg.GetComponent<Light>(); l.type = LightType.Point; l.range = 7f; l.intensity = 1.8f; l.color = new Color(1f, 0.65f, 0.3f);
                            tg.AddComponent<Flicker>().Amount = 0.25f;
                        }
                    }
                }
                else if (m.Id == "bump" && !_floorModel) { floor.transform.localScale = new Vector3(radius * 2f, 0.6f, radius * 2f); floor.transform.localPosition = new Vector3(0f, -0.6f, 0f);
                    var water = GameObject.CreatePrimitive(PrimitiveType.Cylinder); Destroy(water.GetComponent<Collider>());
                    water.transform.SetParent(_root, false); water.transform.localScale = new Vector3(60f, 0.05f, 60f);
                    water.transform.localPosition = new Vector3(0f, -2.2f, 0f);
                    water.GetComponent<Renderer>().material = Materials.Colored(new Color(0.15f, 0.45f, 0.7f), false); }

                // cenário de fundo em volta da arena
                int scen = (m.Id == "bump" || m.Id == "crumble" || _floorModel) ? 0 : Mathf.CeilToInt(radius * 2.2f);
                // Ring scenery is used only for dodge and coins when no floor model loaded; the
                // count is ceil(2.2r), so 16 props at r = 7. It uses UnityEngine.Random, so its
                // layout changes on every build, unlike DressArena.
                for (int i = 0; i < scen; i++)
                {
                    float ang = i / (float)scen * Mathf.PI * 2f;
                    var pos = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (radius + 0.5f);
                    Props.Spawn(m.Id == "dodge" ? "rock" : (i % 3 == 0 ? "tree" : "rock"), _root, pos,
                        m.Id == "dodge" ? UnityEngine.Random.Range(0.9f, 1.4f) : UnityEngine.Random.Range(0.6f, 0.9f),
                        UnityEngine.Random.Range(0f, 360f));
                }
                if (m.Id == "dodge")
                {
                    // The statue is larger and set lower and further back when the floor model,
                    // with its lake, is in use.
                    if (_floorModel) Props.Spawn("boss_statue", _root, new Vector3(0f, -4.6f, radius + 7f), 3.4f, 180f);
                    else Props.Spawn("boss_statue", _root, new Vector3(0f, 0f, radius + 4f), 1.6f, 180f);
                }
                else if (m.Id == "coins")
                {
                    // baú do tesouro atrás da arena (canto do fundo)
                    Props.Spawn("chest", _root, new Vector3(0f, 0.05f, radius + 0.15f), _floorModel ? 1.0f : 1.4f, 180f);
                }
            }
            else
            {
                // REFLEXO: combate sobre palco (tablado) — só atores, sem moldura de arena
                int n = Mathf.Max(2, m.Actors.Count);
                // Theatre layout for mash and quickdraw, sized by at least two actors; for example
                // four actors give a span of 4 × 2.2 + 2 = 10.8.
                float span = n * 2.2f + 2f;
                // When the stage_tent model loads, it replaces the backdrop plate, the platform,
                // the back curtain and the lanterns, and two coloured spotlights plus footlights
                // are added.
                var stage = Props.Spawn("stage_tent", _root, Vector3.zero, 1f);
                if (stage != null)
                {
                    bed.SetActive(false); // o modelo do palco já traz o próprio fundo
                    stage.AddComponent<GlowPulse>().Speed = 2.6f;
                    foreach (var side in new[] { -1f, 1f })
                    {
                        var spot = new GameObject("Spot", typeof(Light)); spot.transform.SetParent(_root, false);
                        spot.transform.localPosition = new Vector3(side * 5f, 7f, -6f);
                        spot.transform.localRotation = Quaternion.LookRotation(new Vector3(-side * 4f, -6.5f, 6.5f));
                        var l = spot.GetComponent<Light>(); l.type = LightType.Spot; l.spotAngle = 48f; l.range = 18f; l.intensity = 6f;
                        l.color = side < 0 ? new Color(1f, 0.85f, 0.6f) : new Color(1f, 0.7f, 0.9f);
                    }
                    var lamp = new GameObject("Footlights", typeof(Light)); lamp.transform.SetParent(_root, false);
                    lamp.transform.localPosition = new Vector3(0f, 0.4f, -1.8f);
                    var ll = lamp.GetComponent<Light>(); ll.type = LightType.Point; ll.range = 6f; ll.intensity = 1.5f; ll.color = new Color(1f, 0.8f, 0.45f);
                }
                // The primitive platform and curtain are created in both cases but stay inactive
                // when the tent model exists.
                var stageMat = Materials.Colored(m.Id == "mash" ? new Color(0.55f, 0.3f, 0.6f) : new Color(0.42f, 0.28f, 0.2f), false);
                var platform = GameObject.CreatePrimitive(PrimitiveType.Cube); Destroy(platform.GetComponent<Collider>());
                platform.transform.SetParent(_root, false);
                if (stage != null) platform.SetActive(false); // o modelo das cortinas já traz o tablado
                platform.transform.localScale = new Vector3(span, 0.4f, 4.2f);
                platform.transform.localPosition = new Vector3(0f, -0.2f, 0.6f);
                platform.GetComponent<Renderer>().material = stageMat;
                // cortina de fundo
                var back = GameObject.CreatePrimitive(PrimitiveType.Cube); Destroy(back.GetComponent<Collider>());
                back.transform.SetParent(_root, false);
                if (stage != null) back.SetActive(false);
                back.transform.localScale = new Vector3(span + 2f, 6f, 0.3f);
                back.transform.localPosition = new Vector3(0f, 2.8f, 3.2f);
                back.GetComponent<Renderer>().material = Materials.Colored(m.Id == "mash" ? new Color(0.2f, 0.12f, 0.3f) : new Color(0.25f, 0.16f, 0.12f), false);
                // luzinhas do palco
                int lamps = n;
                // Places lamps + 1 lanterns evenly from 0.5 inside each edge of the span; four
                // actors give x = -4.9 to 4.9 in steps of 2.45.
                if (stage == null) for (int i = 0; i <= lamps; i++)
                {
                    var pos = new Vector3(-span / 2f + 0.5f + i * (span - 1f) / lamps, 0f, 2.6f);
                    Props.Spawn("lantern", _root, pos, 0.9f, 180f);
                }

                if (m.Id == "quickdraw")
                {
                    // Quickdraw's "!" cue is a bold TextMesh using the built-in font, facing the
                    // camera through Billboard. It starts hidden, and Apply shows it only while
                    // the server flags the signal during play.
                    _signal = new GameObject("Signal");
                    _signal.transform.SetParent(_root, false);
                    _signal.transform.localPosition = new Vector3(0f, 4.2f, 0.5f);
                    var tm = _signal.AddComponent<TextMesh>();
                    tm.text = "!"; tm.fontSize = 200; tm.characterSize = 0.08f; tm.anchor = TextAnchor.MiddleCenter;
                    tm.fontStyle = FontStyle.Bold; tm.color = new Color(1f, 0.25f, 0.2f);
                    var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                    if (font != null) { tm.font = font; _signal.GetComponent<Renderer>().material = font.material; }
                    _signal.AddComponent<Billboard>();
                    _signal.SetActive(false);
                }
            }

            // luz de cena do palco
            var lightGo = new GameObject("StageLight", typeof(Light)); lightGo.transform.SetParent(_root, false);
            lightGo.transform.localPosition = new Vector3(0f, 8f, -4f);
            var stageLight = lightGo.GetComponent<Light>(); stageLight.type = LightType.Point; stageLight.range = 30f; stageLight.intensity = 2.2f; stageLight.color = new Color(1f, 0.92f, 0.8f);

            // atores
            foreach (var kv in m.Actors)
            {
                // A player missing from the game snapshot, or a null snapshot, falls back to the first
                // monster and to the raw id as the label.
                var info = snapshot?.Players.FirstOrDefault(x => x.Id == kv.Key);
                // Missing player info gives the first monster in Monsters.All; the view is spawned
                // at the server position and yaw, so it does not slide in from the origin.
                string mid = info != null ? info.Monster : Monsters.All[0].Id;
                var a = new Actor();
                var pos0 = new Vector3(kv.Value.X, 0f, kv.Value.Z);
                a.View = MonsterActor.Spawn(mid, _root, pos0, 0.85f);
                if (a.View != null) a.View.transform.localRotation = Quaternion.Euler(0f, kv.Value.Yaw, 0f);
                a.Target = pos0; a.Yaw = kv.Value.Yaw;
                a.Color = a.View != null ? a.View.Color : Color.white;
                if (a.View != null)
                {
                    a.View.SetLabel(info != null ? info.Name : kv.Key, kv.Key == _myId ? new Color(1f, 0.92f, 0.3f) : Color.white, 1.85f);
                    a.View.Idle();
                    if (kv.Key == _myId)
                    {
                        // The local player's ring is parented to its monster view, so it follows
                        // the view without any per-frame update.
                        a.Ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder); Destroy(a.Ring.GetComponent<Collider>());
                        a.Ring.transform.SetParent(a.View.transform, false);
                        a.Ring.transform.localScale = new Vector3(1.3f, 0.02f, 1.3f);
                        a.Ring.transform.localPosition = new Vector3(0f, 0.02f, 0f);
                        a.Ring.GetComponent<Renderer>().material = Materials.Colored(new Color(1f, 0.9f, 0.3f), true);
                    }
                }
                if (m.Id == "mash") a.Balloon = MakeBalloon(a, pos0);
                _actors[kv.Key] = a;
            }

            // camera de cena do minigame
            _cam = new GameObject("StageCamera").transform; _cam.SetParent(_root, false);
            // Movement cameras sit behind and above the centre in proportion to the radius, so the
            // arena fills the view at any size. At r = 7 the normal view is at (0, 10.85, -10.15)
            // tilted 47°, and crumble is higher and steeper.
            if (mover)
            {
                bool isCrumble = m.Id == "crumble"; // visão mais alta e inclinada sobre o poço
                _cam.localPosition = isCrumble ? new Vector3(0f, radius * 1.95f, -radius * 1.75f) : new Vector3(0f, radius * 1.55f, -radius * 1.45f);
                _cam.localRotation = Quaternion.Euler(isCrumble ? 50f : 47f, 0f, 0f);
            }
            else
            {
                // Theatre camera backs away as the cast grows: four actors give a distance of 4.5
                // + 4 × 1.15 = 9.1 and a height of 3.2.
                int n = Mathf.Max(2, m.Actors.Count);
                float span = 4.5f + n * 1.15f;
                _cam.localPosition = new Vector3(0f, 2.6f + n * 0.15f, -span);
                _cam.localRotation = Quaternion.Euler(14f, 0f, 0f);
            }
            // foca a câmera no palco
            if (_game != null && _game.Camera != null) { _game.Camera.Anchor = _cam; _game.Camera.SnapToAnchor(); }
        }

        /// <summary>
        /// Builds a grey nozzle in front of the actor and a sphere of the actor's colour above it
        /// with a string. The cord is a child of the sphere and scales with it, while the nozzle is
        /// a separate child of the root and stays behind when the balloon pops.
        /// </summary>
        private GameObject MakeBalloon(Actor a, Vector3 pos)
        {
            var tip = GameObject.CreatePrimitive(PrimitiveType.Cylinder); Destroy(tip.GetComponent<Collider>());
            tip.transform.SetParent(_root, false);
            tip.transform.localPosition = pos + new Vector3(0f, 0.35f, -0.75f);
            tip.transform.localScale = new Vector3(0.22f, 0.35f, 0.22f);
            tip.GetComponent<Renderer>().material = Materials.Colored(new Color(0.75f, 0.75f, 0.8f), false);
            var b = GameObject.CreatePrimitive(PrimitiveType.Sphere); Destroy(b.GetComponent<Collider>());
            b.transform.SetParent(_root, false);
            b.transform.localPosition = pos + new Vector3(0f, 2.3f, -0.9f);
            b.transform.localScale = Vector3.one * 0.25f;
            b.GetComponent<Renderer>().material = Materials.Colored(a.Color, false);
            // cordinha
            var cord = GameObject.CreatePrimitive(PrimitiveType.Cylinder); Destroy(cord.GetComponent<Collider>());
            cord.transform.SetParent(b.transform, false);
            cord.transform.localPosition = new Vector3(0f, -2.2f, 0f); cord.transform.localScale = new Vector3(0.08f, 2f, 0.08f);
            cord.GetComponent<Renderer>().material = Materials.Colored(new Color(0.2f, 0.2f, 0.25f), false);
            return b; // raiz do balão (escala com o progresso); some ao estourar
        }

        // ---------------------------------------------------------------
        // Aplicar estado do Server
        // ---------------------------------------------------------------

        private void Apply(MinigameSnapshot m)
        {
            // Turns one snapshot into targets and effects. Positions and yaws are only stored for
            // Update to ease toward; animations restart only when their name changes; items are
            // diffed by id, and removed ones end with an effect chosen by kind.
            bool result = m.Phase == "result";
            // A null winner list counts as empty, which makes every actor play Lose in the result
            // phase.
            var winners = m.Winners ?? new List<string>();
            foreach (var kv in m.Actors)
            {
                if (!_actors.TryGetValue(kv.Key, out var a) || a.View == null) continue;
                // In bump and crumble, Value is the actor's height, so falls off the arena or into
                // the pit show. In mash, Value is balloon progress and the actor stays at ground
                // level.
                a.Target = new Vector3(kv.Value.X, (m.Id == "bump" || m.Id == "crumble") ? kv.Value.Value : 0f, kv.Value.Z);
                a.Yaw = kv.Value.Yaw;
                string anim = kv.Value.Anim ?? "Idle";
                // The result phase overrides the server's animation: winners play Win and everyone
                // else plays Lose.
                if (result) anim = winners.Contains(kv.Key) ? "Win" : "Lose";
                // Calling Play only on a change keeps a snapshot that repeats the same animation
                // from restarting it; Run falls back to Walk and everything else to Idle.
                if (anim != a.Anim)
                {
                    a.Anim = anim;
                    string idle = anim == "Run" ? "Walk" : "Idle";
                    a.View.Play(anim, (anim == "Run" || anim == "Idle") ? 0.12f : 0.06f, idle);
                }
                // balão (mash): enche conforme o server acumula o progresso; estoura no 100%
                if (a.Balloon != null)
                {
                    // Progress is clamped to 0..1 and mapped to a scale of 0.25 to 2.35; for
                    // example, 0.5 gives 1.3. Update grows the balloon toward this value.
                    float f = Mathf.Clamp01(kv.Value.Value);
                    a.BalloonScale = 0.25f + f * 2.1f;
                    // Popped makes the confetti and sound happen only once, even though later
                    // snapshots still report full progress.
                    if (f >= 1f && !a.Popped)
                    {
                        a.Popped = true;
                        a.Balloon.SetActive(false);
                        Confetti(a.Balloon.transform.position, a.Color);
                        Sfx.Play("pop", 0.7f, 0.04f, 0.03f);
                    }
                }
            }

            // When the stage has no quickdraw signal object, _signal is null and this is skipped.
            if (_signal != null) _signal.SetActive(m.Signal && m.Phase == "play");
            // Bump shrinks the arena: the model scales by radius/7 (5.6 gives 0.8), and the
            // primitive floor is set to diameter 2r with its centre at 60 % of that, keeping each
            // floor's thickness.
            if (m.Id == "bump" && _floor != null && _floorModel && m.ArenaRadius > 0f)
                _floor.localScale = Vector3.one * (m.ArenaRadius / 7f);
            else if (m.Id == "bump" && _floor != null && m.ArenaRadius > 0f)
            {
                float d = m.ArenaRadius * 2f;
                _floor.localScale = new Vector3(d, _floor.localScale.y, d);
                if (_floorInner != null) _floorInner.localScale = new Vector3(d * 0.6f, _floorInner.localScale.y, d * 0.6f);
            }

            // itens (moedas, pedras, blocos) criados/movidos/removidos conforme o server
            var seen = new HashSet<int>();
            // Items are matched by server id; a new id or a destroyed object gets a fresh object
            // from MakeItem, and every listed item gets a new target for its ItemMover.
            foreach (var it in m.Items)
            {
                seen.Add(it.Id);
                // The go == null test catches objects Unity has already destroyed while their
                // entry is still in the table.
                if (!_itemObjs.TryGetValue(it.Id, out var go) || go == null)
                {
                    go = MakeItem(it);
                    _itemObjs[it.Id] = go;
                }
                go.GetComponent<ItemMover>().Target = new Vector3(it.X, it.Y, it.Z);
                if (it.Kind != null && it.Kind.StartsWith("tile"))
                {
                    var ct = go.GetComponent<CrumbleTile>();
                    if (ct != null) ct.SetState(it.Kind);
                }
            }
            // Keys are copied to a list first because entries are removed inside the loop, and
            // changing a Dictionary while enumerating it throws.
            foreach (var id in _itemObjs.Keys.ToList())
                if (!seen.Contains(id))
                {
                    var g = _itemObjs[id];
                    if (g != null)
                    {
                        // The removal effect depends on kind: kinds starting with coin give a
                        // sound and a coin burst, rock gives dust, and kinds starting with tile
                        // give a splash. Other kinds just vanish.
                        var mv = g.GetComponent<ItemMover>();
                        if (mv != null && mv.Kind != null && mv.Kind.StartsWith("coin")) { Sfx.Play("coin", 0.35f, 0.04f, 0.03f); CoinPop.Burst(g.transform.position, 1); }
                        if (mv != null && mv.Kind == "rock") Dust(g.transform.position);
                        if (mv != null && mv.Kind != null && mv.Kind.StartsWith("tile")) Splash(g.transform.position); // afundou no pântano
                        Destroy(g);
                    }
                    _itemObjs.Remove(id);
                }
        }

        /// <summary>
        /// Creates the scene object for a server item at its server position, together with the
        /// ItemMover that Apply retargets. Tiles, rocks and everything else (treated as coins) get
        /// their own visuals, and each model has a primitive fallback when it cannot be spawned.
        /// </summary>
        private GameObject MakeItem(ItemState it)
        {
            var go = new GameObject("Item_" + it.Id);
            go.transform.SetParent(_items, false);
            go.transform.localPosition = new Vector3(it.X, it.Y, it.Z);
            var mover = go.AddComponent<ItemMover>();
            mover.Kind = it.Kind;

            if (it.Kind != null && it.Kind.StartsWith("tile"))
            {
                // STOMP: cada bloco (de várias texturas diferentes) cai quando é pisado
                var boards = new[] { "crumble_tile", "crumble_tile_eye", "crumble_tile", "crumble_tile_bone", "crumble_tile_split" };
                // The id picks the board texture and a yaw in 90° steps, so a tile looks the same
                // across rebuilds. For example, id 1 gives index 10 % 5 = 0 and 90°, and id 0
                // gives index 3, the bone tile, at 0°. If the chosen board fails, the plain tile
                // is tried, then a cube.
                var which = boards[((it.Id * 7) + 3) % boards.Length];
                var slab = Props.Spawn(which, go.transform, Vector3.zero, 1f, (it.Id * 90) % 360) ?? Props.Spawn("crumble_tile", go.transform, Vector3.zero, 1f, (it.Id * 90) % 360);
                if (slab == null)
                {
                    slab = GameObject.CreatePrimitive(PrimitiveType.Cube); Destroy(slab.GetComponent<Collider>());
                    slab.transform.SetParent(go.transform, false);
                    slab.transform.localScale = new Vector3(1.62f, 0.6f, 1.62f);
                    slab.transform.localPosition = new Vector3(0f, -0.3f, 0f);
                    slab.GetComponent<Renderer>().material = Materials.Colored(new Color(0.48f, 0.45f, 0.55f), false);
                }
                go.AddComponent<CrumbleTile>().Slab = slab.transform;
                return go;
            }
            // Rocks tumble with a random spin. Their danger shadow is parented to _items rather
            // than to the rock and handed to the mover as Shadow.
            if (it.Kind == "rock")
            {
                var mdl = Props.Spawn("rock", go.transform, Vector3.zero, 1.25f, UnityEngine.Random.Range(0f, 360f));
                if (mdl == null)
                {
                    var body = GameObject.CreatePrimitive(PrimitiveType.Sphere); Destroy(body.GetComponent<Collider>());
                    body.transform.SetParent(go.transform, false);
                    body.GetComponent<Renderer>().material = Materials.Colored(new Color(0.45f, 0.42f, 0.4f), false);
                }
                mover.Spin = new Vector3(UnityEngine.Random.Range(-200f, 200f), UnityEngine.Random.Range(-200f, 200f), 0f);
                // sombrinha de perigo no chão
                var shadow = GameObject.CreatePrimitive(PrimitiveType.Cylinder); Destroy(shadow.GetComponent<Collider>());
                shadow.transform.SetParent(_items, false);
                shadow.GetComponent<Renderer>().material = Materials.Colored(new Color(0.05f, 0.02f, 0.05f), false);
                mover.Shadow = shadow.transform;
            }
            else
            {
                // moeda: modelo "coin"; sem modelo, um disco dourado
                if (Props.Spawn("coin", go.transform, new Vector3(0f, 0.45f, 0f), it.Kind == "coin_big" ? 0.95f : 0.55f) == null)
                {
                    // Fallback gold disc used when the coin model is missing, turned 90° so it
                    // stands upright; coin_big only changes the model scale.
                    var disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder); Destroy(disc.GetComponent<Collider>());
                    disc.transform.SetParent(go.transform, false);
                    disc.transform.localPosition = new Vector3(0f, 0.55f, 0f);
                    disc.transform.localScale = new Vector3(0.5f, 0.05f, 0.5f);
                    disc.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    disc.GetComponent<Renderer>().material = Materials.Colored(new Color(1f, 0.75f, 0.1f), true);
                }
                // Coins turn at 180° per second around Y and bob by 0.12.
                mover.Spin = new Vector3(0f, 180f, 0f);
                mover.Bob = 0.12f;
            }
            return go;
        }

        /// <summary>
        /// Bursts 18 quads from the popped balloon, alternating the actor's colour with gold, and
        /// gives each a random velocity with an upward bias and a 1.4 s life in Debris.
        /// </summary>
        private void Confetti(Vector3 at, Color c)
        {
            const int count = 18;
            for (int i = 0; i < count; i++)
            {
                var bits = GameObject.CreatePrimitive(PrimitiveType.Quad); Destroy(bits.GetComponent<Collider>());
                bits.transform.position = at; bits.transform.localScale = Vector3.one * 0.18f;
                bits.GetComponent<Renderer>().material = Materials.Colored(i % 2 == 0 ? c : new Color(1f, 0.9f, 0.3f), false);
                var d = bits.AddComponent<Debris>();
                d.Velocity = UnityEngine.Random.insideUnitSphere * 5f + Vector3.up * 3f;
                d.Life = 1.4f;
            }
        }

        /// <summary>
        /// Splashes twelve glowing green spheres upward from just above the water (y = -2), spread
        /// evenly in every horizontal direction.
        /// </summary>
        private void Splash(Vector3 at)
        {
            Sfx.Play("pop", 0.5f, 0.04f, 0.03f);
            const int count = 12;
            for (int i = 0; i < count; i++)
            {
                var bits = GameObject.CreatePrimitive(PrimitiveType.Sphere); Destroy(bits.GetComponent<Collider>());
                bits.transform.position = new Vector3(at.x, -2f, at.z); bits.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.2f, 0.4f);
                bits.GetComponent<Renderer>().material = Materials.Colored(new Color(0.35f, 1f, 0.45f), true);
                var d = bits.AddComponent<Debris>();
                var dir = UnityEngine.Random.insideUnitCircle.normalized;
                d.Velocity = new Vector3(dir.x * 2.5f, UnityEngine.Random.Range(3.5f, 6f), dir.y * 2.5f);
                d.Life = 0.9f;
            }
        }

        /// <summary>
        /// Dust for a rock that disappeared: eight spheres at ground height thrown outward at 3
        /// units per second with a small rise, living 0.6 s.
        /// </summary>
        private void Dust(Vector3 at)
        {
            const int count = 8;
            for (int i = 0; i < count; i++)
            {
                var bits = GameObject.CreatePrimitive(PrimitiveType.Sphere); Destroy(bits.GetComponent<Collider>());
                bits.transform.position = new Vector3(at.x, 0.2f, at.z);
                bits.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.25f, 0.45f);
                bits.GetComponent<Renderer>().material = Materials.Colored(new Color(0.6f, 0.55f, 0.5f), false);
                var d = bits.AddComponent<Debris>();
                var dir = UnityEngine.Random.insideUnitCircle.normalized;
                d.Velocity = new Vector3(dir.x, 0.6f, dir.y) * 3f;
                d.Life = 0.6f;
            }
        }

        /// <summary>
        /// Only with -noui: on activation, disables every enabled root canvas once and remembers
        /// them, then re-enables exactly those after the stage goes inactive.
        /// </summary>
        private void LateUpdate()
        {
            if (!NoUiCapture) return;
            if (Active && _hidden.Count == 0)
            {
                foreach (var cv in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                    if (cv.enabled && cv.isRootCanvas) { cv.enabled = false; _hidden.Add(cv); }
            }
            else if (!Active && _hidden.Count > 0)
            {
                foreach (var cv in _hidden) if (cv != null) cv.enabled = true;
                _hidden.Clear();
            }
        }

        /// <summary>
        /// Runs every frame while active: eases views toward their server targets, then either
        /// reads input or sends a zero move so the throttle in SendMove settles at rest.
        /// </summary>
        private void Update()
        {
            if (!Active) return;

            // locomoção visual contínua (cliente -> ator), independente do update server-side
            foreach (var a in _actors.Values)
            {
                if (a.View == null) continue;
                var t = a.View.transform;
                // The factors 14 and 12 per second make the motion exponential smoothing; at 60
                // fps each frame covers about 23 % of the remaining gap. The clamp keeps a long
                // frame from overshooting.
                t.localPosition = Vector3.Lerp(t.localPosition, a.Target, Mathf.Clamp01(Time.deltaTime * 14f));
                t.localRotation = Quaternion.Slerp(t.localRotation, Quaternion.Euler(0f, a.Yaw, 0f), Mathf.Clamp01(Time.deltaTime * 12f));
                if (a.Balloon != null && a.Balloon.activeSelf)
                {
                    // The balloon grows toward BalloonScale, is slightly taller than wide, and
                    // rises as it grows. The sine bob uses the actor's x as a phase, so balloons
                    // do not move in step.
                    float s = Mathf.Lerp(a.Balloon.transform.localScale.x, a.BalloonScale, Mathf.Clamp01(Time.deltaTime * 12f));
                    a.Balloon.transform.localScale = new Vector3(s, s * 1.12f, s);
                    var bp = a.Balloon.transform.localPosition; bp.y = 2f + s * 0.55f + Mathf.Sin(Time.time * 2f + a.Target.x) * 0.05f; a.Balloon.transform.localPosition = bp;
                }
            }

            // input só nos minijogos com movimento (dodge / coins / bump / crumble)
            if (_last != null && _last.Phase == "play" && UsesMovement(_last.Id))
                ReadMoveInput();
            else
                SendMove(Vector2.zero);
        }

        /// <summary>
        /// Builds a move vector from WASD or the arrows, then lets the gamepad override it: the
        /// left stick wins past a deadzone of 0.2, and a pressed d-pad wins over the stick.
        /// </summary>
        private void ReadMoveInput()
        {
            var v = Vector2.zero;
            var kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) v.x -= 1f;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) v.x += 1f;
                if (kb.wKey.isPressed || kb.upArrowKey.isPressed) v.y += 1f;
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed) v.y -= 1f;
            }
            var gp = Gamepad.current;
            if (gp != null)
            {
                var st = gp.leftStick.ReadValue();
                if (st.sqrMagnitude > 0.04f) v = st;
                var dp = gp.dpad.ReadValue();
                if (dp.sqrMagnitude > 0.1f) v = dp;
            }
            // Only vectors longer than 1 are normalised, so a keyboard diagonal (1, 1) becomes
            // about (0.707, 0.707) while partial stick tilts keep their size.
            if (v.sqrMagnitude > 1f) v.Normalize();
            SendMove(v);
        }

        /// <summary>
        /// Throttles move messages. Unchanged non-zero input is resent about every 0.066 s,
        /// unchanged zero is not repeated, and a jump of 0.5 or more goes out at once. A change
        /// between 0.1 and 0.5 waits for the timer; for example, (1,0) to (0.8,0.2) has squared
        /// difference 0.08 and waits.
        /// </summary>
        private void SendMove(Vector2 v, bool force = false)
        {
            // The timer runs down on every call, whether or not anything is sent, which is why
            // Update calls this each frame even when idle.
            _sendTimer -= Time.deltaTime;
            bool changed = (v - _lastSent).sqrMagnitude > 0.01f;
            // Skips when not forced, the input has not changed, and either the timer is still
            // running or the vector is zero.
            if (!force && !changed && (_sendTimer > 0 || v == Vector2.zero)) return;
            // Skips a small change while the timer is still running, so a sudden large change is
            // not held back.
            if (!force && _sendTimer > 0 && changed && (v - _lastSent).sqrMagnitude < 0.25f) return;
            _sendTimer = 0.066f;
            // _lastSent is updated even when the network is down, so a reconnect does not by
            // itself resend the last vector.
            _lastSent = v;
            // Messages go out only while connected, and only while the stage is active, except for
            // the forced final zero from Hide.
            if (_game != null && _game.Net != null && _game.Net.Connected && (Active || force))
                _game.Net.Send("minigame_input", new MinigameInputPayload { Action = "move", X = v.x, Y = v.y });
        }

        /// <summary>
        /// Per-player view state: Target and Yaw come from the server and are eased toward in
        /// Update. Anim holds the last played animation name, Balloon, BalloonScale and Popped
        /// belong only to mash, and Ring exists only for the local player.
        /// </summary>
        private sealed class Actor
        {
            public MonsterActor View;
            public Vector3 Target;
            public float Yaw;
            public string Anim = "Idle";
            public GameObject Balloon;   // balão (mash)
            public float BalloonScale;
            public bool Popped;
            public Color Color;
            public GameObject Ring;
        }
    }
}
