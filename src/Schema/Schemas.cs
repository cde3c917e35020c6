/*
 * Declares the client-side mirror of a Colyseus room's state, which the Colyseus decoder fills
 * from server patches; none of these types has methods. MapState is the root object, and its maps
 * hold players, fleets, resource nodes, bosses, hostiles, bases and flyers under string keys.
 * Fleet, Boss and Base nest further schema types in arrays: FleetUnit, RaidMember and BuildOrder.
 * Because every value arrives through decoding, each field's index and type string must match the
 * server's definition of the same class.
 */
using Colyseus.Schema;

namespace KeelToOrbit.Schema
{
    /// <summary>
    /// Decoded as an element of Fleet.units, so it exists only inside a fleet's array.
    /// </summary>
    public class FleetUnit : Colyseus.Schema.Schema
    {
        /// <summary>
        /// The first Type argument is the wire index that the decoder uses to route each incoming
        /// value to this member. Renaming the C# field is harmless, but renumbering, reordering or
        /// inserting a field on only one side misroutes every later value.
        /// </summary>
        [Type(0, "string")] public string uid;
        [Type(1, "string")] public string defId;
        /// <summary>
        /// The schema type "number" is stored in a C# float, so integers above 16777216 lose
        /// precision; for example, 16777217 decodes as 16777216.
        /// </summary>
        [Type(2, "number")] public float hp = 0;
        [Type(3, "number")] public float maxHp = 0;
        [Type(4, "number")] public float shield = 0;
        [Type(5, "number")] public float maxShield = 0;
        [Type(6, "number")] public float level = 0;
        [Type(7, "number")] public float xp = 0;
        /// <summary>
        /// Without an initializer this still starts at 0, the float default, until the server sends
        /// a value.
        /// </summary>
        [Type(8, "number")] public float tier;
        /// <summary>
        /// The map is created up front, so code that reads it before the first patch sees an empty
        /// map rather than null. The fourth argument tells the decoder that each map value is a
        /// "number".
        /// </summary>
        [Type(9, "map", typeof(MapSchema<float>), "number")] public MapSchema<float> modules = new MapSchema<float>();
    }

    /// <summary>
    /// Its units, cargo and mineRates collections are all initialized empty and are filled in place
    /// as patches arrive.
    /// </summary>
    public class Fleet : Colyseus.Schema.Schema
    {
        [Type(0, "string")] public string id;
        [Type(1, "string")] public string ownerId;
        [Type(2, "number")] public float x = 0;
        [Type(3, "number")] public float y = 0;
        [Type(4, "number")] public float tx = 0;
        [Type(5, "number")] public float ty = 0;
        [Type(6, "number")] public float speed = 0;
        [Type(7, "number")] public float jumpRange = 0;
        /// <summary>
        /// String fields stay null until the server sends a value, so readers must expect null on a
        /// freshly decoded object.
        /// </summary>
        [Type(8, "string")] public string state;
        [Type(9, "string")] public string miningNodeId;
        [Type(10, "string")] public string attackTargetId;
        [Type(11, "string")] public string attackBaseId;
        [Type(12, "string")] public string attackBossId;
        [Type(13, "string")] public string attackHostileId;
        /// <summary>
        /// For collections of schema objects, typeof names the element class that the decoder
        /// instantiates for each entry.
        /// </summary>
        [Type(14, "array", typeof(ArraySchema<FleetUnit>))] public ArraySchema<FleetUnit> units = new ArraySchema<FleetUnit>();
        [Type(15, "number")] public float power = 0;
        [Type(16, "map", typeof(MapSchema<float>), "number")] public MapSchema<float> cargo = new MapSchema<float>();
        [Type(17, "number")] public float cargoCap = 0;
        [Type(18, "number")] public float mineRate = 0;
        [Type(19, "map", typeof(MapSchema<float>), "number")] public MapSchema<float> mineRates = new MapSchema<float>();
        /// <summary>
        /// Boolean fields default to false until a patch arrives.
        /// </summary>
        [Type(20, "boolean")] public bool returning = false;
        [Type(21, "string")] public string travelTo;
        [Type(22, "number")] public float arriveAt = 0;
        [Type(23, "boolean")] public bool docked = false;
    }

