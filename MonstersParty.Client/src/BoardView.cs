/*
 * Builds the playable board scene from a BoardDefinition and answers later placement queries
 * against it. Build clears any previous board, then adds a primitive ground and plank connectors
 * (only when no themed swamp backdrop loaded), one tile per space with type-based decorations and
 * click markers, plain scenery, a spinning star and the dice. The tile transforms are kept by
 * space id and the pawns by player id, so TilePosition, PawnPosition, SetStar and HighlightOptions
 * only give meaningful results after Build has run. Spinner animates rotation and a vertical bob
 * around a cached base height, and Materials caches one base material and hands out fresh coloured
 * copies of it.
 */
using System.Collections.Generic;
using MonstersParty.Shared;
using UnityEngine;

namespace MonstersParty.Client
{
    /// <summary>
    /// Visual board: a swamp ground plane, one tile per space (colored by type),
    /// connectors between linked tiles, a star marker and pawns.
    /// Built at runtime from a BoardDefinition.
    /// </summary>
    public sealed class BoardView : MonoBehaviour
    {
        public BoardDefinition Board { get; private set; }
        /// <summary>
        /// Null until Build has run BuildStar; SetStar checks for this.
        /// </summary>
        public Transform StarMarker { get; private set; }

        /// <summary>
        /// Tile root transforms keyed by space id, filled in BuildTiles; every lookup falls back to
        /// null or Vector3.zero for an unknown id.
        /// </summary>
        readonly Dictionary<int, Transform> _tiles = new Dictionary<int, Transform>();
        /// <summary>
        /// Renderer per space id; the entry can be null when a loaded prop has no renderer in its
        /// hierarchy.
        /// </summary>
        readonly Dictionary<int, Renderer>  _tileRenderers = new Dictionary<int, Renderer>();
        /// <summary>
        /// Pawn views keyed by player id; EnsurePawn creates at most one per id.
        /// </summary>
        readonly Dictionary<string, PawnView> _pawns = new Dictionary<string, PawnView>();
        /// <summary>
        /// Highlight rings created by HighlightOptions; ClearHighlights destroys them along with
        /// their materials.
        /// </summary>
        readonly List<GameObject> _highlights = new List<GameObject>();
        Material _baseMat;

        public const float TileRadius = 0.9f;
        public const float StepSeconds = 0.28f;

        /// <summary>
        /// Space-type colour used for the primitive tile material, the prop tint and the emissive
        /// lift; any other type is gray.
        /// </summary>
        public static Color TypeColor(SpaceType t) => t switch
        {
            SpaceType.Start        => new Color(0.95f, 0.95f, 0.95f),
            SpaceType.Blue         => new Color(0.20f, 0.45f, 0.95f),
            SpaceType.Red          => new Color(0.90f, 0.20f, 0.20f),
            SpaceType.Event        => new Color(0.30f, 0.80f, 0.35f),
            SpaceType.Chance       => new Color(0.95f, 0.75f, 0.15f),
            SpaceType.Boss         => new Color(0.25f, 0.08f, 0.35f),
            SpaceType.Bank         => new Color(0.95f, 0.55f, 0.15f),
            SpaceType.Star         => new Color(1.00f, 0.95f, 0.45f),
            SpaceType.Lever        => new Color(0.35f, 1.00f, 0.70f),
            SpaceType.Shop         => new Color(0.75f, 0.35f, 1.00f),
            _                      => Color.gray,
        };

        /// <summary>
        /// Display label for a space type; any type not listed falls back to the enum name.
        /// </summary>
        public static string TypeLabel(SpaceType t) => t switch
        {
            SpaceType.Start        => "Início",
            SpaceType.Blue         => "Azul (+3)",
            SpaceType.Red          => "Vermelha (−3)",
            SpaceType.Event        => "Evento",
            SpaceType.Chance       => "Sorte",
            SpaceType.Boss         => "Chefe",
            SpaceType.Bank         => "Banco",
            SpaceType.Star         => "Estrela",
            SpaceType.Lever        => "Alavanca (ponte)",
            SpaceType.Shop         => "Loja do Corvo",
            _                      => t.ToString(),
        };

