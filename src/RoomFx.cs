/*
 * Plays the room's combat and death effects on a private clock that LateUpdate advances by
 * Time.deltaTime. Play turns a rounds bundle into a timeline of tracers and impacts, and Kill
 * takes a unit off the board. The kill is then timed by a running battle that holds the unit, or
 * parked in pendingKill for 0.3 s so the next bundle can claim it, and otherwise dies by itself.
 * Every frame, LateUpdate runs the one-shot timers, then the eased drivers, then moves and
 * restyles each live Part, and finally decays the camera shake applied to scene.Map. Every effect
 * object is created through Add, so Clear can destroy them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KeelToOrbit
{
    /// <summary>
    /// The room's combat and death animations run here, painted from the rounds bundle. The deaths happen here
    /// and not on the Sync that carries them.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class RoomFx : MonoBehaviour
    {
        /// <summary>
        /// Play draws every stride-th shot with stride = ceil(count / 90). For example, 200 shots
        /// give stride 3, so about 67 tracers are drawn, plus any killing shots that fall between
        /// them.
        /// </summary>
        private const int ShotCap = 90;
        /// <summary>
        /// Applied in two places: baked into the texture alpha in MakeTexture, and applied again to
        /// each part's alpha in Style. For example, 0.5 becomes 0.5^1.5 ≈ 0.354.
        /// </summary>
        private const float AlphaGamma = 1.5f;
        /// <summary>
        /// Cached once; Style writes these through a MaterialPropertyBlock, so the shared materials
        /// are never edited per particle.
        /// </summary>
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");

        /// <summary>
        /// One spawned effect object with its animation settings. LateUpdate computes k = age /
        /// Life, and k drives size from S0 to S1, color from C0 to C1, and the fade. Motion is
        /// picked by priority: Path first, then Follow, then Vel.
        /// </summary>
        private class Part
        {
            public float Life = 1f;
            /// <summary>
            /// FadeP is the exponent on (1 - k). A value of 0 gives pow(x, 0) = 1, so the part
            /// stays fully opaque until it is removed, as debris does.
            /// </summary>
            public float S0 = 1f, S1 = 1f, Op = 1f, FadeP = 1f;
            public Transform O;
            public MeshRenderer R;
            public Texture Tex;
            public Color C0;
            public Color? C1;
            /// <summary>
            /// Born is the clock time at which the part appears (now + Delay). Roll is in degrees
            /// about the view axis and advances by Spin radians per second.
            /// </summary>
            public float Born, Delay, FadeIn, Spin, Roll;
            public float Drag, Grav;
            /// <summary>
            /// Used only with Path: the path parameter is (age - Lag) / Dur, clamped to 0..1, so a
            /// part with a larger Lag trails the leader along the same curve.
            /// </summary>
            public float Lag, Dur;
            public float Flicker;
            public Vector3? Vel;
            /// <summary>
            /// Degrees per second of world-space rotation; applied only to velocity-driven parts.
            /// </summary>
            public Vector3 Tumble;
            public Func<float, Vector3> Path;
            public Transform Follow;
            /// <summary>
            /// Sprite parts face along scene.Map's rotation. Flat parts scale only x and z, so a
            /// ring stays in the water plane. Keep stops Style from overwriting localScale, so a
            /// shape set after Add is preserved.
            /// </summary>
            public bool Sprite, Flat, Keep;
            /// <summary>
            /// Fires once when a velocity-driven part sinks below y = 0. Life is then cut to the
            /// part's current age, so the part is removed that same frame.
            /// </summary>
            public Action OnWater;
        }

        /// <summary>
        /// One side of a battle, keyed "kind:id". Every unit of one fleet maps to the fleet's id,
        /// so they share a single Member.
        /// </summary>
        private class Member
        {
            public string Kind, Key;
            public RoomScene.Entity E;
            /// <summary>
            /// Running sum of the non-negative damage this member takes in the bundle. Each shot
            /// records the value at that moment, so hits can report the fraction of damage shown so
            /// far.
            /// </summary>
            public double Total;
            /// <summary>
            /// Includes the shell's flight time, so the death starts when the killing shot lands.
            /// Takes the largest value among all killing shots.
            /// </summary>
            public float KillAt = -1;            // seconds into the battle when its hull line closes; -1 survives
        }
        private class Battle
        {
            /// <summary>
            /// End is 5 s when any side lists "boss", and 3 s otherwise.
            /// </summary>
            public float T0, End;                // scene clock at the first shot; seconds the last one lands
            public readonly Dictionary<string, Member> Members = new();
        }
        /// <summary>
        /// Pos is the event's world position, used when no entity could be taken. Own selects the
        /// click lock and the larger shake.
        /// </summary>
        private class Doomed                     // a death that outran the rounds bundle and waits for its battle
        {
            public RoomScene.Entity E;
            public string Kind, Id;
            public Vector3 Pos;
            public bool Own;
        }

        /// <summary>
        /// Live effect objects, removed once k reaches 1 or their object is gone.
        /// </summary>
        private readonly List<Part> parts = new();
        /// <summary>
        /// One-shot callbacks keyed by absolute clock time.
        /// </summary>
        private readonly List<(float at, Action fn)> timers = new();
        /// <summary>
        /// Each entry is called every frame from its start time for dur seconds, with eased input k
        /// in 0..1 and elapsed seconds.
        /// </summary>
        private readonly List<(float at, float dur, Action<float, float> update)> drivers = new();
        private readonly List<Battle> battles = new();
        /// <summary>
        /// Keyed "kind:id", the same as Member.Key, so Play can match parked deaths to its members.
        /// </summary>
        private readonly Dictionary<string, Doomed> pendingKill = new();
        private RoomScene scene;
        private Material fireMat, smokeMat;
        private Texture2D fireTex, puffTex;
        private Mesh quad, cube, ringMesh;
        private MaterialPropertyBlock block;
        private Transform root;
        private float density;   // fewer particles on mobile
        /// <summary>
        /// Advanced only in LateUpdate by the scaled Time.deltaTime; every time stored in timers,
        /// drivers and parts is measured on this clock.
        /// </summary>
        private float now;
        /// <summary>
        /// Screen-shake amplitude, always raised with Max so a weaker event never cuts a stronger
        /// shake short. It decays exponentially in LateUpdate.
        /// </summary>
        private float shake;
        private float holdUntil;          // the *interaction* lock ends here, not the world advancing

        /// <summary>
        /// Expects a RoomScene on the same GameObject. Loads the two shared materials, builds both
        /// textures procedurally, and creates the root that holds every effect without a parent of
        /// its own.
        /// </summary>
        void Awake()
        {
            scene = GetComponent<RoomScene>();
            fireMat = Resources.Load<Material>("Materials/Ogien");
            smokeMat = Resources.Load<Material>("Materials/Dym");
            fireTex = FireTexture();
            puffTex = PuffTexture();
            quad = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
            cube = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            ringMesh = GalaxyScene.RingMesh(0.86f, 1f, 48);
            block = new MaterialPropertyBlock();
            density = Application.isMobilePlatform ? 0.55f : 1f;
            root = new GameObject("Efekty").transform;
            root.SetParent(transform, false);
        }

        /// <summary>
        /// Seconds the local player's clicks should be ignored while a battle or death under their own fleet plays.
        /// </summary>
        public float HoldLeft => Mathf.Max(0, holdUntil - now);

        /// <summary>
        /// Only ever extends the lock. If the lock runs to now + 2, Hold(0.4) leaves it at now + 2.
        /// </summary>
        private void Hold(float seconds)
        {
            holdUntil = Mathf.Max(holdUntil, now + seconds);
        }

        /// <summary>
        /// The room is leaving: every particle, timer, battle and pending death is dropped.
        /// </summary>
        public void Clear()
        {
            // Timers and drivers are discarded without running, so queued deaths never reach their
            // done callbacks. The clock itself keeps running.
            foreach (var p in parts) if (p.O != null) Destroy(p.O.gameObject);
            parts.Clear(); timers.Clear(); drivers.Clear(); battles.Clear(); pendingKill.Clear();
            shake = 0; holdUntil = 0;
        }

        /// <summary>
        /// Plays one rounds bundle against what is on screen *now*, which is the state before its moves. Shooters
        /// and targets are found by id in the entity maps built from the snapshot just applied, and hits are placed
        /// back into the bundle's chronological order.
        /// </summary>
        public float Play(JObject r)
        {
            // Entries that are not JSON objects are ignored. A missing or empty list makes Play
            // return 0, meaning there is no battle time to wait for.
            var shots = (r?["shots"] as JArray)?.OfType<JObject>().ToList();
            var state = scene.State;
            if (shots == null || shots.Count == 0 || state == null) return 0;

            // Maps a unit uid to the entity that shows it. Fleet units map to their fleet id;
            // hostiles and bosses map to their own id.
            var units = new Dictionary<string, (string kind, string id)>();
            state.fleets.ForEach((id, f) => f.units.ForEach((_, u) => units[u.uid] = ("fleet", id)));
            state.hostiles.ForEach((id, _) => units[id] = ("hostile", id));
            state.bosses.ForEach((id, _) => units[id] = ("boss", id));
            // Each side is an array of ids. Involved looks for an exact string, such as "boss" or
            // the local player's id.
            var sides = (r["sides"] as JArray)?.OfType<JArray>().ToList() ?? new List<JArray>();
            bool Involved(string who) => sides.Any(s => s.Any(x => (string)x == who));
            var b = new Battle { T0 = now, End = Involved("boss") ? 5f : 3f };
            // Returns the shared Member for a uid, creating it on first use. Returns null when the
            // uid is unknown, or when the entity is neither on the board nor waiting in
            // pendingKill.
            Member Get(string uid)
            {
                if (uid == null || !units.TryGetValue(uid, out var u)) return null;
                string k = u.kind + ":" + u.id;
                if (b.Members.TryGetValue(k, out var ex)) return ex;
                // A unit already taken off the board for its death still takes part in the battle.
                var entity = scene.Entities.TryGetValue(u.id, out var e) ? e
                    : pendingKill.TryGetValue(k, out var d) ? d.E : null;
                return entity == null ? null : b.Members[k] = new Member { Kind = u.kind, Key = k, E = entity };
            }

            // At least one round, even when the field is missing or zero.
            int rounds = Mathf.Max(1, (int?)r["rounds"] ?? 1);
            // Splits End - 0.9 s evenly across the rounds, leaving 0.9 s for the last shells to
            // fly. For example, End 3 with 3 rounds gives a slot of 0.7 s.
            float slot = (b.End - 0.9f) / rounds;
            // Counts every shot in each round, including shots skipped later for an unknown side.
            // The spacing therefore stays the same whether or not those shots are drawn.
            var nshots = shots.GroupBy(s => (int?)s["round"] ?? 1).ToDictionary(g => g.Key, g => g.Count());
            var seen = new Dictionary<int, int>();
            var all = new List<(JObject s, Member a, Member t, float at, double cum)>();
            foreach (var s in shots)
            {
                var a = Get((string)s["attacker"]); var t = Get((string)s["target"]);
                if (a == null || t == null) continue;
                int round = (int?)s["round"] ?? 1;
                // order is this shot's index among the accepted shots of its round.
                seen.TryGetValue(round, out int order); seen[round] = order + 1;
                // Shots sit at evenly spaced midpoints within the first 85% of their round's slot.
                // For slot 0.7 and 3 shots in round 2, order 1 lands at 0.7 + 1.5/3 × 0.7 × 0.85 ≈
                // 1.0 s. A round beyond rounds is clamped into the last slot.
                float at = (Mathf.Min(round, rounds) - 1) * slot + (order + 0.5f) / nshots[round] * slot * 0.85f;
                // Uses the same flight formula as Shot, but measures between entity centers rather
                // than between the random muzzle and aim points.
                if ((bool?)s["killed"] == true) t.KillAt = Mathf.Max(t.KillAt, at + FlightTime(Vector3.Distance(a.E.T.position, t.E.T.position)));
                // Negative or missing damage counts as zero.
                t.Total += Math.Max(0, (double?)s["damage"] ?? 0);
                all.Add((s, a, t, at, t.Total));
            }
            if (all.Count == 0) return 0;

            foreach (var m in b.Members.Values) { m.E.Ship?.BattleStart(); m.E.Site?.BattleStart(); }
            battles.Add(b);
            // The board under your own ship is reordered when this bundle lands: lock the clicks until the
            // battle ends so the player aims at the ship they saw rather than the one that replaced it.
            if (Involved(scene.MyPlayerId)) Hold(b.End + 0.3f);
            // Past the cap only every stride-th shot is drawn; a killing shot always is.
            int stride = Math.Max(1, (int)Math.Ceiling(all.Count / (float)ShotCap));
            for (int i = 0; i < all.Count; i++)
            {
                var (s, a, t, at, cum) = all[i];
                // A killing shot is drawn even when the stride would skip it, so each death has a
                // visible cause.
                if (i % stride != 0 && (bool?)s["killed"] != true) continue;
                double damage = (double?)s["damage"] ?? 0;
                // Launch and impact are two chained timers. Muzzle and Aim are rolled at launch
                // time, and the impact waits for the flight time that Shot returns.
                Later(at, () =>
                {
                    // Either entity may already have been destroyed, for example by a death that
                    // finished first; Unity's null check catches this.
                    if (a.E.T == null || t.E.T == null) return;
                    Vector3 to = Aim(t);
                    float flight = Shot(Muzzle(a), to, a.Kind == "boss");
                    Later(flight, () =>
                    {
                        if (damage > 0) Hit(to, t.Kind == "boss" ? 0.9f : 0.6f);
                        else ShieldHit(to, t.Kind == "boss" ? 2.2f : 1.1f);
                        // cum / Total is the fraction of this member's damage shown so far. A
                        // member with zero total damage reports 1.
                        float p = t.Total > 0 ? (float)(cum / t.Total) : 1;
                        t.E.Ship?.BattleProgress(p); t.E.Site?.BattleProgress(p);
                    });
                });
            }
            // A death that arrived ahead of this bundle is timed to its battle line.
            foreach (var m in b.Members.Values)
                if (pendingKill.Remove(m.Key, out var done)) Claim(b, m, done);
            // The battle leaves the list at End + 0.1 s, so a Kill after that point no longer
            // finds it. Every member is pushed to full progress regardless of which shots were
            // drawn.
            Later(b.End + 0.1f, () => { battles.Remove(b); foreach (var m in b.Members.Values) { m.E.Ship?.BattleProgress(1); m.E.Site?.BattleProgress(1); } });
            // The caller gets the battle's length in seconds.
            return b.End;
        }

        /// <summary>
        /// Death from the event that carries it. A running battle that holds the unit times it; otherwise it waits
        /// briefly for one and then dies on its own.
        /// </summary>
        public void Kill(string kind, string id, float x, float y)
        {
            // Only these three kinds have death animations; anything else is ignored.
            if ((kind is not ("fleet" or "hostile" or "boss")) || id == null) return;
            var key = kind + ":" + id;
            // A second Kill for a key that is still waiting in pendingKill is ignored, so one
            // corpse gets one death.
            if (pendingKill.ContainsKey(key)) return;
            // own holds only for a fleet whose owner is the local player.
            bool own = kind == "fleet" && scene.State != null && scene.State.fleets.TryGetValue(id, out var fleet) && fleet.ownerId == scene.MyPlayerId;
            // Keep the clicks off a death happening under your own fleet. The spectator's deaths don't lock anyone.
            var entry = new Doomed { E = scene.TakeForDeath(id), Kind = kind, Id = id, Pos = scene.World(x, y), Own = own };
            // The lock applies only when an entity was actually taken off the board.
            if (entry.E != null && own) Hold(0.4f);
            // The first running battle that holds the key claims the death and times it.
            foreach (var b in battles)
                if (b.Members.TryGetValue(key, out var m)) { Claim(b, m, entry); return; }
            // A corpse can arrive ahead of its battle: hold this one for the battle to claim and still die on its
            // own when nobody arrives.
            pendingKill[key] = entry;
            // If Play claims the entry within 0.3 s, it is no longer in pendingKill and this timer
            // does nothing. The identity check also skips a newer entry stored under the same key.
            Later(0.3f, () =>
            {
                if (!pendingKill.TryGetValue(key, out var e) || e != entry) return;
                pendingKill.Remove(key);
                Die(entry, 0);
            });
        }

        /// <summary>
        /// One death per corpse, timed to the shot that closes its hull line, or to the end of the battle.
        /// </summary>
        private void Claim(Battle b, Member m, Doomed entry)
        {
            // Converts battle time into a delay from now. For example, KillAt 1.8 in a battle that
            // began 0.5 s ago gives a delay of 1.3; a time already past gives 0. Without a killing
            // shot, the death lands 0.3 s before End.
            float at = m.KillAt >= 0 ? m.KillAt : b.End - 0.3f;
            Die(entry, Mathf.Max(0, at - (now - b.T0)));
        }

        private void Die(Doomed e, float delay)
        {
            // The effects play at the entity's current position when there is one, and at the
            // event's position otherwise.
            Death(e.E, e.Kind, e.E != null ? e.E.T.position : e.Pos, e.Own, delay, () =>
            {
                // After the animation, the holder is destroyed, its id leaves scene.Dying, and the
                // scene is synced again from its current state.
                if (e.E == null) return;
                if (e.E.T != null) Destroy(e.E.T.gameObject);
                scene.Dying.Remove(e.Id);
                if (scene.State != null) scene.Sync(scene.State);
            });
        }

        /// <summary>
        /// A random launch point around the attacker. A boss fires from a 4-unit spread at 2.2 to
        /// 3.2 height; others fire from a 1.6-unit spread at 0.75.
        /// </summary>
        private static Vector3 Muzzle(Member m)
        {
            var c = m.E.T.position;
            return m.Kind == "boss"
                ? new Vector3(c.x + (UnityEngine.Random.value - 0.5f) * 4f, 2.2f + UnityEngine.Random.value, c.z + (UnityEngine.Random.value - 0.5f) * 4f)
                : new Vector3(c.x + (UnityEngine.Random.value - 0.5f) * 1.6f, 0.75f, c.z + (UnityEngine.Random.value - 0.5f) * 1.6f);
        }
        /// <summary>
        /// A random impact point, spread wider and higher on a boss hull.
        /// </summary>
        private static Vector3 Aim(Member m)
        {
            var c = m.E.T.position;
            return m.Kind == "boss"
                ? new Vector3(c.x + (UnityEngine.Random.value - 0.5f) * 3.6f, 1f + UnityEngine.Random.value * 1.8f, c.z + (UnityEngine.Random.value - 0.5f) * 3.6f)
                : new Vector3(c.x + (UnityEngine.Random.value - 0.5f) * 1.2f, 0.55f, c.z + (UnityEngine.Random.value - 0.5f) * 1.2f);
        }
        /// <summary>
        /// 0.28 s plus 0.012 s per unit, capped at 0.75 s. For example, 20 units gives 0.52 s, and
        /// the cap is reached at about 39 units.
        /// </summary>
        private static float FlightTime(float d) => Mathf.Min(0.75f, 0.28f + d * 0.012f);

        // --- emitters: every particle built through Add, so Clear() reaches all of them ---------------------------

        private void Smoke(Vector3 at, float s, int n = 4, float delay = 0, float life = 3.2f, float rise = 0.7f, float grow = 3.6f, float op = 0.55f, int color = 0x3B3733, int to = 0x6C6863)
        {
            // Puffs count n scaled by density, start up to 0.35 s late, drift upward under drag,
            // grow from 0.9·s to grow·s, and tint from color to to.
            for (int i = 0; i < Count(n); i++) Sprite(false, Hex(color), op, at + RandIn(0.5f * s, 0.4f), new Part
            {
                Delay = delay + UnityEngine.Random.value * 0.35f, Life = life * (0.75f + UnityEngine.Random.value * 0.5f),
                Vel = new Vector3((UnityEngine.Random.value - 0.5f) * 0.4f * s, rise * s * (0.6f + UnityEngine.Random.value * 0.8f), (UnityEngine.Random.value - 0.5f) * 0.4f * s),
                Drag = 0.5f, S0 = 0.9f * s, S1 = grow * s, C1 = Hex(to), FadeIn = 0.12f, FadeP = 1.4f, Spin = (UnityEngine.Random.value - 0.5f) * 0.6f
            });
        }

        /// <summary>
        /// Droplets start just above the water at y 0.05, are launched upward at a speed scaled by
        /// √s, and fall back under gravity 9.
        /// </summary>
        private void Splash(Vector3 at, float s, int n = 6)
        {
            for (int i = 0; i < Count(n); i++) Sprite(false, Hex(0xEAF6FF), 0.8f, new Vector3(at.x, 0.05f, at.z) + RandIn(0.35f * s, 0), new Part
            {
                Life = 0.9f + UnityEngine.Random.value * 0.5f,
                Vel = new Vector3((UnityEngine.Random.value - 0.5f) * 1.2f * s, (3f + UnityEngine.Random.value * 3.5f) * Mathf.Sqrt(s), (UnityEngine.Random.value - 0.5f) * 1.2f * s),
                Grav = 9, S0 = 0.35f * s, S1 = 1.1f * s, FadeP = 1.6f
            });
        }

        /// <summary>
        /// A flat ring at y 0.06 that widens from 0.4·s to to·s. A normal ring uses the smoke
        /// material and sort order 8; a fiery ring uses the fire material and order 9.
        /// </summary>
        private void Ring(Vector3 at, float s, float to = 7f, int color = 0xFFC890, float op = 0.65f, float life = 0.9f, bool normal = false)
            => Add(new Part { Life = life, S0 = 0.4f * s, S1 = to * s, FadeP = 1.2f, Flat = true },
                   ringMesh, normal ? smokeMat : fireMat, null, new Vector3(at.x, 0.06f, at.z), Hex(color), op, normal ? 8 : 9);

        /// <summary>
        /// Cube chips flung outward at a random angle, falling under gravity 11 while tumbling.
        /// Every third chip carries an ember sprite that follows it.
        /// </summary>
        private void Debris(Vector3 at, float s, int n)
        {
            for (int i = 0; i < Count(n); i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2, sp = (1.5f + UnityEngine.Random.value * 3.5f) * s;
                var d = Add(new Part
                {
                    Life = 3f, Grav = 11, Drag = 0.05f, Keep = true, FadeP = 0,
                    Vel = new Vector3(Mathf.Cos(a) * sp, (3f + UnityEngine.Random.value * 5f) * Mathf.Sqrt(s), Mathf.Sin(a) * sp),
                    Tumble = new Vector3(UnityEngine.Random.value - 0.5f, UnityEngine.Random.value - 0.5f, UnityEngine.Random.value - 0.5f) * (12 * Mathf.Rad2Deg)
                }, cube, smokeMat, null, at, Hex(0x2C2724), 1, 8);
                // Set after Add, so Keep is what preserves this flattened chip shape.
                d.O.localScale = new Vector3(1, 0.55f, 0.8f) * ((0.06f + UnityEngine.Random.value * 0.14f) * s);
                d.O.rotation = UnityEngine.Random.rotation;
                // The splash happens where the chip crosses the water.
                d.OnWater = () => Splash(d.O.position, 0.25f * s, 2);
                // Once the chip is destroyed, LateUpdate cuts the ember's life to its current age,
                // so it vanishes with the chip.
                if (i % 3 == 0) Sprite(true, Hex(0xFFB060), 0.9f, at, new Part { Life = 0.9f, S0 = 0.35f * s, S1 = 0.1f * s, Follow = d.O });
            }
        }

        /// <summary>
        /// A white flash, 7+3s fireballs and 10+4s sparks (both scaled by density), then optional
        /// debris, rings and splash, with smoke starting 0.15 s late.
        /// </summary>
        private void Explosion(Vector3 at, float s, int debris = 0, float ring = 0, bool splash = false, int smoke = 4)
        {
            Sprite(true, Color.white, 1, at, new Part { Life = 0.32f, S0 = 0.6f * s, S1 = 4.2f * s, FadeP = 1.6f });
            for (int i = 0; i < Count(7 + 3 * s); i++)
            {
                var dv = RandIn(0.55f * s, 0.6f);
                Sprite(true, Hex(0xFFF1C0), 1, at + dv, new Part
                {
                    Delay = UnityEngine.Random.value * 0.12f * s, Life = 0.55f + UnityEngine.Random.value * 0.6f,
                    Vel = dv * 2.2f + new Vector3(0, 0.9f * s, 0), Drag = 1.6f, S0 = 0.6f * s,
                    S1 = (1.6f + UnityEngine.Random.value) * s, C1 = Hex(0x9A2600), FadeP = 1.3f, Spin = (UnityEngine.Random.value - 0.5f) * 2
                });
            }
            for (int i = 0; i < Count(10 + 4 * s); i++)
            {
                var dv = RandIn(1, 1).normalized * ((4f + UnityEngine.Random.value * 6f) * Mathf.Sqrt(s));
                // The vertical component is folded upward and lifted by 1.5, so no spark starts
                // off heading down.
                dv.y = Mathf.Abs(dv.y) + 1.5f;
                Sprite(true, Hex(0xFFD27A), 1, at, new Part { Life = 0.45f + UnityEngine.Random.value * 0.5f, Vel = dv, Grav = 9, S0 = 0.16f * s, S1 = 0.05f * s });
            }
            if (debris > 0) Debris(at, s, debris);
            if (ring > 0) { Ring(at, s, ring); Ring(at, s, ring * 0.75f, normal: true, color: 0xF3F8FF, op: 0.35f, life: 2.2f); }
            if (splash) Splash(at, s, 7);
            Smoke(at, s, smoke, 0.15f);
        }

        /// <summary>
        /// A muzzle flash, a lingering smoke puff, and a three-sprite tracer along an arc. Returns
        /// the flight time so the caller can schedule the impact.
        /// </summary>
        private float Shot(Vector3 from, Vector3 to, bool heavy)
        {
            float d = Vector3.Distance(from, to);
            float dur = FlightTime(d);
            // The arc peaks at its midpoint: 4·arc·k(1 - k) equals arc at k = 0.5. A 10-unit shot
            // peaks 1.4 above the straight line; short shots still lift by 0.6.
            float arc = Mathf.Max(0.6f, d * 0.14f);
            Sprite(true, Hex(0xFFF4D0), 1, from, new Part { Life = 0.13f, S0 = heavy ? 0.8f : 0.45f, S1 = heavy ? 1.9f : 1.1f });
            Sprite(false, Hex(0xB9B4AD), 0.4f, from, new Part
            {
                Life = 1.4f, Vel = new Vector3(0, 0.35f, 0), Drag = 0.8f, S0 = heavy ? 0.6f : 0.35f,
                S1 = heavy ? 2f : 1.3f, FadeIn = 0.1f, FadeP = 1.4f
            });
            var fire = Hex(heavy ? 0xFF9A55 : 0xFFF0A0);
            float core = heavy ? 0.5f : 0.3f;
            // Each trailing copy is 22% smaller, 0.32 dimmer and 0.04 s behind: sizes core × 1,
            // 0.78, 0.56 and opacities 1, 0.68, 0.36. Life grows by the lag so each copy still
            // reaches the target.
            for (int i = 0; i < 3; i++)
            {
                float sz = core * (1 - i * 0.22f);
                Sprite(true, fire, 1 - i * 0.32f, from, new Part
                {
                    Life = dur + i * 0.04f,
                    Path = k => { var p = Vector3.Lerp(from, to, k); p.y = from.y + (to.y - from.y) * k + 4 * arc * k * (1 - k); return p; },
                    Lag = i * 0.04f, Dur = dur, S0 = sz, S1 = sz, FadeP = 0.2f
                });
            }
            return dur;
        }

        /// <summary>
        /// A bright flash where a shot lands, with fiery puffs, sparks and a little smoke.
        /// </summary>
        private void Hit(Vector3 at, float s)
        {
            Sprite(true, Color.white, 1, at, new Part { Life = 0.2f, S0 = 0.4f * s, S1 = 2.4f * s, FadeP = 1.5f });
            for (int i = 0; i < Count(3); i++)
            {
                var dv = RandIn(0.4f * s, 0.6f);
                // Fireballs spread sideways from the impact but all rise at the same 0.8.
                var od = dv * 3f; od.y = 0.8f;
                Sprite(true, Hex(0xFFE2A0), 1, at + dv, new Part
                {
                    Life = 0.4f + UnityEngine.Random.value * 0.3f, Vel = od, Drag = 1.5f,
                    S0 = 0.5f * s, S1 = 1.3f * s, C1 = Hex(0xA33000), FadeP = 1.3f
                });
            }
            // the cinders thrown out from the impact point, a light shower along the surface
            for (int i = 0; i < Count(5); i++)
            {
                // The vertical component is folded upward and lifted by 1, so cinders always leave
                // the surface.
                var od = RandIn(1f, 1).normalized * (3f + UnityEngine.Random.value * 3f); od.y = Mathf.Abs(od.y) + 1;
                Sprite(true, Hex(0xFFD27A), 1, at, new Part { Life = 0.35f + UnityEngine.Random.value * 0.3f, Vel = od, Grav = 9, S0 = 0.12f, S1 = 0.04f });
            }
            Smoke(at, s * 0.7f, 1, life: 2f, rise: 0.7f, grow: 2.6f);
        }


        // A shot that does no damage flashes on the shield instead.
        private void ShieldHit(Vector3 at, float r)
            => Sprite(true, Hex(0x6FE8FF), 0.8f, at, new Part { Life = 0.3f, S0 = 0.9f * r, S1 = 2.2f * r, FadeP = 1.2f });

        // --- death animations ------------------------------------------------------------------------------------

        /// <summary>
        /// The death: kind-specific flames at the rig followed by the hull going down, then done.
        /// </summary>
        private void Death(RoomScene.Entity e, string kind, Vector3 at, bool own, float d, Action done)
        {
            // Bosses get their own sequence and timing.
            if (kind == "boss") { BossDeath(e, at, d, done); return; }
            // Fleet deaths play bigger (1.3) than hostile deaths (1.1).
            float s = kind == "hostile" ? 1.1f : 1.3f;
            var top = new Vector3(at.x, 0.7f, at.z);
            Later(d, () =>
            {
                // The ring and component hooks switch together with the first blast, not when Kill
                // arrives.
                if (e?.Ring != null) e.Ring.gameObject.SetActive(false);
                if (e?.Ship != null) e.Ship.Dying();
                if (e?.Site != null) e.Site.Dying();
                Explosion(top, s, debris: 14, ring: 4, splash: true, smoke: 5);
                Later(0.35f, () => Explosion(top + new Vector3((UnityEngine.Random.value - 0.5f) * 1.6f, 0.1f, (UnityEngine.Random.value - 0.5f) * 1.6f), 0.8f * s, debris: 6, smoke: 3));
                // Your own ship going is the screen's central event, so it earns the bigger shake.
                shake = Mathf.Max(shake, own ? 0.45f : 0.12f);
            });
            // With no entity there is no hull to sink, so done runs once the blasts and smoke have
            // had 3 s.
            if (e == null) { Later(d + 3.0f, done); return; }
            // The hull is animated through the pivot, so the holder's own transform is never
            // moved.
            var pivot = Pivot(e.T);
            float dir = UnityEngine.Random.value < 0.5f ? -1 : 1;
            Later(d + 0.05f, () => Flames(pivot, new[]
            {
                new Vector3(0.3f, 0.5f, 0.2f), new Vector3(-0.3f, 0.45f, -0.5f), new Vector3(0, 0.6f, 0.7f)
            }, s: 0.75f, life: 3.55f, flicker: 14, 1f));
            // Over 3.4 s the hull pitches back and rolls to one random side, reaching full roll at
            // k = 0.625 because of k × 1.6. Meanwhile it sinks 3.4 units, slowly at first.
            Drive(d + 0.2f, 3.4f, (k, _) =>
            {
                if (pivot == null) return;
                pivot.localRotation = Quaternion.Euler(-0.42f * EaseIn(k) * Mathf.Rad2Deg, 0, dir * 1.05f * EaseOut(Mathf.Min(1, k * 1.6f)) * Mathf.Rad2Deg);
                pivot.localPosition = Vector3.down * (3.4f * EaseIn(k));
            });
            // One smoke puff every 0.12 s for 2.6 s, with opacity easing down to 40% of its start.
            Emitter(d + 0.3f, 2.6f, 0.12f, k => Smoke(new Vector3(at.x, 0.8f, at.z), 0.9f, 1, life: 3.2f, rise: 1.1f, grow: 3.6f, op: 0.5f * (1f - k * 0.6f)));
            Later(d + 2.6f, () => Ring(at, 1f, 3f, normal: true, color: 0xF3F8FF, op: 0.3f, life: 1.8f));
            // Done fires at d + 4, after the sinking drive ends at d + 3.6.
            Later(d + 4, done);
        }

        /// <summary>
        /// Explosions across the hull, then the main blast, and the hull sinking and flattening under its own smoke.
        /// </summary>
        private void BossDeath(RoomScene.Entity e, Vector3 c, float d, Action done)
        {
            // top is the model's bounds height, or 3 when no "Model" child exists.
            var boss = e?.T.Find("Model");
            float top = boss != null ? Models.BoundsOf(boss).max.y : 3;
            // Random points within ±2.24 units of the center horizontally, at heights between y0
            // and y1.
            Vector3 Spot(float y0, float y1) => new Vector3(c.x + (UnityEngine.Random.value - 0.5f) * 3.2f * 1.4f,
                                                            y0 + UnityEngine.Random.value * (y1 - y0),
                                                            c.z + (UnityEngine.Random.value - 0.5f) * 3.2f * 1.4f);
            Later(d, () =>
            {
                if (e?.Ring != null) e.Ring.gameObject.SetActive(false);
                if (e?.Site != null) e.Site.Dying();
            });
            // Seven blasts about 0.3 s apart with up to 0.15 s of jitter; the last lands by d +
            // 1.95.
            for (int i = 0; i < 7; i++)
                Later(d + i * 0.3f + UnityEngine.Random.value * 0.15f, () =>
                {
                    Explosion(Spot(0.6f, Mathf.Max(1.2f, top)), 1.1f + UnityEngine.Random.value * 0.5f, debris: 5, ring: 0, false, 2);
                    shake = Mathf.Max(shake, 0.18f);
                });
            // The main blast follows the last hull blast.
            float main = d + 2.3f;
            Later(main, () =>
            {
                var mid = new Vector3(c.x, 1.5f, c.z);
                Explosion(mid, 3.2f, debris: 34, ring: 5, splash: true, smoke: 8);
                Later(0.25f, () => Explosion(mid + new Vector3(1.5f, 0.6f, -1f), 2, debris: 10, smoke: 4));
                // Assigned outright rather than via Max: this is the strongest shake in the class.
                shake = 1;
            });
            // A steady cloud rises all the while the hull sinks.
            Emitter(main + 0.2f, 5.5f, 0.14f, k => Smoke(new Vector3(c.x + (UnityEngine.Random.value - 0.5f) * 2f, 1.6f, c.z + (UnityEngine.Random.value - 0.5f) * 2f), 2f, 1, life: 5f, rise: 1.2f, grow: 3.8f, op: 0.62f * (1f - k * 0.5f), color: 0x2A2724, to: 0x5A5652));
            // Without a model, done waits for the smoke emitter, which ends at main + 5.7.
            if (boss == null) { Later(main + 5, done); return; }
            var pivot = Pivot(e.T);
            // Flame points are taken relative to the center, so Flames places them in the pivot's
            // space and they sink with the hull. They last until main + 4.3.
            Later(d + 0.3f, () => Flames(pivot, Enumerable.Range(0, 6).Select(_ =>
                Spot(0.8f, Mathf.Max(1.3f, top)) - c).ToList(), s: 1.5f, life: main + 4.3f - d, flicker: 12, 0.5f));
            // Over 4.6 s the hull sinks 5 units, tilts slightly, and flattens to 70% of its
            // height.
            Drive(main, 4.6f, (k, _) =>
            {
                if (pivot == null) return;
                pivot.localPosition = Vector3.down * (5f * EaseIn(k));
                pivot.localRotation = Quaternion.Euler(-0.08f * EaseOut(k) * Mathf.Rad2Deg, 0, 0.16f * EaseOut(k) * Mathf.Rad2Deg);
                pivot.localScale = new Vector3(1, 1 - 0.3f * EaseOut(k), 1);
            });
            Later(main + 4.2f, () => Ring(c, 2f, 4f, normal: true, color: 0xF3F8FF, op: 0.35f, life: 2.4f));
            Later(main + 6, done);
        }

        /// <summary>
        /// Reparents the hull model under a pivot the death drives, so the ship keeps its own model and materials.
        /// </summary>
        private static Transform Pivot(Transform holder)
        {
            // The new pivot sits at the holder's origin. The model keeps its local transform under
            // it, so nothing jumps when it is reparented.
            var p = new GameObject("Zatonięcie").transform;
            p.SetParent(holder, false);
            var model = holder.Find("Model");
            if (model != null) model.SetParent(p, false);
            return p;
        }

        /// <summary>
        /// Sprites are parented to the pivot so they ride the moving hull. Flicker pulses their
        /// size by ±24%.
        /// </summary>
        private void Flames(Transform pivot, IEnumerable<Vector3> points, float s, float life, float flicker, float fadeP)
        {
            if (pivot == null) return;
            foreach (var p in points)
                Sprite(true, Hex(0xFFA040), 0.9f, pivot.TransformPoint(p), new Part { Life = life, S0 = s, S1 = s, Flicker = flicker, FadeP = fadeP }, pivot);
        }

        // --- machinery -------------------------------------------------------------------------------------------

        private void Later(float delay, Action fn) => timers.Add((now + Mathf.Max(0, delay), fn));

        /// <summary>
        /// The start time is fixed at scheduling time. The last call always receives k = 1 before
        /// removal, so the final pose is always applied.
        /// </summary>
        private void Drive(float delay, float dur, Action<float, float> update) => drivers.Add((now + delay, dur, update));

        /// <summary>
        /// Throttles a driver to at most one call per `every` seconds of elapsed time, starting at
        /// t = 0. Frames longer than `every` yield fewer calls.
        /// </summary>
        private void Emitter(float delay, float dur, float every, Action<float> fn)
        {
            float next = 0;
            Drive(delay, dur, (k, t) => { if (t < next) return; next = t + every; fn(k); });
        }

        /// <summary>
        /// Fire sprites use the fire texture and sort order 9; smoke sprites use the puff texture
        /// and order 8.
        /// </summary>
        private Part Sprite(bool fire, Color color, float op, Vector3 at, Part p, Transform parent = null)
            => Add(p, quad, fire ? fireMat : smokeMat, fire ? fireTex : puffTex, at, color, op, fire ? 9 : 8, parent, sprite: true);

        /// <summary>
        /// Builds the effect object, sets its world position after parenting, and records the look
        /// parameters. A delayed part starts inactive and is switched on by LateUpdate once its age
        /// reaches 0. Style(p, 0) gives it its first-frame look immediately.
        /// </summary>
        private Part Add(Part p, Mesh mesh, Material material, Texture tex, Vector3 at, Color color, float op, int order,
                         Transform parent = null, bool sprite = false)
        {
            var go = new GameObject("Efekt", typeof(MeshFilter), typeof(MeshRenderer));
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            p.R = go.GetComponent<MeshRenderer>();
            p.R.sharedMaterial = material;
            p.R.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            p.R.receiveShadows = false;
            p.R.sortingOrder = order;
            p.O = go.transform;
            p.O.SetParent(parent != null ? parent : root, false);
            p.O.position = at;
            p.Tex = tex; p.C0 = color; p.Op = op; p.Sprite = sprite;
            p.Roll = UnityEngine.Random.value * 360;
            p.Born = now + p.Delay;
            go.SetActive(p.Delay <= 0);
            Style(p, 0);
            parts.Add(p);
            return p;
        }

        /// <summary>
        /// Size eases out from S0 to S1. Alpha is (Op × fade-in ramp × (1 - k)^FadeP)^1.5. For Op 1
        /// and FadeP 1.6 at k = 0.5, that is 0.5^1.6 ≈ 0.33, then ≈ 0.19.
        /// </summary>
        private void Style(Part p, float k)
        {
            float s = p.S0 + (p.S1 - p.S0) * EaseOut(k);
            if (p.Flicker > 0) s *= 1f + Mathf.Sin(now * p.Flicker + p.Roll) * 0.24f;
            if (p.Flat) p.O.localScale = new Vector3(s, 1, s);
            else if (!p.Keep) p.O.localScale = Vector3.one * s;
            // Sprites copy scene.Map's rotation, then roll about their own z.
            if (p.Sprite) p.O.rotation = scene.Map.transform.rotation * Quaternion.Euler(0, 0, p.Roll);
            var color = p.C1 is Color c1 ? Color.Lerp(p.C0, c1, k) : p.C0;
            color.a = Mathf.Pow(p.Op * (p.FadeIn > 0 ? Mathf.Min(1, k / p.FadeIn) : 1) * Mathf.Pow(1 - k, p.FadeP), AlphaGamma);
            // Cleared each time so a texture set for one part does not carry over to a part
            // without one, such as a ring or debris.
            block.Clear();
            if (p.Tex != null) block.SetTexture(BaseMap, p.Tex);
            block.SetColor(BaseColor, color);
            p.R.SetPropertyBlock(block);
        }

        /// <summary>
        /// The order matters. The clock advances first, then timers, then drivers, then parts, so a
        /// part spawned by a timer is styled the same frame. Shake comes last.
        /// </summary>
        void LateUpdate()
        {
            float dt = Time.deltaTime;
            now += dt;
            // Walking backward means callbacks appended during the loop are not reached until the
            // next frame, so Later(0) from inside a timer fires one frame later.
            for (int i = timers.Count - 1; i >= 0; i--)
                if (timers[i].at <= now) { var fn = timers[i].fn; timers.RemoveAt(i); fn(); }
            for (int i = drivers.Count - 1; i >= 0; i--)
            {
                var (at, dur, update) = drivers[i];
                if (now < at) continue;
                // k reaches 1 once dur seconds have passed; the driver is removed right after that
                // call.
                float k = Mathf.Min(1, (now - at) / dur);
                update(k, now - at);
                if (k >= 1) drivers.RemoveAt(i);
            }
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                var p = parts[i];
                // Objects destroyed elsewhere, for example along with a destroyed holder, are
                // dropped here.
                if (p.O == null) { parts.RemoveAt(i); continue; }
                float age = now - p.Born;
                // Still waiting for its delay.
                if (age < 0) continue;
                if (!p.O.gameObject.activeSelf) p.O.gameObject.SetActive(true);
                float k = Mathf.Min(1, age / p.Life);
                // The path parameter trails by Lag and stays at the endpoint once reached.
                if (p.Path != null) p.O.position = p.Path(Mathf.Clamp01((age - p.Lag) / p.Dur));
                else if (!ReferenceEquals(p.Follow, null))
                {
                    // ReferenceEquals tells "no target" apart from "target destroyed". A destroyed
                    // target ends the part this frame.
                    if (p.Follow) p.O.position = p.Follow.position; else p.Life = Mathf.Min(p.Life, age);
                }
                else if (p.Vel is Vector3 v)
                {
                    // Exponential drag stays the same at any frame rate.
                    if (p.Drag > 0) v *= Mathf.Exp(-p.Drag * dt);
                    v.y -= p.Grav * dt;
                    p.Vel = v;
                    p.O.position += v * dt;
                    if (p.Tumble != Vector3.zero) p.O.Rotate(p.Tumble * dt, Space.World);
                    if (p.OnWater != null && p.O.position.y < 0) { p.OnWater(); p.OnWater = null; p.Life = age; }
                }
                p.Roll += p.Spin * Mathf.Rad2Deg * dt;
                Style(p, k);
                // Removed once its life is spent, including after OnWater or a lost Follow target
                // cut it short.
                if (k >= 1) { parts.RemoveAt(i); Destroy(p.O.gameObject); }
            }
            // At rate 3.2 the shake halves about every 0.22 s and snaps to 0 below 0.005. The
            // jitter scales with scene.Map.Distance.
            shake *= Mathf.Exp(-dt * 3.2f);
            if (shake < 0.005f) shake = 0;
            if (shake > 0)
                scene.Map.transform.position += new Vector3(UnityEngine.Random.value - 0.5f, (UnityEngine.Random.value - 0.5f) * 0.6f, UnityEngine.Random.value - 0.5f) * (shake * 0.025f * scene.Map.Distance);
        }

        /// <summary>
        /// At least one particle always appears. On mobile, 7 × 0.55 = 3.85 rounds to 4.
        /// </summary>
        private int Count(float n) => Mathf.Max(1, Mathf.RoundToInt(n * density));
        private static float EaseIn(float k) => k * k;
        private static float EaseOut(float k) => 1 - (1 - k) * (1 - k);
        /// <summary>
        /// Packs 0xRRGGBB into an opaque color.
        /// </summary>
        private static Color Hex(int rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);

        /// <summary>
        /// A random direction scaled by r times the cube root of a random value. The vertical part
        /// is folded upward and scaled by up, so up = 0 keeps the point flat.
        /// </summary>
        private static Vector3 RandIn(float r, float up = 0.6f)
        {
            var v = new Vector3(UnityEngine.Random.value * 2 - 1, UnityEngine.Random.value * 2 - 1, UnityEngine.Random.value * 2 - 1).normalized
                    * (r * Mathf.Pow(UnityEngine.Random.value, 1f / 3));
            v.y = Mathf.Abs(v.y) * up;
            return v;
        }

        // --- textures ----------------------------------------------------------------------------------------------

        private static Texture2D FireTexture()
        {
            (float at, Color c)[] stops = { (0f, new Color(1, 1, 0.9411765f, 1)), (.2f, new Color(1, 0.8862745f, 0.5882353f, .95f)),
                                            (.5f, new Color(1, 0.5176471f, 0.17254902f, .5f)), (1f, new Color(0.5882353f, 0.11764706f, 0, 0)) };
            // A 64 × 64 radial gradient: each pixel's distance from the center, normalized to the
            // radius and clamped to 1, is interpolated between the surrounding stops.
            var px = new Color[64 * 64];
            for (int i = 0; i < px.Length; i++)
            {
                float d = Mathf.Min(1, Vector2.Distance(new Vector2(i % 64 + .5f, i / 64 + .5f), new Vector2(32, 32)) / 32f);
                // The last stop sits at 1 and d never exceeds 1, so j stops by index 3.
                int j = 1;
                while (stops[j].at < d) j++;
                px[i] = Color.Lerp(stops[j - 1].c, stops[j].c, (d - stops[j - 1].at) / (stops[j].at - stops[j - 1].at));
            }
            return MakeTexture(64, px);
        }

        private static Texture2D PuffTexture()
        {
            // Eighteen random soft discs are composited one over another, so the puff's shape
            // changes every run.
            var px = new Color[128 * 128];
            for (int p = 0; p < 18; p++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2, d = UnityEngine.Random.value * 128 * 0.2f;
                var c = new Vector2(64 + Mathf.Cos(a) * d, 64 + Mathf.Sin(a) * d);
                float rad = 128 * (0.14f + UnityEngine.Random.value * 0.16f);
                float shade = (205 + Mathf.Floor(UnityEngine.Random.value * 50)) / 255f;
                for (int i = 0; i < px.Length; i++)
                {
                    float k = Vector2.Distance(new Vector2(i % 128 + .5f, i / 128 + .5f), c) / rad;
                    if (k >= 1) continue;
                    // Each disc's weight falls linearly from 0.55 at its center to 0 at its rim.
                    float w = 0.55f * (1 - k);
                    var q = px[i];
                    // Standard over-compositing, which leaves the colors premultiplied by alpha.
                    px[i] = new Color(shade * w + q.r * (1 - w), shade * w + q.g * (1 - w), shade * w + q.b * (1 - w), w + q.a * (1 - w));
                }
            }
            // unpremultiply so bilinear taps aren't cut by alpha
            for (int i = 0; i < px.Length; i++)
                if (px[i].a > 0) px[i] = new Color(px[i].r / px[i].a, px[i].g / px[i].a, px[i].b / px[i].a, px[i].a);
            return MakeTexture(128, px);
        }

        /// <summary>
        /// Single-level RGBA32 texture with clamped edges; Apply(false, true) uploads it and makes
        /// it no longer readable from script.
        /// </summary>
        private static Texture2D MakeTexture(int n, Color[] px)
        {
            // Raise the alpha to a power so the soft edges are not washed out.
            for (int i = 0; i < px.Length; i++) px[i].a = Mathf.Pow(px[i].a, AlphaGamma);
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixels(px);
            t.Apply(false, true);
            return t;
        }
    }
}