    /// <summary>
    /// Each resource amount and storageCap is a separate number field.
    /// </summary>
    public class Player : Colyseus.Schema.Schema
    {
        [Type(0, "string")] public string id;
        [Type(1, "string")] public string name;
        [Type(2, "string")] public string faction;
        [Type(3, "string")] public string homeRoomId;
        [Type(4, "number")] public float wood = 0;
        [Type(5, "number")] public float stone = 0;
        [Type(6, "number")] public float coal = 0;
        [Type(7, "number")] public float oil = 0;
        [Type(8, "number")] public float gas = 0;
        [Type(9, "number")] public float metal = 0;
        [Type(10, "number")] public float uranium = 0;
        [Type(11, "number")] public float energy = 0;
        [Type(12, "number")] public float storageCap = 0;
        [Type(13, "boolean")] public bool connected = false;
    }

    /// <summary>
    /// Exists only as a value in MapState.nodes, keyed by string.
    /// </summary>
    public class ResourceNode : Colyseus.Schema.Schema
    {
        [Type(0, "string")] public string id;
        [Type(1, "string")] public string kind;
        [Type(2, "number")] public float x = 0;
        [Type(3, "number")] public float y = 0;
        [Type(4, "number")] public float amount = 0;
    }

    /// <summary>
    /// Exists only as an element of Boss.raidMembers.
    /// </summary>
    public class RaidMember : Colyseus.Schema.Schema
    {
        [Type(0, "string")] public string playerId;
        [Type(1, "string")] public string name;
        [Type(2, "string")] public string fleetId;
        [Type(3, "number")] public float power = 0;
        [Type(4, "boolean")] public bool starred = false;
    }

    /// <summary>
    /// Its raidMembers array is initialized empty, so it can be iterated even when no members have
    /// been sent.
    /// </summary>
    public class Boss : Colyseus.Schema.Schema
    {
        [Type(0, "string")] public string id;
        [Type(1, "number")] public float x = 0;
        [Type(2, "number")] public float y = 0;
        [Type(3, "number")] public float level = 0;
        [Type(4, "number")] public float hp = 0;
        [Type(5, "number")] public float maxHp = 0;
        [Type(6, "number")] public float shield = 0;
        [Type(7, "number")] public float maxShield = 0;
        [Type(8, "number")] public float raidAt = 0;
        [Type(9, "string")] public string raidAllianceId;
        [Type(10, "boolean")] public bool raidFailed = false;
        [Type(11, "string")] public string raidLeaderId;
        [Type(12, "string")] public string raidLeaderName;
        /// <summary>
        /// Elements arrive as RaidMember objects built by the decoder.
        /// </summary>
        [Type(13, "array", typeof(ArraySchema<RaidMember>))] public ArraySchema<RaidMember> raidMembers = new ArraySchema<RaidMember>();
        [Type(14, "number")] public float reward = 0;
        [Type(15, "string")] public string rewardKind;
        [Type(16, "boolean")] public bool flyer = false;
        /// <summary>
        /// Starts at 0 until a patch sets it.
        /// </summary>
        [Type(17, "number")] public float slot;
        [Type(18, "number")] public float power = 0;
        [Type(19, "string")] public string eraRaid;
        [Type(20, "number")] public float raidPool = 0;
        [Type(21, "number")] public float raidPoolMax = 0;
        [Type(22, "string")] public string live;
    }