        /// <summary>
        /// Themed must be decided before BuildTiles, because tiles only get a GlowPulse when a
        /// themed board exists.
        /// </summary>
        public void Build(BoardDefinition board)
        {
            // Clearing first keeps a rebuild from stacking a second board on top of the old
            // children and stale map entries.
            Clear();
            Board = board;

            _baseMat = Materials.Base();
            // Themed stays null for any board id other than "swamp" or when the themed assets are
            // unavailable, which selects the primitive ground and scenery.
            Themed = board.Id == "swamp" && ThemedBoard.Available
                ? ThemedBoard.Build(transform) : null;

            if (Themed == null)
            {
                BuildPlainGround(board);
            }

            // Tiles: the tile prop where loaded, else a colour-coded cylinder.
            BuildTiles(board);

            if (Themed == null)
            {
                BuildPlainScenery();
            }

            // The star starts above the board origin; SetStar moves it onto a space later.
            BuildStar();

            // The dice.
            Dice = DiceView.Create(transform);
        }

        /// <summary>The swamp GLB framing the board when it loaded.</summary>
        public ThemedBoard Themed { get; private set; }

        /// <summary>Fallback board built from primitives.</summary>
        private void BuildPlainGround(BoardDefinition board)
        {
            // Ground plane under the tiles + the swamp backdrop.
            var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.name = "Ground";
            ground.transform.SetParent(transform, false);
            ground.transform.localScale = new Vector3(5f, 1f, 4f);
            ground.transform.localPosition = new Vector3(0f, -0.25f, 0f);
            // Each call to Materials.Colored creates its own material, so this ground colour
            // affects nothing else.
            ground.GetComponent<Renderer>().material = Materials.Colored(new Color(0.14f, 0.22f, 0.16f));

            var swamp = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            swamp.name = "Swamp";
            swamp.transform.SetParent(transform, false);
            swamp.transform.localScale = new Vector3(26f, 0.02f, 18f);
            swamp.transform.localPosition = new Vector3(0f, -0.20f, 0f);
            swamp.GetComponent<Renderer>().material = Materials.Colored(new Color(0.10f, 0.30f, 0.28f));
            // With its collider gone, the thin swamp disc can't catch ray hits meant for the
            // tiles.
            Object.Destroy(swamp.GetComponent<Collider>());

            // Connectors: a plank between every linked space so the board reads as a path.
            foreach (var sp in board.Spaces)
            foreach (var nx in sp.Next)
            {
                // One plank per directed link, so two spaces that list each other in Next get two
                // overlapping planks.
                Link(sp, board.Get(nx));
            }
        }

