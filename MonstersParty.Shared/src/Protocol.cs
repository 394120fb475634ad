/*
 * Turns messages into JSON text and back. Pack puts a type string under "t" and a serialized
 * payload object under "p". TryUnpack parses incoming text into that type string and a raw
 * JObject, and the caller picks a payload class by type and converts with As. Pack and As share
 * one serializer, so field names are camelCased on both sides, null fields are left out, and enums
 * travel as their member names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace MonstersParty.Shared
{
    /// <summary>JSON wire format: {"t":"type","p":{...payload...}}</summary>
    public static class Envelope
    {
        /// <summary>
        /// Field names are written camelCased, so MaxTurns becomes "maxTurns". A null field such as
        /// an unset Token is left out, and enum values are written as strings.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
        };
        /// <summary>
        /// Built once from Settings and reused by Pack and As, so the outgoing and incoming
        /// conversions stay matched.
        /// </summary>
        public static readonly JsonSerializer Serializer = JsonSerializer.Create(Settings);

        public static string Pack(string type, object payload)
        {
            var o = new JObject { ["t"] = type };
            // When payload is null, no "p" key is written, so Pack("roll", null) gives
            // {"t":"roll"}. JObject.FromObject throws if the payload does not serialize to a JSON
            // object, for example a bare string.
            if (payload != null) o["p"] = JObject.FromObject(payload, Serializer);
            return o.ToString(Formatting.None);
        }

        public static bool TryUnpack(string json, out string type, out JObject payload)
        {
            // C# requires out parameters to be set on every return, including the catch paths. On
            // a false return, type may be null or empty.
            type = null; payload = null;
            try
            {
                var o = JObject.Parse(json);
                // A missing "t" casts to null, which makes the method return false below.
                type = (string)o["t"];
                // A missing or non-object "p" becomes an empty object, so a true result never
                // hands back a null payload. For example, {"t":"roll"} gives true and {}.
                payload = o["p"] as JObject ?? new JObject();
                return !string.IsNullOrEmpty(type);
            }
            catch (JsonException) { return false; }
            // A "t" that is an object or an array cannot be read as a string.
            catch (System.ArgumentException) { return false; }
        }

        /// <summary>
        /// Fields absent from the JSON keep their initializer values. A create_room payload without
        /// "maxTurns" therefore ends up with Rules.DefaultTurns.
        /// </summary>
        public static T As<T>(JObject payload) { return payload.ToObject<T>(Serializer); }
    }

    // ---------------- Payloads ----------------

    public sealed class HelloPayload { public string Token; public string ClientVersion; }

    public sealed class CreateRoomPayload
    {
        public string Name;
        public string Monster;
        /// <summary>
        /// These initializers are the values a room gets when the client omits the field, because
        /// As leaves missing fields untouched.
        /// </summary>
        public int MaxTurns = Rules.DefaultTurns;
        public string BoardId = "swamp";
        public int Seats = Rules.DefaultSeats;
        public string BotLevel = "normal";
    }

    public sealed class JoinRoomPayload { public string Code; public string Name; public string Monster; }
    public sealed class UseItemPayload { public string ItemId; public string TargetId; }
    public sealed class ShopBuyPayload { public string ItemId; }
    public sealed class SetReadyPayload { public bool Ready; }
    public sealed class ChooseBranchPayload { public int SpaceId; }
    public sealed class BuyStarPayload { public bool Accept; }
    public sealed class MinigameInputPayload { public string Action; public float Value; public float X; public float Y; }
    public sealed class ChatPayload { public string Text; }

    public sealed class WelcomePayload { public string PlayerId; public string Token; public string ServerVersion; }

    public sealed class RoomStatePayload
    {
        public string Code;
        public string HostId;
        public string BoardId;
        public int MaxTurns;
        public int Seats;
        public bool Started;
        public string BotLevel = "normal";
        public List<PlayerState> Players = new List<PlayerState>();
    }

    public sealed class GameStatePayload
    {
        public GameSnapshot State;
        public List<GameEvent> Events = new List<GameEvent>();
    }

    public sealed class MinigameStatePayload { public MinigameSnapshot Minigame; }

    public sealed class ErrorPayload { public string Code; public string Message; }
    public sealed class ChatMessagePayload { public string PlayerId; public string Name; public string Text; }
}
