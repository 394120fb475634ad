/*
 * A plain data record for one match event, with no behaviour beyond its two constructors.
 */
using System.Collections.Generic;

namespace MonstersParty.Shared {
    // Um acontecimento da partida.
    public sealed class GameEvent {
        public string Type;
        public string PlayerId;
        public string TargetId;
        public string Kind;
        public int Value;
        public List<int> Path;
        public string Text;
        public GameEvent() { }
        /// <summary>
        /// TargetId, Kind and Path are not set here and stay null.
        /// </summary>
        public GameEvent(string type, string playerId = null, int value = 0, string text = null) {
            Type = type;
            PlayerId = playerId;
            Value = value;
            Text = text;
        }
    }
}