        /// <summary>One tile per space — the tile prop where it loaded, else a colour-coded
        /// cylinder. Both get a SpaceMarker and the "Space_" + id name.</summary>
        private void BuildTiles(BoardDefinition board)
        {
            foreach (var sp in board.Spaces)
            {
                // Y comes from the space itself; the tile sits at the space's height.
                var pos = new Vector3(sp.X, sp.Y, sp.Z);
                // Yaw varies per tile so props don't all face the same way: id 5 gives 185°, id 10
                // gives 370 % 360 = 10°.
                var tileGo = Props.Spawn("tile", transform, pos, TileRadius,
                                         (sp.Id * 37) % 360, collider: true);

                Renderer rend;
                // A null result means the tile prop isn't loaded, which selects the cylinder
                // fallback.
                if (tileGo != null)
                {
                    Props.Tint(tileGo, "Tile", TypeColor(sp.Type));   // blob colour = the event type
                    // The first renderer in the prop's hierarchy, which may be null.
                    rend = tileGo.GetComponentInChildren<Renderer>();
                }
                else
                {
                    // Tile prop didn't load — keep the colour-coded cylinder so space
                    // types stay distinguishable.
                    tileGo = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    tileGo.transform.SetParent(transform, false);
                    tileGo.transform.localPosition = pos;
                    // A unit cylinder scaled to 1.8 wide, i.e. twice TileRadius, and 0.24 tall.
                    tileGo.transform.localScale = new Vector3(1.8f, 0.12f, 1.8f);
                    rend = tileGo.GetComponent<Renderer>();
                    rend.material = Materials.Colored(TypeColor(sp.Type));
                }
                tileGo.name = "Space_" + sp.Id;
                // A duplicate space id overwrites the earlier entry in both maps.
                _tiles[sp.Id] = tileGo.transform;
                _tileRenderers[sp.Id] = rend;

                // Click-the-tile-to-move target (applies to both the prop and primitive).
                foreach (var col in tileGo.GetComponentsInChildren<Collider>())
                {
                    // Every collider in the tile gets a marker, so a ray hit on any part of the
                    // prop reports the space id.
                    col.gameObject.AddComponent<SpaceMarker>().SpaceId = sp.Id;
                }
                // Guarantees a marker on the root even when the colliders live only on children;
                // the cylinder's root collider already got one in the loop.
                if (tileGo.GetComponent<SpaceMarker>() == null)
                {
                    tileGo.AddComponent<SpaceMarker>().SpaceId = sp.Id;
                }

                // Outward direction from the middle of the board, for type decorations.
                var outward = new Vector3(sp.X / 16f, 0f, sp.Z / 11f).normalized * 1.9f;

                switch (sp.Type)
                {
                    case SpaceType.Boss:
                        // The boss statue uses a fixed offset 2.6 toward −Z, not the outward
                        // direction.
                        Prop("boss_statue", pos + new Vector3(0, 0f, -2.6f), 0.7f, 0f);
                        break;
                    case SpaceType.Bank:
                        // Yaw(outward) turns the chest to face along the outward direction from
                        // the board centre.
                        Prop("chest", pos + outward, 0.8f, Yaw(outward));
                        break;
                    case SpaceType.Chance:
                        Prop("wheel", pos + outward, 0.8f, Yaw(outward));
                        break;
                    case SpaceType.Shop:
                        // The Crow's shop: a chest by the tile plus the crow sprite.
                        Prop("chest", pos + outward, 0.9f, Yaw(outward));
                        // The crow is skipped when its sprite can't be found; the chest is still
                        // placed.
                        var crow = UiKit.Sprite("shop_crow");
                        if (crow != null)
                        {
                            var cgo = new GameObject("ShopCrow", typeof(SpriteRenderer));
                            cgo.transform.SetParent(transform, false);
                            cgo.transform.localPosition = pos + outward + Vector3.up * 1.6f;
                            cgo.transform.localScale = Vector3.one * 2.4f;
                            cgo.GetComponent<SpriteRenderer>().sprite = crow;
                            cgo.AddComponent<Billboard>();
                            var bob = cgo.AddComponent<Spinner>();
                            // Speed 0 means the crow only bobs and never spins; Billboard handles
                            // facing.
                            bob.Speed = 0f;
                            bob.Bob = 0.12f;
                        }
                        break;
                    case SpaceType.Event:
                        // The crystal floats 1.2 above the tile and spins at 60°/s while bobbing.
                        var crystal = Prop("crystal", pos + Vector3.up * 1.2f, 0.9f, 0f);
                        if (crystal != null)
                        {
                            var spin = crystal.AddComponent<Spinner>();
                            spin.Speed = 60f;
                            spin.Bob = 0.2f;
                        }
                        break;
                    case SpaceType.Start:
                        // Two lanterns flank the start tile, 0.8 either side along X.
                        Prop("lantern", pos + outward + new Vector3(0.8f, 0, 0), 0.8f, 0f);
                        Prop("lantern", pos + outward - new Vector3(0.8f, 0, 0), 0.8f, 0f);
                        break;
                }

                // Boss decoration when the tile has no renderer at all.
                if (sp.Type == SpaceType.Boss && tileGo.GetComponent<Renderer>() == null && rend == null)
                    Decor(tileGo.transform, PrimitiveType.Cube, new Color(0.5f, 0.1f, 0.6f), 1.1f);

                // Blue and red spaces are left without the emissive lift; only materials named
                // Tile, not Tile_Rim, are tinted.
                if (sp.Type != SpaceType.Blue && sp.Type != SpaceType.Red && rend != null)
                {
                    // Lift the type colour just enough to pop, but KEEP the prop's own texture —
                    // this is what gives every space a unique look.
                    foreach (var m in rend.materials)
                    {
                        // rend.materials hands back this renderer's own material instances, so
                        // changing their emission affects this tile only.
                        if (m.name.StartsWith("Tile") && !m.name.StartsWith("Tile_Rim"))
                        {
                            m.EnableKeyword("_EMISSION");
                            // Example for an Event space: (0.30, 0.80, 0.35) × 0.45 gives an
                            // emission of about (0.135, 0.36, 0.16).
                            m.SetColor("_EmissionColor", TypeColor(sp.Type) * 0.45f);
                        }
                    }
                    // The pulsing glow is added only on the themed board.
                    if (Themed != null) tileGo.AddComponent<GlowPulse>().Speed = 2.5f;
                }
            }
        }

