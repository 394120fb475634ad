/*
 * Builds and queries the game board as a directed graph of spaces, each with a type, a 3D position
 * and a list of successor ids. BoardDefinition finds spaces by scanning its list. NextFrom drops
 * the bridge edge while the bridge is closed. DistancesFrom counts steps breadth-first over every
 * edge. Boards builds the single swamp board on first access, caches it and hands out that same
 * instance afterwards, so any change a caller makes to it is seen by every later caller.
 */
using System;
using System.Collections.Generic;

namespace MonstersParty.Shared {
    // O tabuleiro é um grafo: cada casa lista para onde pode ir. Casas de
    // encruzilhada tem mais de um destino, e o jogador escolhe qual.
    public sealed class BoardSpace {
        /// <summary>
        /// Ids must be unique within a board, because Get and Has stop at the first space whose Id
        /// matches.
        /// </summary>
        public int Id;
        public SpaceType Type;
        public float X;
        public float Y;
        public float Z;
        /// <summary>
        /// Successor ids in insertion order; a space with more than one entry is a fork.
        /// </summary>
        public List<int> Next = new List<int>();
        public BoardSpace() { }
        public BoardSpace(int id, SpaceType type, float x, float y, float z) { Id = id; Type = type; X = x; Y = y; Z = z; }
    }

    public sealed class BoardDefinition {
        public string Id;
        public string Name;
        public int StartId;
        public List<BoardSpace> Spaces = new List<BoardSpace>();
        // Casas candidatas a estrela.
        public List<int> StarCandidates = new List<int>();
        // Aresta da ponte: casa de origem e casa de destino.
        public int BridgeFrom = -1;
        /// <summary>
        /// -1 means no bridge: NextFrom then filters nothing unless a space actually has id -1.
        /// </summary>
        public int BridgeTo = -1;

        // Destinos a partir da casa; com a ponte fechada, a aresta da ponte
        // fica de fora.
        public List<int> NextFrom(int spaceId, bool bridgeOpen) {
            // Get throws for an unknown id, so the caller must pass an existing space.
            List<int> next = Get(spaceId).Next;
            // Returns a fresh copy in both branches, so callers may edit the result without
            // touching the board's own Next list.
            if (bridgeOpen || spaceId != BridgeFrom) return new List<int>(next);
            var filtered = new List<int>(next.Count);
            // Example on the swamp board with the bridge closed: space 8 has Next [9, 32], so the
            // result is [9].
            foreach (int n in next) if (n != BridgeTo) filtered.Add(n);
            return filtered;
        }
        /// <summary>
        /// Linear scan over Spaces, so each lookup costs O(number of spaces).
        /// </summary>
        public BoardSpace Get(int id) {
            foreach (var space in Spaces) if (space.Id == id) return space;
            throw new ArgumentOutOfRangeException("id", "Casa inexistente: " + id);
        }
        public bool Has(int id) {
            foreach (var space in Spaces) if (space.Id == id) return true;
            return false;
        }

        // Numero de passos (seguindo Next) da origem ate cada casa alcancavel
        // (a propria origem = 0).
        public Dictionary<int, int> DistancesFrom(int fromId) {
            // Breadth-first search: every edge counts as one step, so the first time a space is
            // reached gives its shortest distance. It reads Next directly, so the bridge edge
            // always counts. Example from 8: 32 = 1, 33 = 2, 34 = 3, 35 = 4, 16 = 5, against 8
            // steps around the loop.
            var dist = new Dictionary<int, int> { { fromId, 0 } };
            var queue = new Queue<int>();
            queue.Enqueue(fromId);
            while (queue.Count > 0) {
                int id = queue.Dequeue();
                foreach (int n in Get(id).Next) {
                    // Skipping spaces already reached keeps the search from going around the
                    // circular loop forever.
                    if (dist.ContainsKey(n)) continue;
                    dist[n] = dist[id] + 1;
                    queue.Enqueue(n);
                }
            }
            return dist;
        }
    }

    public static class Boards {
        public const string SwampId = "swamp";

        /// <summary>
        /// Only the swamp id is recognised; any other value, null included, throws.
        /// </summary>
        public static BoardDefinition Get(string id) {
            if (id == SwampId) return Swamp;
            throw new ArgumentException("Tabuleiro desconhecido: " + id);
        }

