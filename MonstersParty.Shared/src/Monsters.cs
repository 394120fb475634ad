namespace MonstersParty.Shared {
    // O servidor precisa conhecer os monstros para validar a escolha de cada
    // jogador, e a lista e a mesma para cliente e servidor.
    public sealed class MonsterInfo {
        public string Id;
        public string Name;
        /// <summary>
        /// Free text for display only. Nothing in this code checks it.
        /// </summary>
        public string Kind;   // a familia: dragao, inseto, golem...
        public string Color;  // cor de destaque, em #RRGGBB
        public MonsterInfo(string id, string name, string kind, string color) {
            Id = id;
            Name = name;
            Kind = kind;
            Color = color;
        }
    }

    public static class Monsters {
        public static readonly MonsterInfo[] All = {
            new MonsterInfo("brasa", "Brasa", "Dragão de fogo", "#F0552A"),
            new MonsterInfo("bizu", "Bizu", "Inseto azul", "#2457E6"),
            new MonsterInfo("tetra", "Tetra", "Monstro de quatro olhos", "#8CC540"),
            new MonsterInfo("mimi", "Mimi", "Felino rosa", "#E66A86"),
            new MonsterInfo("bigode", "Bigode", "Polvo de bigode", "#79D6AE"),
            new MonsterInfo("rocha", "Rocha", "Golem de pedra", "#EE7B2B"),
            new MonsterInfo("garra", "Garra", "Monstro de quatro braços", "#9C7BDB"),
            new MonsterInfo("zoio", "Zoio", "Ciclope peludo", "#2FB8B2")
        };

        /// <summary>
        /// Ids are compared exactly, so case matters. Returns null when nothing matches.
        /// </summary>
        public static MonsterInfo Find(string id) {
            foreach (var info in All) if (info.Id == id) return info;
            return null;
        }

        public static bool IsValid(string id) {
            return Find(id) != null;
        }
    }
}