        /// <summary>Scenery for the plain (non-themed) board.</summary>
        void BuildPlainScenery()
        {
            // Fixed plain-board scenery at hand-placed coordinates; each tuple below is x, z,
            // scale and yaw.
            Prop("mansion", new Vector3(4.5f, 0,-21f), 1f, 180f);
            foreach (var (x, z, s, r) in new[]
            {
                (-21f, 8f, 1.1f, 0f), (-23f, -3f, 0.9f, 40f), (-18f, 14f, 1f, 80f),
                ( 20f, 9f, 1.2f, 20f), (23f, -1f, 0.9f, 140f), ( 16f, 15f, 1f, 200f),
                ( -8f, 16.5f, 0.9f, 60f), (  6f, 16f, 1.1f, 10f),
                (-13f, -15f, 1f, 90f), (-20f, -11f, 0.8f, 0f),
            })
            {
                // Tree kind comes from (x + z) % 2 on floats: (−18, 14) sums to −4 and gives
                // "tree", while (−21, 8) gives −13 % 2 = −1 and so "dead_tree".
                Prop((x + z) % 2 == 0 ? "tree" : "dead_tree", new Vector3(x, 0,z), s, r);
            }
            foreach (var (x, z, r) in new[]
            {
                (3f, 2f, 15f), (6f, -1f, -30f), (1f, -4f, 60f), (-3f, 1.5f, 0f), (8.5f, 3.5f, 100f),
            })
            {
                Prop("gravestone", new Vector3(x, 0,z), 0.8f, r);
            }
            foreach (var (x, z, s) in new[]
            {
                (-6f, -5f, 1.2f), (10f, 7f, 0.9f), (-19f, 2f, 1.4f), (14f, -14f, 1f), (-3f, -8f, 0.7f),
            })
            {
                // Rock yaw is derived from x, e.g. −6 × 13 = −78°.
                Prop("rock", new Vector3(x, 0,z), s, x * 13f % 360);
            }
            foreach (var (x, z) in new[] { (-9f, -2f), (12f, 1f), (-14f, 6f), })
            {
                // Yaw is x × 7, e.g. −9 gives −63°.
                Prop("dead_tree", new Vector3(x, 0,z), 0.8f, x * 7f);
            }
        }

