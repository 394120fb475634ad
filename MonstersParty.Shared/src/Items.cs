/*
 * Defines the item ids, a fixed catalog with name, description, price and targeting flag, Find
 * lookup by id, the Slime Burglar steal range and the six-face dice table for each monster.
 */
using System.Collections.Generic;

namespace MonstersParty.Shared {
    public static class ItemIds {
        public const string DoubleDice = "double_dice";
        public const string CursedDice = "cursed_dice";
        public const string SkeletonKey = "skeleton_key";
        public const string SlimeMushroom = "slime_mushroom";
        public const string MonsterDice = "monster_dice";
        public const string PhantasmSnatcher = "phantasm_snatcher";
        public const string SlimeBurglar = "slime_burglar";
        public const string WarpTotem = "warp_totem";

        /// <summary>
        /// Same eight ids, in the same order, as Items.All.
        /// </summary>
        public static readonly string[] All = {
            DoubleDice, CursedDice, SkeletonKey, SlimeMushroom,
            MonsterDice, PhantasmSnatcher, SlimeBurglar, WarpTotem
        };
    }

    // Os dados dos objetos.
    public sealed class ItemInfo {
        public string Id;
        public string Name;
        public string Description;
        public int Price;
        // Escolhe o alvo antes de usar.
        public bool Targeted;

        public ItemInfo(string id, string name, string description, int price, bool targeted = false) {
            Id = id; Name = name; Description = description; Price = price; Targeted = targeted;
        }
    }

    public static class Items {
        /// <summary>
        /// Prices range from 5 (Slime Mushroom) to 25 (Phantasm Snatcher); the Cursed Dice,
        /// Phantasm Snatcher, Slime Burglar and Warp Totem entries pass targeted = true.
        /// </summary>
        public static readonly ItemInfo[] All = {
            new ItemInfo(ItemIds.DoubleDice,      "Dado Duplo",      "Rola dois dados e soma os dois.", 10),
            new ItemInfo(ItemIds.CursedDice,      "Dado Maldito",    "Amaldiçoa um rival: o próximo dado dele vai só de 1 a 3.", 8, true),
            new ItemInfo(ItemIds.SkeletonKey,     "Chave Esqueleto", "Destranca a Ponte Levadiça: ela sobe ou desce na hora.", 6),
            new ItemInfo(ItemIds.SlimeMushroom,   "Cogumelo de Gosma","+3 casas na próxima rolagem.", 5),
            new ItemInfo(ItemIds.MonsterDice,     "Dado do Monstro", "Rola o dado do seu monstro, com faces especiais.", 7),
            new ItemInfo(ItemIds.PhantasmSnatcher,"Ladrão Fantasma", "Mãos de fantasma roubam 1 estrela de um rival.", 25, true),
            new ItemInfo(ItemIds.SlimeBurglar,    "Ladrão de Gosma", "Uma mão de gosma rouba de 10 a 30 moedas de um rival.", 12, true),
            new ItemInfo(ItemIds.WarpTotem,       "Totem da Troca",  "O totem racha e você troca de casa com um rival.", 10, true)
        };

        // Quanto o Ladrão de Gosma pode levar.
        public const int BurglarMin = 10;
        /// <summary>
        /// Both limits are part of the stated range, 10 to 30 coins.
        /// </summary>
        public const int BurglarMax = 30;

        public static ItemInfo Find(string id) {
            // Returns null for an unknown or null id, so callers must check for it.
            foreach (var info in All) if (info.Id == id) return info;
            return null;
        }

        // As faces do dado de cada monstro.
        public static readonly Dictionary<string, int[]> MonsterDiceFaces = new Dictionary<string, int[]> {
            { "brasa",   new[] { 0, 0, 9, 9, 10, 10 } },
            { "bizu",    new[] { 4, 4, 5, 5, 6, 6 } },
            { "tetra",   new[] { 1, 3, 5, 7, 9, 9 } },
            { "mimi",    new[] { 2, 2, 3, 8, 8, 8 } },
            { "bigode",  new[] { 3, 3, 3, 6, 6, 6 } },
            { "rocha",   new[] { 0, 5, 5, 5, 5, 10 } },
            { "garra",   new[] { 1, 2, 4, 6, 8, 10 } },
            { "zoio",    new[] { 1, 1, 1, 7, 7, 7 } }
        };

        /// <summary>
        /// Falls back to a standard 1 to 6 die for null or unknown ids. A found entry is the
        /// table's own array, so writing into the result changes it for everyone. Example: "rocha"
        /// gives faces 0, 5, 5, 5, 5, 10, an average of 5.
        /// </summary>
        public static int[] FacesFor(string monster) {
            int[] faces;
            return monster != null && MonsterDiceFaces.TryGetValue(monster, out faces) ? faces : new[] { 1, 2, 3, 4, 5, 6 };
        }
    }
}