        static BoardDefinition _swamp;
        public static BoardDefinition Swamp {
            get {
                // Built once and cached; later calls return this same object.
                if (_swamp != null) return _swamp;
                var b = new BoardDefinition { Id = SwampId, Name = "Pântano Assombrado", StartId = 0 };
                // Laço principal: oval de semieixos 16 (X) e 11 (Z), com 32 casas.
                const int loopCount = 32;
                const float loopHalfW = 16f;
                const float loopHalfL = 11f;
                for (int i = 0; i < loopCount; i++) {
                    // Space i sits at i/32 of a full turn. Space 0 lands at (16, 0), 8 at (0, 11),
                    // 16 at (-16, 0), 24 at (0, -11) and 28 at about (11.31, -7.78) in X and Z.
                    double ang = (i / (double)loopCount) * Math.PI * 2;
                    float x = (float)(Math.Cos(ang) * loopHalfW);
                    float z = (float)(Math.Sin(ang) * loopHalfL);
                    b.Spaces.Add(new BoardSpace(i, LoopType(i), x, LoopHeight(i), z));
                }
                // The modulo closes the ring: 31 leads back to 0.
                for (int i = 0; i < loopCount; i++) b.Get(i).Next.Add((i + 1) % loopCount);
                // Atalho de 4 casas (32..35) entre as casas 8 e 16.
                // A ponte e a aresta removivel 8 -> 32.
                SpaceType[] upTypes = {
                    SpaceType.Red,
                    SpaceType.Blue,
                    SpaceType.Red,
                    SpaceType.Event
                };
                float[] upY = { 0.55f, 0.35f, 0.35f, 0.35f };
                BoardSpace from8 = b.Get(8);
                BoardSpace to16 = b.Get(16);
                for (int i = 0; i < 4; i++) {
                    // t runs 0.2, 0.4, 0.6, 0.8, spacing the four spaces strictly between 8 and 16
                    // and pulling them 2.5 lower in Z. Example i = 0: x = 0 + (-16 - 0) * 0.2 =
                    // -3.2, z = 11 + (0 - 11) * 0.2 - 2.5 = 6.3.
                    float t = (i + 1) / 5f;
                    float nx = from8.X + (to16.X - from8.X) * t;
                    float nz = from8.Z + (to16.Z - from8.Z) * t - 2.5f;
                    b.Spaces.Add(new BoardSpace(32 + i, upTypes[i], nx, upY[i], nz));
                }
                // Space 8 now has Next [9, 32], making it a fork whose second edge is the one the
                // bridge can close.
                b.Get(8).Next.Add(32);
                for (int i = 0; i < 3; i++) b.Get(32 + i).Next.Add(33 + i);
                // The shortcut rejoins the loop at 16, skipping spaces 9 to 15.
                b.Get(35).Next.Add(16);
                b.BridgeFrom = 8;
                b.BridgeTo = 32;
                // Atalho de 5 casas (36..40) entre as casas 24 e 28.
                SpaceType[] downTypes = {
                    SpaceType.Blue,
                    SpaceType.Star,
                    SpaceType.Blue,
                    SpaceType.Chance,
                    SpaceType.Boss
                };
                float[] downY = { 0.9f, 1.7f, 2.3f, 1.9f, 1.1f };
                const float downArc = 5f;
                BoardSpace from24 = b.Get(24);
                BoardSpace to28 = b.Get(28);
                for (int i = 0; i < 5; i++) {
                    // t runs from 1/6 to 5/6 for five spaces, pulled 5 lower in Z. Example i = 0:
                    // x ≈ 11.31 / 6 ≈ 1.89, z ≈ -11 + 3.22 / 6 - 5 ≈ -15.46.
                    float t = (i + 1) / 6f;
                    float nx = from24.X + (to28.X - from24.X) * t;
                    float nz = from24.Z + (to28.Z - from24.Z) * t - downArc;
                    b.Spaces.Add(new BoardSpace(36 + i, downTypes[i], nx, downY[i], nz));
                }
                // Space 24 becomes a fork [25, 36]; no bridge guards this edge, so it is always
                // open.
                b.Get(24).Next.Add(36);
                for (int i = 0; i < 4; i++) b.Get(36 + i).Next.Add(37 + i);
                b.Get(40).Next.Add(28);
                // Estrela so nas casas 5, 20 e 37.
                b.StarCandidates.AddRange(new[] { 5, 20, 37 });
                _swamp = b;
                return b;
            }
        }

        // Altura de cada casa do laco principal (0..31).
        public static float LoopHeight(int i) {
            // Only loop spaces get a height from here; any other id falls to the default 0.
            switch (i) {
                case 2: return 0.25f;
                case 3: return 0.60f;
                case 13: return 0.30f;
                case 23: return 0.15f;
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                case 11: return 1.00f;
                case 12: return 0.65f;
                case 24: return 0.35f;
                case 25: case 26: return 0.50f;
                case 27: return 0.40f;
                case 28: return 0.25f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Private helper used only while building the loop; any index not listed is Blue.
        /// </summary>
        static SpaceType LoopType(int i) {
            switch (i) {
                case 0: return SpaceType.Start;
                case 5: case 20: return SpaceType.Star;
                case 10: case 27: return SpaceType.Lever;
                case 18: return SpaceType.Event;
                case 14: case 30: return SpaceType.Chance;
                case 25: return SpaceType.Bank;
                case 6: case 21: return SpaceType.Shop;
                // Casas Red do laco.
                case 3: case 7: case 12: case 17: case 22: case 29: return SpaceType.Red;
                default: return SpaceType.Blue;
            }
        }
    }
}