        void BuildStar()
        {
            // The pivot carries the prop, the light and the Spinner, and it becomes StarMarker, so
            // moving or spinning it moves everything at once.
            var pivot = new GameObject("Star");
            pivot.transform.SetParent(transform, false);

            // The 'star' prop. Fall back to a gold sphere if it isn't loaded.
            var prop = Props.Spawn("star", pivot.transform, new Vector3(0, -0.5f, 0),
                                   0.8f, 0f, collider: false);
            if (prop == null)
            {
                var m = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                m.transform.SetParent(pivot.transform, false);
                m.transform.localScale = Vector3.one * 1.1f;
                m.GetComponent<Renderer>().material = Materials.Colored(new Color(1f, 0.9f, 0.2f), true);
                // The fallback sphere loses its collider for the same reason as the prop.
                Object.Destroy(m.GetComponent<Collider>());
            }
            else
            {
                // Re-dye the star's plates gold so it's unmistakable among the tiles.
                foreach (var rend in prop.GetComponentsInChildren<Renderer>())
                {
                    foreach (var mat in rend.materials)
                    {
                        // Sets the base colour and a bright gold emission on every material of
                        // every child renderer.
                        mat.SetColor("_BaseColor", new Color(1f, 0.86f, 0.30f));
                        mat.EnableKeyword("_EMISSION");
                        mat.SetColor("_EmissionColor", new Color(1f, 0.75f, 0.20f) * 2.6f);
                    }
                }
                prop.AddComponent<GlowPulse>().Speed = 3f;
            }

            // Light it from above.
            var lightGo = new GameObject("StarLight", typeof(Light));
            lightGo.transform.SetParent(pivot.transform, false);
            lightGo.transform.localPosition = new Vector3(0, 1.1f, 0);
            var l = lightGo.GetComponent<Light>();
            l.type = LightType.Point;
            l.range = 7f;
            l.intensity = 3f;
            l.color = new Color(1f, 0.8f, 0.35f);

            // Spins at 90°/s and bobs by 0.3 around the height it has on its first Update.
            var spin = pivot.AddComponent<Spinner>();
            spin.Speed = 90f;
            spin.Bob = 0.3f;
            StarMarker = pivot.transform;
            // Placed 2.2 above the board origin until SetStar moves it.
            StarMarker.localPosition = new Vector3(0, 2.2f, 0);
        }

        /// <summary>
        /// Set by Build.
        /// </summary>
        public DiceView Dice { get; private set; }

        /// <summary>
        /// Decorations are spawned without colliders so they never take tile taps; returns null
        /// when the prop isn't available.
        /// </summary>
        GameObject Prop(string name, Vector3 pos, float scale, float yaw)
        {
            return Props.Spawn(name, transform, pos, scale, yaw, collider: false);
        }

        static float Yaw(Vector3 dir)
        {
            // Angle from +Z toward +X, matching a Y-axis rotation: (1, 0, 0) gives 90° and (0, 0,
            // −1) gives 180°.
            return Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        }

        void Link(BoardSpace a, BoardSpace b)
        {
            // Both ends sit at y −0.05, just under the tiles, and ignore the spaces' own heights.
            var from = new Vector3(a.X, -0.05f, a.Z);
            var to = new Vector3(b.X, -0.05f, b.Z);
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "Link_" + a.Id + "_" + b.Id;
            go.transform.SetParent(transform, false);
            go.transform.localPosition = (from + to) * 0.5f;
            // LookRotation points the cube's local Z along the link and the Z scale equals the
            // distance, so from (0, 0) to (3, 4) the plank is 5 long and centred at (1.5, 2).
            go.transform.localRotation = Quaternion.LookRotation(to - from, Vector3.up);
            go.transform.localScale = new Vector3(0.35f, 0.08f, Vector3.Distance(from, to));
            go.GetComponent<Renderer>().material = Materials.Colored(new Color(0.55f, 0.5f, 0.4f));
            Object.Destroy(go.GetComponent<Collider>());
        }