    /// <summary>
    /// Exists only as a value in MapState.hostiles.
    /// </summary>
    public class Hostile : Colyseus.Schema.Schema
    {
        [Type(0, "string")] public string id;
        [Type(1, "string")] public string defId;
        [Type(2, "number")] public float x = 0;
        [Type(3, "number")] public float y = 0;
        [Type(4, "number")] public float tx = 0;
        [Type(5, "number")] public float ty = 0;
        [Type(6, "number")] public float level = 0;
        [Type(7, "number")] public float hp = 0;
        [Type(8, "number")] public float maxHp = 0;
        [Type(9, "number")] public float shield = 0;
        [Type(10, "number")] public float maxShield = 0;
    }

    /// <summary>
    /// Exists only as a value in MapState.flyers.
    /// </summary>
    public class Flyer : Colyseus.Schema.Schema
    {
        [Type(0, "string")] public string id;
        [Type(1, "string")] public string ownerId;
        [Type(2, "string")] public string ownerName;
        [Type(3, "number")] public float tier = 0;
        [Type(4, "number")] public float x = 0;
        [Type(5, "number")] public float y = 0;
        [Type(6, "string")] public string attackBossId;
        [Type(7, "number")] public float attackAt = 0;
        /// <summary>
        /// Starts at 0 until a patch sets it.
        /// </summary>
        [Type(8, "number")] public float ownerLook;
    }

    /// <summary>
    /// Exists only as an element of Base.queue.
    /// </summary>
    public class BuildOrder : Colyseus.Schema.Schema
    {
        [Type(0, "string")] public string defId;
        [Type(1, "number")] public float finishAt = 0;
    }

    /// <summary>
    /// Exists only as a value in MapState.bases.
    /// </summary>
    public class Base : Colyseus.Schema.Schema
    {
        [Type(0, "string")] public string id;
        [Type(1, "string")] public string ownerId;
        [Type(2, "string")] public string ownerName;
        [Type(3, "number")] public float x = 0;
        [Type(4, "number")] public float y = 0;
        [Type(5, "number")] public float level = 0;
        /// <summary>
        /// The queue holds BuildOrder entries in the array order that the server sends.
        /// </summary>
        [Type(6, "array", typeof(ArraySchema<BuildOrder>))] public ArraySchema<BuildOrder> queue = new ArraySchema<BuildOrder>();
        [Type(7, "number")] public float shieldUntil = 0;
        [Type(8, "number")] public float repairFinishAt = 0;
        /// <summary>
        /// Starts at 0 until a patch sets it.
        /// </summary>
        [Type(9, "number")] public float ownerLook;
    }

    /// <summary>
    /// The root type that the room's state is decoded into. All nested objects are reached through
    /// its seven maps.
    /// </summary>
    public class MapState : Colyseus.Schema.Schema
    {
        [Type(0, "number")] public float tick = 0;
        [Type(1, "number")] public float era = 0;
        [Type(2, "number")] public float worldW = 0;
        [Type(3, "number")] public float worldH = 0;
        [Type(4, "string")] public string galaxyRoomId;
        /// <summary>
        /// Each map is keyed by string and starts empty, so lookups before synchronization find
        /// nothing instead of throwing on null.
        /// </summary>
        [Type(5, "map", typeof(MapSchema<Player>))] public MapSchema<Player> players = new MapSchema<Player>();
        [Type(6, "map", typeof(MapSchema<Fleet>))] public MapSchema<Fleet> fleets = new MapSchema<Fleet>();
        [Type(7, "map", typeof(MapSchema<ResourceNode>))] public MapSchema<ResourceNode> nodes = new MapSchema<ResourceNode>();
        [Type(8, "map", typeof(MapSchema<Boss>))] public MapSchema<Boss> bosses = new MapSchema<Boss>();
        [Type(9, "map", typeof(MapSchema<Hostile>))] public MapSchema<Hostile> hostiles = new MapSchema<Hostile>();
        [Type(10, "map", typeof(MapSchema<Base>))] public MapSchema<Base> bases = new MapSchema<Base>();
        [Type(11, "map", typeof(MapSchema<Flyer>))] public MapSchema<Flyer> flyers = new MapSchema<Flyer>();
    }
}