        void Decor(Transform tile, PrimitiveType type, Color color, float size)
        {
            var go = GameObject.CreatePrimitive(type);
            go.transform.SetParent(transform, false);
            // Placed 1 above and 1.4 toward −Z from the tile, parented to the board.
            go.transform.localPosition = tile.localPosition + new Vector3(0, 1.0f, -1.4f);
            go.transform.localScale = Vector3.one * size;
            go.GetComponent<Renderer>().material = Materials.Colored(color);
            Object.Destroy(go.GetComponent<Collider>());
        }

        public GameObject TileObject(int spaceId)
        {
            // Null for a space id that has no tile.
            return _tiles.TryGetValue(spaceId, out var t) ? t.gameObject : null;
        }

        public Vector3 TilePosition(int spaceId)
        {
            // World position of the tile; Vector3.zero for an unknown id.
            return _tiles.TryGetValue(spaceId, out var t) ? t.position : Vector3.zero;
        }

        public Vector3 PawnPosition(int spaceId, int slot)
        {
            var c = TilePosition(spaceId);
            // Up to eight slots, 45° apart starting at 22.5°; slots above 7 share slot 7's spot.
            // Slot 2 gives 2/8·2π + π/8 ≈ 112.5°, so the offset is about (−0.17, 0, 0.42).
            float a = Mathf.Clamp(slot, 0, 7) / 8f * Mathf.PI * 2f + Mathf.PI / 8f;
            var offset = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.45f;
            // Lifted 0.06 so the pawn sits on the tile rather than inside it.
            return c + offset + Vector3.up * 0.06f;
        }

        /// <summary>
        /// Moves the marker by world position and rebases its Spinner, so the bob centres on the
        /// new height.
        /// </summary>
        public void SetStar(int spaceId)
        {
            // Does nothing before Build has created the star.
            if (StarMarker == null) return;
            StarMarker.position = TilePosition(spaceId) + Vector3.up * 2.2f;
            // Without Rebase the Spinner would keep bobbing around the old cached height and pull
            // the star back to it on the next frame.
            StarMarker.GetComponent<Spinner>().Rebase();
        }

        public PawnView EnsurePawn(PlayerState p, int slot)
        {
            // An existing view comes back unchanged, even if a different slot is passed.
            if (_pawns.TryGetValue(p.Id, out var existing)) return existing;
            // The view is parented and registered before SnapTo, so it gets placed under the
            // board.
            var view = PawnView.Create(this, p, slot);
            view.transform.SetParent(transform, false);
            _pawns[p.Id] = view;
            view.SnapTo(p.SpaceId);
            view.StartCoroutine(view.FaceCamera(0.01f));
            return view;
        }

        public PawnView Pawn(string id) => _pawns.TryGetValue(id, out var v) ? v : null;
        public IEnumerable<PawnView> Pawns => _pawns.Values;

        /// <summary>Highlight a set of tiles (move targets). Pass empty to clear.</summary>
        public void HighlightOptions(System.Collections.Generic.IEnumerable<int> spaceIds)
        {
            // Each call replaces the previous set, so passing an empty sequence only clears.
            ClearHighlights();
            foreach (var id in spaceIds)
            {
                var h = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                h.name = "Highlight_" + id;
                h.transform.SetParent(transform, false);
                // Set in world space after parenting, matching TilePosition's world coordinates.
                h.transform.position = TilePosition(id) + Vector3.up * 0.02f;
                // 1.3 times the 1.8 cylinder tile width, so the ring shows around the tile's edge.
                h.transform.localScale = new Vector3(2.34f, 0.05f, 2.34f);
                // Each ring has its own material; ClearHighlights destroys it.
                h.GetComponent<Renderer>().material = Materials.Colored(new Color(1f, 1f, 1f, 0.9f), true);
                Object.Destroy(h.GetComponent<Collider>());
                var spin = h.AddComponent<Spinner>();
                spin.Speed = 0f;
                spin.Bob = 0.08f;
                _highlights.Add(h);
            }
        }

        public void ClearHighlights()
        {
            foreach (var h in _highlights) if (h != null) { Object.Destroy(h.GetComponent<Renderer>().material); Object.Destroy(h); }
            _highlights.Clear();
        }

        public void Clear()
        {
            // Object.Destroy takes effect at the end of the frame, so iterating the children while
            // destroying them is fine.
            foreach (Transform child in transform) Object.Destroy(child.gameObject);
            // The maps are emptied so lookups don't return objects that are about to be destroyed.
            _tiles.Clear();
            _tileRenderers.Clear();
            _pawns.Clear();
            // The highlight objects are also children and already destroyed; ClearHighlights also
            // frees their materials.
            ClearHighlights();
        }
    }

    /// <summary>Clickable space (used at runtime for option highlights and taps).</summary>
    public sealed class SpaceMarker : MonoBehaviour
    {
        /// <summary>
        /// Set by BuildTiles on each collider object and on the tile root.
        /// </summary>
        public int SpaceId;
    }

    /// <summary>
    /// Spins around local Y at Speed degrees per second and bobs vertically by Bob around a cached
    /// world height.
    /// </summary>
    public sealed class Spinner : MonoBehaviour
    {
        public float Speed = 60f;
        public float Bob = 0f;
        /// <summary>
        /// World-space height captured on the first Update after creation or after Rebase.
        /// </summary>
        float _baseY;
        bool _init;

        void Update()
        {
            // Capturing lazily lets the creator place the object before its first frame; the
            // position at that moment becomes the bob centre.
            if (!_init) { _baseY = transform.position.y; _init = true; }
            if (Speed != 0f) transform.Rotate(0, Speed * Time.deltaTime, 0, Space.Self);
            if (Bob != 0f)
            {
                var p = transform.position;
                // Period is 2π/3 ≈ 2.1 s and is shared by all Spinners through Time.time; with Bob
                // 0.3 the height swings between base − 0.3 and base + 0.3.
                p.y = _baseY + Mathf.Sin(Time.time * 3f) * Bob;
                transform.position = p;
            }
        }

        /// <summary>
        /// Makes the next Update re-read the current height as the bob centre.
        /// </summary>
        public void Rebase() => _init = false;
    }

    public static class Materials
    {
        /// <summary>
        /// Built once on the first Base call and reused afterwards.
        /// </summary>
        static Material _base;

        public static Material Base()
        {
            if (_base != null) return _base;
            // Prefer the shader THIS project's imported packs ship with — the packs melt on any
            // OTHER URP Lit variant, so a mismatched shader makes every model vanish.
            var shared = Resources.Load<Material>("BaseLit");
            if (shared != null)
            {
                // A copy of the project's BaseLit resource is preferred over any pipeline default.
                _base = new Material(shared);
            }
            else
            {
                var pipe = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
                var mat = pipe != null ? pipe.defaultMaterial : null;
                // Falls back through URP Lit, Standard and Sprites/Default, and uses the first
                // shader found when the pipeline has no default material.
                Shader sh = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
                _base = mat != null ? new Material(mat) : new Material(sh);
            }
            // Smoothness 0.2 is applied only when the shader has that property.
            if (_base.HasProperty("_Smoothness")) _base.SetFloat("_Smoothness", 0.2f);
            return _base;
        }

        public static Material Colored(Color c, bool emissive = false, float smoothness = -1f, bool unlit = false)
        {
            // A fresh material each call, so every tile, plank and highlight can be coloured on
            // its own; unlit ones ignore the scene's lights.
            var m = unlit ? new Material(Shader.Find("Universal Render Pipeline/Unlit")) : new Material(Base());
            m.color = c;
            // The default of −1 leaves the base smoothness as it is.
            if (smoothness >= 0 && m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (emissive)
            {
                m.EnableKeyword("_EMISSION");
                // Emission is the colour scaled by 0.6, e.g. (1, 0.9, 0.2) gives (0.6, 0.54,
                // 0.12).
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", c * 0.6f);
            }
            return m;
        }
    }
}
