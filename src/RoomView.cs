/*
 * Runs one galaxy room's 3D scene and its side UI. A room connection joins the room and pushes
 * server schema state, which is stored, synced into the scene and used to track raid start clocks.
 * Timers refresh the player's base and dock roster and the flyer status over REST. Clicks on scene
 * entities, the sea or list rows set the selected fleet and entity, then rebuild the fleet list
 * and the detail card; card buttons send orders through the connection or REST endpoints. Lists
 * and cards are built into a fresh element and moved in only when a text fingerprint changes;
 * otherwise only their ETA labels tick. Build must run first: it creates the elements and
 * subscribes the handlers that its detach callback removes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Colyseus.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using KeelToOrbit.Schema;

namespace KeelToOrbit {
	/// <summary>
	/// Widok pokoju galaktyki, 3D: okręty, bazy, bossy i surowce na scenie. Kliknięcie
	/// obiektu otwiera kartę z boku, klik w morze wysyła wybrany okręt. Stan
	/// idzie ze schematu serwera, odpowiedzi i powiadomienia przez Colyseus.
	/// </summary>
	public class RoomView {
		private readonly GuideCard guide = new GuideCard("room");
		private readonly LanesBar lanes = new LanesBar();
		private readonly ResBar resBar = new ResBar();
		private readonly string galaxyRoomId;
		private readonly RoomLink link = new RoomLink();
		/// <summary>
		/// Fleet id to dock number from the last base read, with -1 for a ship without a dock.
		/// LoadDocks overwrites entries but never clears the map, so an id keeps its last value.
		/// Controllable treats -1 as not controllable and treats a missing id as controllable.
		/// </summary>
		private readonly Dictionary<string, int> docks = new Dictionary<string, int>();
		/// <summary>
		/// Ids of fleets whose base record has captain == false. The set is rebuilt on each
		/// successful LoadDocks. Order and Action consult it to refuse or disable orders other than
		/// return.
		/// </summary>
		private readonly HashSet<string> noCaptain = new HashSet<string>();
		/// <summary>
		/// Boss id to the raid start time in Ui.Now milliseconds, plus whether that time is only
		/// estimated. TrackRaids fills it and RaidGroup shows it as the countdown.
		/// </summary>
		private readonly Dictionary<string, (long at, bool estimated)> raidStarts = new Dictionary<string, (long at, bool estimated)>();
		/// <summary>
		/// Boss ids last seen with no raid open. TrackRaids uses this to tell a raid opened while
		/// this view watched from one already running when the view first saw it.
		/// </summary>
		private readonly HashSet<string> raidIdle = new HashSet<string>();
		/// <summary>
		/// Five minutes (300000 ms). This is added to the current time when a raid is seen opening,
		/// and it caps estimated start times.
		/// </summary>
		const long BossWindowMs = 5 * 60 * 1000;
		/// <summary>
		/// Once an exact start time is this close (10000 ms) or already past, RaidGroup shows the
		/// locked hint.
		/// </summary>
		const long BossLockMs = 10 * 1000;
		/// <summary>
		/// Raid members at index 5 and above are drawn as reserve. The count row shows this as the
		/// maximum.
		/// </summary>
		const int BossRaidMax = 5;
		/// <summary>
		/// Fleet JSON records from /api/base keyed by fleet id, cleared and refilled on each
		/// successful LoadDocks. They cover ships outside this room, which lets the list and
		/// RemoteShip show ships the room state does not hold.
		/// </summary>
		private readonly Dictionary<string, JObject> shipRecords = new Dictionary<string, JObject>();
		VisualElement screen, fleetList, card;
		Label title;
		MapState state;
		string selectedFleet, selectedEntity;
		int relocateTokens;
		string homeRoomId;
		bool relocating;
		RoomScene Scene => App.I.Room3D;
		static JObject units;
		bool centred, captainBlocked;
		string cardKey, fleetsKey;
		/// <summary>
		/// Last /api/flyer response. It drives the flyer banner, flyer boss cards and FlyerCheck,
		/// and it stays as it was when a reload fails.
		/// </summary>
		JObject flyer;
		/// <summary>
		/// Ui.Now of the last flyer load attempt, set even when the load fails. Build's poll timer
		/// and the ticket wait in FlyerCheck measure from it.
		/// </summary>
		long flyerAt;
		/// <summary>
		/// Guards LoadFlyer so that overlapping calls from timers and buttons do not run two
		/// requests at once.
		/// </summary>
		bool flyerLoading;
		/// <summary>
		/// Zone index of this room, taken only for one zone id in Start and 0 elsewhere. It
		/// shortens the flyer poll interval, sets the tier needed in FlyerCheck and picks the
		/// default fly target.
		/// </summary>
		int zoneIdx;
		/// <summary>
		/// lastBaseCard is the whole base JSON handed to DockSwap buttons through a lambda, so they
		/// always read the newest copy. flyerDock is the flyer's dock entry used by FlyerCard.
		/// </summary>
		JObject lastBaseCard, flyerDock;
		/// <summary>
		/// Id of the room last picked in the fly dropdown. It keeps the choice when the card is
		/// rebuilt every second.
		/// </summary>
		string flyTarget;
		JObject repairState;
		/// <summary>
		/// reconnects is static, so the retry count carries across RoomView instances. Both
		/// Reconnect and the catch in Start read and advance it.
		/// </summary>
		VisualElement flyerBar; string flyerBarKey; static int reconnects;
		/// <summary>
		/// layoutOnly is set when ShowLayout drew the room without joining. The card then shows
		/// only nodes and bosses, actions are disabled, and quick orders are ignored. reconnecting
		/// stops Reconnect from scheduling twice in one view.
		/// </summary>
		bool layoutOnly, reconnecting;
		/// <summary>
		/// These static start-up switches are read in Centre and RunFxTest. FleetAtStart and
		/// QuickAtStart are cleared after use; the others stay set.
		/// </summary>
		public static bool FxTest;
		public static bool FxBoss;
		public static bool CloseUp;
		public static bool Overview;
		public static Vector3? CameraAt;
		public static string FleetAtStart;
		public static string QuickAtStart;
		public static string SelectAtStart;
		public static long FxTestDelayMs = 12000;
		public RoomView(string galaxyRoomId) { this.galaxyRoomId = galaxyRoomId; }

		/// <summary>
		/// Builds the screen tree and subscribes to scene and app events. It starts three timers
		/// and launches Start without awaiting it, so the method returns before the room is joined.
		/// </summary>
		public VisualElement Build() {
			screen = new VisualElement { pickingMode = PickingMode.Ignore };
			screen.AddToClassList("kto-base"); screen.AddToClassList("with-side");
			var tags = new RoomTags();
			screen.Add(tags.Layer);
			// Every(0) repeats the tag update on each scheduler tick, so the tags can follow the
			// scene.
			screen.schedule?.Execute(() => tags.Update(Scene)).Every(0);

			var side = new VisualElement(); side.AddToClassList("kto-side");
			title = new Label("…") { name = "side-title" };
			side.Add(title);
			fleetList = new ScrollView(); fleetList.AddToClassList("kto-fleets");
			side.Add(fleetList);
			screen.Add(side);

			card = new VisualElement(); card.AddToClassList("kto-roomcard");
			card.style.display = DisplayStyle.None;
			screen.Add(card);

			Scene.EntityClicked += OnEntity;
			Scene.EntityRightClicked += QuickOrder;
			Scene.SeaClicked += OnSea;
			App.Resumed += OnResume;
			// Detaching the screen undoes every subscription made above, leaves the room and
			// clears the scene. Without this, a later view would also receive clicks aimed at this
			// one.
			screen.RegisterCallback<DetachFromPanelEvent>(_ => {
				Scene.EntityClicked -= OnEntity;
				Scene.EntityRightClicked -= QuickOrder;
				Scene.SeaClicked -= OnSea;
				App.Resumed -= OnResume;
				link.Leave();
				Scene.Clear();
			});
			// Once a second the flyer banner and fleet list refresh, and the open card is rebuilt
			// from current state. Swap keeps these rebuilds cheap when nothing changed.
			screen.schedule?.Execute(() => {
				FlyerBar();
				if (state == null) return;
				RenderFleets();
				if (selectedEntity != null) ShowCard(selectedEntity);
			}).Every(1000);
			screen.schedule?.Execute(async () => await LoadDocks()).Every(5000);
			// Checked each second against flyerAt. In a zone with index above 0 the flyer reloads
			// every 5 s. Otherwise it reloads every 15 s when the flyer is unlocked or has a
			// pending attack, and every 60 s in all other cases. Example: zoneIdx 0 with an
			// unlocked flyer reloads once Ui.Now - flyerAt reaches 15000.
			screen.schedule?.Execute(() => {
				var interval = zoneIdx > 0 ? 5000 : (bool?)flyer?["unlocked"] == true || flyer?["attack"] is JObject ? 15000 : 60000;
				if (Ui.Now - flyerAt >= interval) LoadFlyer();
			}).Every(1000);
			Start();
			screen.Add(lanes.El);
			flyerBar = new VisualElement();
			flyerBar.AddToClassList("kto-flyerbar");
			flyerBar.style.display = DisplayStyle.None;
			screen.Add(flyerBar);
			screen.Add(guide.El);
			screen.Add(TopBar.Build("room", resBar.El, () => link.Leave()));
			return screen;
		}

		/// <summary>
		/// Loads unit definitions once per process into the static cache. It wires the link
		/// handlers before Join so the first state update reaches Changed. Docks are loaded before
		/// joining so Centre can tell which ships are controllable. After joining it fills the
		/// title and zone from the galaxy list and loads the flyer.
		/// </summary>
		async Task Start() {
			try {
				if (units == null) units = await Api.Get("/api/units");
				Scene.MyPlayerId = Session.PlayerId;
				Scene.IsAlly = IsAlly;
				// Each state update replaces state, syncs the scene and updates raid clocks.
				// Centre runs only on the first update because it sets centred.
				link.Changed += s => {
					state = s;
					Scene.Sync(s);
					TrackRaids();
					if (!centred) {
						Centre();
						if (FxTest) screen.schedule?.Execute(RunFxTest).StartingIn(FxTestDelayMs);
					}
				};
				link.Message += Notice;
				link.Left += _ => Reconnect();
				await LoadDocks();
				News.Hold(Tr.T("views3d.room.connecting"));
				await link.Join(galaxyRoomId);
				News.Hold(null);
				// A successful join resets the shared retry count, so later drops start again from
				// the shortest delay.
				reconnects = 0;
				if (await Social.Poll() && selectedEntity != null) ShowCard(selectedEntity);
				var rooms = (await Api.Get("/api/galaxy"))["rooms"] as JArray;
				var room = rooms?.FirstOrDefault(r => (string)r["id"] == galaxyRoomId);
				title.text = (string)room?["name"] ?? galaxyRoomId;
				var zone = room?["zone"] as JObject;
				// zoneIdx takes the zone's index only for this one zone id; any other zone, or a
				// missing index, gives 0.
				zoneIdx = (string)zone?["id"] == "przestworza" ? (int?)zone["index"] ?? 0 : 0;
				await LoadFlyer();
				if (link.Spectator) Say(Tr.T("views3d.room.order.spectator"));
			} catch (Exception e) {
				// While a reconnect is in progress (counts 1 to 3), another view is opened after
				// 3000 ms times the count, and the count then increments. Example: count 1 waits 3
				// s and leaves 2. At count 0, or above 3, the room layout is tried instead, and
				// the error shows only if that draws nothing.
				if (reconnects > 0 && reconnects < 4) {
					News.Hold(Tr.T("views3d.room.joinFailed") + " " + e.Message, "warn");
					screen.schedule?.Execute(() => App.I.ShowRoom(galaxyRoomId)).StartingIn(3000 * reconnects++);
				} else if (!await ShowLayout()) News.Hold(Tr.T("views3d.room.joinFailed") + " " + e.Message, "warn");
			}
		}

		// Świat, do którego nie można dołączyć: pokazuje sam układ z odczytu pokoju.
		// Szerokość i wysokość biorę z galaktyki, a bez nich zostaje rozmiar domyślny.
		async Task<bool> ShowLayout() {
			try {
				var info = await Api.Get("/api/rooms/" + galaxyRoomId);
				// A room the player may view, or one already joined, is not a layout case.
				// Returning false leaves the join error to the caller.
				if ((bool?)info["canView"] == true || link.Room != null) return false;
				title.text = (string)info["galaxy"]?["name"] ?? galaxyRoomId;
				var era = (int?)info["galaxy"]?["era"] ?? 1;
				var content = info["content"] as JObject;
				// Without content only the fog reason is held, with a separate reason key from era
				// 2 onward. The scene stays empty.
				if (content == null) {
					News.Hold(Tr.T(era >= 2 ? "views3d.galaxy.fog.why.presence" : "views3d.galaxy.fog.why"));
					return true;
				}
				var s = new MapState {
					era = era,
					worldW = (float?)info["galaxy"]?["dimensions"]?["w"] ?? 2400f,
					worldH = (float?)info["galaxy"]?["dimensions"]?["h"] ?? 1600f,
					galaxyRoomId = galaxyRoomId
				};
				foreach (var n in (content["nodes"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
					s.nodes.Add((string)n["id"], new ResourceNode {
						id = (string)n["id"], kind = (string)n["kind"], x = (float?)n["x"] ?? 0,
						y = (float?)n["y"] ?? 0, amount = (float?)n["amount"] ?? 0
					});
				foreach (var b in (content["bosses"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
					s.bosses.Add((string)b["id"], new Boss {
						id = (string)b["id"], x = (float?)b["x"] ?? 0, y = (float?)b["y"] ?? 0,
						level = (float?)b["level"] ?? 1, hp = 1, maxHp = 1, shield = 1, maxShield = 1,
						flyer = (bool?)b["flyer"] == true, slot = (float?)b["slot"] ?? 0
					});
				// Only nodes and bosses are filled in, so the card in layoutOnly mode handles
				// those two kinds and hides itself for anything else.
				layoutOnly = true; state = s;
				Scene.Sync(s);
				Centre();
				News.Hold(Tr.T("views3d.room.layoutOnly"));
				return true;
			} catch (ApiException) {
				return false;
			}
		}

		/// <summary>
		/// Sends the clicked sea point rounded to whole world units. On success it leaves relocate
		/// mode, refreshes docks and switches to the base view. On failure relocating stays true,
		/// so the next sea click tries again.
		/// </summary>
		async Task Relocate(Vector2 at) {
			Say(Tr.T("views3d.galaxy.relocate.moving"));
			try {
				await Api.Post("/api/base/relocate", new { roomId = galaxyRoomId, x = Mathf.RoundToInt(at.x), y = Mathf.RoundToInt(at.y) });
				relocating = false;
				await LoadDocks();
				App.I.ShowBase();
			} catch (ApiException e) {
				Say(e.Message, "warn");
			}
		}

		/// <summary>
		/// Refreshes the guide, lanes, resource bar, relocate tokens and home room, then rebuilds
		/// the per-fleet maps and the repair, base and flyer-dock JSON from one /api/base read. A
		/// 401 sends the player to login. Any other API error leaves every field from the last read
		/// in place.
		/// </summary>
		async Task LoadDocks() {
			try {
				var b = await Api.Get("/api/base");
				guide.Update(b);
				lanes.Update(b);
				resBar.Update(b);
				relocateTokens = (int?)b["relocate"]?["tokens"] ?? 0;
				homeRoomId = (string)b["homeRoomId"];
				noCaptain.Clear();
				shipRecords.Clear();
				foreach (var f in (b["fleets"] as JArray)?.OfType<JObject>() ?? new JArray().Cast<JObject>()) {
					// A fleet without a dock number is stored as -1, which makes Controllable
					// return false for it.
					docks[(string)f["id"]] = (int?)f["dock"] ?? -1;
					if ((bool?)f["captain"] == false) noCaptain.Add((string)f["id"]);
					shipRecords[(string)f["id"]] = f;
				}
				repairState = b["repair"] as JObject;
				lastBaseCard = b;
				flyerDock = b["flyerDock"] as JObject;
			} catch (ApiException x) when (x.Status == 401) {
				App.I.ShowLogin();
			} catch (ApiException) { // chwilowa niedostępność serwera: dock zostaje z ostatniego widoku
			}
		}

		// Czy okręt stoi pod moją ręką, czy w koszarach. Bez odczytu dokowania wszystko
		// zostaje sterowalne.
		bool Controllable(string fleetId) => !docks.TryGetValue(fleetId ?? "", out var d) || d >= 0;

		/// <summary>
		/// Sets centred first so later state updates skip this. The camera anchors on the first
		/// controllable own fleet, else any own fleet in the room, else the player's base. With an
		/// anchor the distance is 8 for close-up or 42; with none, or in overview mode, the camera
		/// targets the origin at half the maximum distance. The start-up overrides then run in
		/// order.
		/// </summary>
		void Centre() {
			centred = true;
			var own = MyFleets().FirstOrDefault(f => Controllable(f.id)) ?? MyFleets().FirstOrDefault();
			string home = null;
			state.bases.ForEach((id, b) => { if (b.ownerId == Session.PlayerId) home = id; });
			RoomScene.Entity anchor = own != null && Scene.Entities.TryGetValue(own.id, out var a) ? a
				: (home != null && Scene.Entities.TryGetValue(home, out var hb) ? hb : null);
			if (Overview) anchor = null;
			Scene.Map.FlyTo(anchor != null ? anchor.Goal : Vector3.zero,
				anchor != null ? (CloseUp ? 8f : 42f) : Scene.Map.MaxDistance / 2);
			if (CameraAt.HasValue) {
				var c = CameraAt.Value;
				Scene.Map.FlyTo(Scene.World(c.x, c.y), c.z);
			}
			// An initial selection is kept only when the ship is controllable, so a ship whose
			// dock read gives -1 is never pre-selected here.
			if (selectedFleet == null) selectedFleet = own != null && Controllable(own.id) ? own.id : null;
			// FleetAtStart is cleared before use, so it affects only the first centring after it
			// was set. The card opens for it even when it cannot be selected.
			if (FleetAtStart is string located) {
				FleetAtStart = null;
				if (Controllable(located) && MyFleets().Any(f => f.id == located)) selectedFleet = located;
				if (Scene.Entities.TryGetValue(located, out var e)) Scene.Map.FlyTo(e.Goal, 34f);
				OpenCard(located);
			}
			if (SelectAtStart == "fleet:docked") {
				var docked = MyFleets().FirstOrDefault(x => x.docked);
				if (docked != null) OpenCard(docked.id);
			}
			// QuickAtStart is cleared only when an entity of that kind exists. The first matching
			// entity gets a quick order for the currently selected fleet.
			if (QuickAtStart != null) {
				var e = Scene.Entities.Values.FirstOrDefault(x => x.Kind == QuickAtStart);
				if (e != null) {
					QuickAtStart = null;
					Debug.Log("-quick: " + e.Kind + " " + e.Id + ", okręt " + selectedFleet);
					QuickOrder(e);
				}
			}
			if (SelectAtStart != null) {
				var e = Scene.Entities.Values.FirstOrDefault(PickAtStart);
				if (e != null) {
					OnEntity(e);
					if (CloseUp) Scene.Map.FlyTo(e.Goal, Mathf.Max(8f, e.Radius * 2.5f));
				}
			}
		}

		/// <summary>
		/// Matches scene entities against SelectAtStart. boss:group hits bosses with raidAt &gt; 0,
		/// boss:raid hits bosses with a non-empty eraRaid, and boss:live hits bosses with a
		/// non-empty live. fleet:mine and fleet:other split fleets by owner, and any other value is
		/// compared with the entity kind.
		/// </summary>
		bool PickAtStart(RoomScene.Entity e) {
			var hit = false;
			switch (SelectAtStart) {
			case "boss:raid": case "boss:live": case "boss:group":
				state?.bosses.ForEach((id, b) => { if (id == e.Id) hit = SelectAtStart == "boss:group" ? b.raidAt > 0
					: !string.IsNullOrEmpty(SelectAtStart == "boss:raid" ? b.eraRaid : b.live); });
				return hit;
			case "fleet:other": case "fleet:mine":
				state?.fleets.ForEach((id, f) => { if (id == e.Id && (f.ownerId == Session.PlayerId) == (SelectAtStart == "fleet:mine")) hit = true; });
				return hit;
			default: return e.Kind == SelectAtStart;
			}
		}

		// Okręty gracza w pokoju, bez tych w podróży.
		IEnumerable<Fleet> MyFleets() {
			var fleets = new List<Fleet>();
			// Returns a new list on each call, with the player's travelling fleets left out, so
			// callers may enumerate it more than once.
			state?.fleets.ForEach((_, f) => { if (f.ownerId == Session.PlayerId && f.state != "travelling") fleets.Add(f); });
			return fleets;
		}

		/// <summary>
		/// Uses the unit definition's name, falling back to the raw defId when units are not loaded
		/// or carry no name. A null defId looks up the empty key.
		/// </summary>
		string ShipName(string defId) => (string)units?[defId ?? ""]?["name"] ?? defId;

		/// <summary>
		/// The player is never their own ally. Other ids count as allies only when they appear in
		/// the alliance member list of the social state.
		/// </summary>
		static bool IsAlly(string playerId) {
			if (playerId == Session.PlayerId) return false;
			var members = (Social.State?["alliance"] as JObject)?["members"] as JArray;
			return members != null && members.Any(m => (string)m["id"] == playerId);
		}

		static string AllyMark(string playerId, string name) =>
			IsAlly(playerId) ? Tr.T("views3d.room.ally.suffix", ("name", name)) : name;

		/// <summary>
		/// Name lookup order: "you" for the player, then the room's player list (with an offline
		/// label when disconnected), then a base's owner name, then the alliance member list. Names
		/// found only in bases or the alliance are shown as offline, and no match gives the
		/// unknown-player text.
		/// </summary>
		string OwnerName(string ownerId) {
			if (ownerId == Session.PlayerId) return Tr.T("views3d.room.you");
			Player player = null;
			state?.players.ForEach((id, p) => { if (id == ownerId) player = p; });
			if (player != null) return player.connected ? player.name : Tr.T("views3d.room.offline", ("name", player.name));
			string name = null;
			state?.bases.ForEach((_, b) => { if (name == null && b.ownerId == ownerId) name = b.ownerName; });
			if (name == null) name = (string)((Social.State?["alliance"] as JObject)?["members"] as JArray)?.FirstOrDefault(m => (string)m["id"] == ownerId)?["name"];
			return name == null ? Tr.T("views3d.room.unknownPlayer") : Tr.T("views3d.room.offline", ("name", name));
		}

		// Okręty w dokach, posortowane po numerze doku, a bez doków okręty w pokoju.
		// Lista odbudowuje się tylko przy zmianie; inaczej liczniki ETA jedynie tykają.
		void RenderFleets() {
			// Rows go into a detached element, and Swap at the end decides whether they replace
			// the shown list.
			var built = new VisualElement();
			var here = MyFleets().ToDictionary(f => f.id);
			// Dock records with a dock number of 0 or more, ordered by that number. They include
			// ships in other rooms.
			var docked = shipRecords.Values.Where(r => (int?)r["dock"] is int n && n >= 0).OrderBy(r => (int)r["dock"]).ToList();
			// The selection is dropped once its fleet leaves the room or starts travelling,
			// because here holds only non-travelling fleets in the room.
			if (selectedFleet != null && !here.ContainsKey(selectedFleet)) selectedFleet = null;
			// When any ship has a dock, the list follows dock order and can include ships not in
			// this room, which get the away class. Only when no ship has a dock does it fall back
			// to the fleets in the room.
			foreach (var id in (docked.Count > 0 ? docked.Select(r => (string)r["id"]).ToList() : here.Keys.ToList())) {
				here.TryGetValue(id, out var f);
				shipRecords.TryGetValue(id, out var rec);
				var row = new VisualElement { name = id };
				row.AddToClassList("fleet");
				if (id == selectedFleet) row.AddToClassList("selected");
				if (f == null) row.AddToClassList("away");
				var firstUnit = (rec?["units"] as JArray)?.FirstOrDefault() as JObject;
				// Each stat prefers the live schema unit and falls back to the first unit of the
				// base record, with hp 0, maxHp 1 and tier 1 when both are missing.
				var defId = f != null && f.units.Count > 0 ? f.units[0].defId : (string)firstUnit?["defId"];
				float hp = f != null && f.units.Count > 0 ? f.units[0].hp : (float?)firstUnit?["hp"] ?? 0;
				float max = f != null && f.units.Count > 0 ? f.units[0].maxHp : (float?)firstUnit?["maxHp"] ?? 1;
				int tier = f != null && f.units.Count > 0 ? (int)f.units[0].tier : (int?)firstUnit?["tier"] ?? 1;
				if (defId != null) row.Add(Ui.ShipDisc(defId, hp, max));
				var dock = (int?)rec?["dock"];
				row.Add(new Label($"{ShipName(defId)} · T{tier}") { name = "name" });
				var wreck = (bool?)rec?["wreck"] == true || (f != null && Wreck(id));
				var travelling = (string)rec?["state"] == "travelling";
				var status = wreck ? Tr.T("views3d.room.ship.state.wreck")
					: f == null ? (travelling ? "→ " + (string)rec?["travelToName"] : ((string)rec?["locationName"] ?? ""))
					: (f.docked ? Tr.T("views3d.room.docked") : Tr.T("views3d.room.state." + f.state));
				// Dock numbers are 0-based, so dock 0 is labelled 1.
				if (dock is int d) status = Tr.T("views3d.room.dock", ("n", Tr.Num(d + 1))) + " · " + status;
				row.Add(new Label(status) { name = "where" });
				if (wreck) row.AddToClassList("wreck");
				else if (noCaptain.Contains(id)) row.Add(Ui.Text(Tr.T("views3d.room.ship.noCaptain.short"), "nocap"));
				row.Add(Bar(hp, max, "hp"));
				// A dock swap button appears only for docked ships and not for spectators. After a
				// swap it reloads docks and rebuilds the list.
				if (dock is int slot && !link.Spectator) row.Add(DockSwap.Button(slot, wreck, () => lastBaseCard, SwapName, () => ReloadDocks()));
				// Only a controllable fleet in the room becomes the selected ship, and the camera
				// flies to it. The card opens for any row.
				row.RegisterCallback<ClickEvent>(_ => {
					if (here.ContainsKey(id) && Controllable(id)) {
						selectedFleet = id;
						if (Scene.Entities.TryGetValue(id, out var e)) Scene.Map.FlyTo(e.Goal, 34f);
						RenderFleets();
					}
					OpenCard(id);
				});
				built.Add(row);
			}
			// The flyer row goes after the docked ships with lower dock numbers. Example: ships in
			// docks 0, 1 and 3 and a flyer in dock 2 give an index of 2, so it sits between docks
			// 1 and 3. Without a dock it is appended. The index is clamped to the row count.
			var flyerCard = FlyerCard(here);
			if (flyerCard != null) {
				var flyerDockNo = (int?)flyerDock?["dock"] ?? -1;
				var insertAt = flyerDockNo >= 0 ? docked.Count(r => ((int?)r["dock"] ?? 0) < flyerDockNo) : built.childCount;
				built.Insert(Math.Min(insertAt, built.childCount), flyerCard);
			}
			// Relocating is offered only with tokens left, outside the home room, with an own
			// fleet here, and not to spectators. The button toggles relocate mode and its held
			// hint.
			if (!link.Spectator && relocateTokens > 0 && galaxyRoomId != homeRoomId && MyFleets().Any())
				built.Add(new Button(() => {
					relocating = !relocating;
					News.Hold(relocating ? Tr.T("views3d.galaxy.relocate.pickSpot") : null);
				}) { text = Tr.T("views3d.galaxy.relocate.here") });
			if (!link.Spectator && relocateTokens > 0 && galaxyRoomId != homeRoomId && MyFleets().Any())
				built.Add(Ui.Text(Tr.T("views3d.galaxy.relocate.tokens", ("tokens", Tr.Num(relocateTokens))), "why"));
			// Return is offered only for the selected ship when it is not docked.
			if (!link.Spectator && selectedFleet != null && here.TryGetValue(selectedFleet, out var sel) && !sel.docked)
				built.Add(new Button(() => Order("return")) { text = Tr.T("views3d.room.order.return") });
			// The selected fleet id is the salt, so changing the selection always forces a rebuild
			// even when the rows print the same.
			Swap(fleetList, built, ref fleetsKey, selectedFleet);
		}

		/// <summary>
		/// The name of the first unit in a fleet JSON record. DockSwap uses it to label ships.
		/// </summary>
		string SwapName(JObject fleet) =>
			ShipName((string)((fleet["units"] as JArray)?.FirstOrDefault() as JObject)?["defId"]);

		/// <summary>
		/// Called after a dock swap so the list reflects the new dock order at once instead of on
		/// the next timer.
		/// </summary>
		async Task ReloadDocks() { await LoadDocks(); RenderFleets(); }

		/// <summary>
		/// Returns no row for spectators or before flyer dock data is loaded. The row shows the
		/// dock or hangar, the tier and where the flyer is.
		/// </summary>
		VisualElement FlyerCard(Dictionary<string, Fleet> here) {
			if (flyerDock == null || link.Spectator) return null;
			var dock = (int?)flyerDock["dock"] ?? -1;
			var tier = (int?)flyerDock["tier"] ?? 1;
			var location = (string)flyerDock["location"];
			var row = new VisualElement { name = "flyer-card" };
			row.AddToClassList("fleet");
			row.AddToClassList("flyer");
			if (location != galaxyRoomId) row.AddToClassList("away");
			if ((bool?)flyerDock["attack"] == true) row.AddToClassList("attack");
			row.Add(Ui.Icon("hud/statek", 40f));
			var where = dock >= 0 ? Tr.T("views3d.room.dock", ("n", Tr.Num(dock + 1))) : Tr.T("views3d.panel.hangar");
			row.Add(new Label(Tr.T("views3d.flyer.cardDock", ("dock", where), ("name", Tr.T("game.flyer.title")), ("n", Tr.Num(tier)))) { name = "name" });
			row.Add(new Label(string.IsNullOrEmpty(location) ? Tr.T("views3d.room.docked") : FlyerRoomName(location)) { name = "where" });
			var actions = Ui.Row("fleet-acts", new Button(FlyerWindow.Open) { text = Tr.T("views3d.flyer.openPanel") });
			if (dock >= 0) actions.Add(DockSwap.Button(dock, false, () => lastBaseCard, SwapName, () => ReloadDocks()));
			row.Add(actions);
			// Clicks on the row's own buttons are left to those buttons. An empty location opens
			// the flyer window, and another room opens that room. In this room the camera flies to
			// the player's own flyer from state and its card opens, and nothing happens if no such
			// flyer is in state.
			row.RegisterCallback<ClickEvent>(e => {
				if (e.target is Button) return;
				if (string.IsNullOrEmpty(location)) FlyerWindow.Open();
				else if (location != galaxyRoomId) App.I.ShowRoom(location);
				else {
					string mine = null;
					state?.flyers.ForEach((k, v) => { if (v.ownerId == Session.PlayerId) mine = k; });
					if (mine == null) return;
					if (Scene.Entities.TryGetValue(mine, out var entity)) Scene.Map.FlyTo(entity.Goal, 34f);
					OpenCard(mine);
				}
			});
			return row;
		}

		/// <summary>
		/// Fingerprints the built tree as the salt followed by Print's text. When it matches the
		/// stored key and something is already shown, only ETA labels tick and the built tree is
		/// discarded. Otherwise the key is stored, and the built children move in one by one, since
		/// adding an element to a new parent removes it from built.
		/// </summary>
		static void Swap(VisualElement shown, VisualElement built, ref string key, string salt) {
			var sb = new System.Text.StringBuilder(salt);
			Print(built, sb);
			var desc = sb.ToString();
			if (desc == key && shown.childCount > 0) {
				Ui.TickEtas(shown);
				return;
			}
			key = desc;
			shown.Clear();
			while (built.childCount > 0) shown.Add(built[0]);
		}

		/// <summary>
		/// Writes a bracketed text of each element: type, name, classes, a marker when disabled,
		/// then text or width, recursing into children. Elements named eta contribute their
		/// userData instead of text, so a change in their displayed text alone does not alter the
		/// key.
		/// </summary>
		static void Print(VisualElement e, System.Text.StringBuilder sb) {
			sb.Append('<').Append(e.GetType().Name).Append('#').Append(e.name);
			foreach (var c in e.GetClasses()) sb.Append('.').Append(c);
			if (!e.enabledSelf) sb.Append('!');
			if (e.name == "eta") sb.Append('@').Append(e.userData);
			else if (e is TextElement t) sb.Append('"').Append(t.text).Append('"');
			var w = e.style.width;
			// Width is recorded only when set to a value (keyword Undefined). That way a bar fill
			// going from 40% to 39% counts as a change.
			if (w.keyword == StyleKeyword.Undefined) sb.Append('=').Append(w.value.value);
			foreach (var child in e.Children()) Print(child, sb);
			sb.Append('>');
		}

		/// <summary>
		/// The fill width is the clamped percentage. Example: value 30 with max 120 gives 25%,
		/// value 150 gives 100%, and a max of 0 or less gives 0%.
		/// </summary>
		static VisualElement Bar(float value, float max, string cls) {
			var bar = new VisualElement(); bar.AddToClassList("bar"); bar.AddToClassList(cls);
			var fill = new VisualElement(); fill.AddToClassList("fill");
			fill.style.width = Length.Percent(max > 0 ? Mathf.Clamp01(value / max) * 100 : 0);
			bar.Add(fill);
			return bar;
		}

		/// <summary>
		/// Unlike OnEntity, opening a card here never changes the selected fleet.
		/// </summary>
		void OpenCard(string id) {
			Scene.MarkSelected(id);
			selectedEntity = id;
			ShowCard(id);
		}

		void OnEntity(RoomScene.Entity e) {
			// Clicking an own, controllable fleet in the room also makes it the selected ship and
			// rebuilds the list before the card is shown.
			if (e.Kind == "fleet" && Controllable(e.Id) && MyFleets().Any(f => f.id == e.Id)) { selectedFleet = e.Id; RenderFleets(); }
			Scene.MarkSelected(e.Id);
			selectedEntity = e.Id;
			ShowCard(e.Id);
		}

		/// <summary>
		/// Relocate mode takes priority over any move order. Otherwise a sea click moves the
		/// selected ship, and spectators or an empty selection do nothing.
		/// </summary>
		void OnSea(Vector2 at) {
			if (relocating) { _ = Relocate(at); return; }
			if (link.Spectator || selectedFleet == null) return;
			Order("move", new { x = at.x, y = at.y });
		}

		/// <summary>
		/// Checks run in order, and each failing one shows its warning and stops: spectator, no
		/// selection, wreck, then missing captain. A missing captain blocks every order type except
		/// return.
		/// </summary>
		void Order(string type, object payload = null) {
			if (link.Spectator) { Say(Tr.T("views3d.room.order.spectator"), "warn"); return; }
			if (selectedFleet == null) { Say(Tr.T("views3d.room.order.noShip"), "warn"); return; }
			if (Wreck(selectedFleet)) { Say(Tr.T("views3d.room.ship.wreck.hint"), "warn"); return; }
			if (type != "return" && noCaptain.Contains(selectedFleet)) { Say(Tr.T("views3d.room.ship.noCaptain"), "warn"); return; }
			link.Order(type, selectedFleet, payload);
		}

		/// <summary>
		/// True only when the fleet is in state, has units and every unit has hp at or below 0. An
		/// unknown id or a fleet without units is not a wreck.
		/// </summary>
		bool Wreck(string fleetId) {
			var wreck = false;
			state?.fleets.ForEach((id, f) => {
				if (id != fleetId || f.units.Count == 0) return;
				wreck = true;
				for (var i = 0; i < f.units.Count; i++) if (f.units[i].hp > 0) wreck = false;
			});
			return wreck;
		}

		/// <summary>
		/// Copies the schema array into a list so callers can use LINQ and indexing on it.
		/// </summary>
		static List<RaidMember> Members(Boss b) {
			var list = new List<RaidMember>();
			for (var i = 0; i < b.raidMembers.Count; i++) list.Add(b.raidMembers[i]);
			return list;
		}

		/// <summary>
		/// FillCard and its helpers all add to the card field, so the field is pointed at a new
		/// element while it runs and restored in finally. When FillCard hides the card, the shown
		/// card is cleared and the key reset. Otherwise Swap moves the new content in, with the id
		/// and selected fleet as salt.
		/// </summary>
		void ShowCard(string id) {
			if (state == null) return;
			var shown = card;
			var built = card = new VisualElement();
			try { FillCard(id); } finally { card = shown; }
			card.style.display = built.style.display;
			if (built.style.display == DisplayStyle.None) {
				card.Clear();
				cardKey = null;
				return;
			}
			Swap(card, built, ref cardKey, id + "|" + selectedFleet + "|");
		}

		/// <summary>
		/// Looks the id up in every state collection. A match is chosen in this order: fleet, base,
		/// flyer boss, other boss, hostile, flyer ship, dock record of a ship elsewhere, resource
		/// node. With no match the card hides and the selection is cleared.
		/// </summary>
		void FillCard(string id) {
			card.style.display = DisplayStyle.Flex;
			var head = new VisualElement(); head.AddToClassList("head");
			var name = new Label() { name = "title" };
			name.enableRichText = false;
			head.Add(name);
			head.Add(new Button(() => { card.style.display = DisplayStyle.None; selectedEntity = null; Scene.MarkSelected(null); }) { text = "×" });
			card.Add(head);

			Fleet fleet = null; Base bas = null; Boss boss = null; Hostile hostile = null; ResourceNode node = null;
			Flyer ship = null;
			state.flyers.ForEach((k, v) => { if (k == id) ship = v; });
			state.fleets.ForEach((k, v) => { if (k == id) fleet = v; });
			state.bases.ForEach((k, v) => { if (k == id) bas = v; });
			state.bosses.ForEach((k, v) => { if (k == id) boss = v; });
			state.hostiles.ForEach((k, v) => { if (k == id) hostile = v; });
			state.nodes.ForEach((k, v) => { if (k == id) node = v; });
			// Reset so that only Action calls in this build can set it, and so the no-captain hint
			// is added once at the end.
			captainBlocked = false;
			// With only the layout known, a node or boss gets its name (plus the level for a
			// boss). Anything else hides the card.
			if (layoutOnly) {
				if (node != null) name.text = Tr.T("views3d.room.node", ("res", Tr.T("common.res." + node.kind)));
				else if (boss != null) { name.text = boss.flyer ? FlyerBossName(id, boss.slot) : Tr.T("views3d.room.boss"); Row(Tr.T("unity.roomLevel"), Tr.Num(boss.level)); }
				else { card.style.display = DisplayStyle.None; selectedEntity = null; Scene.MarkSelected(null); return; }
				card.Add(Ui.Text(Tr.T("views3d.room.layoutOnly"), "why"));
				return;
			}
			if (fleet != null) {
				var own = fleet.ownerId == Session.PlayerId;
				if (own) OwnShip(id, fleet, name);
				else OtherFleet(id, fleet, name);
				// For a fleet that is not the selected one and belongs to the player or an ally, a
				// join button appears when that fleet is fighting an enemy, as found by
				// FightOpponent.
				var opp = id != selectedFleet && (own || IsAlly(fleet.ownerId)) ? FightOpponent(fleet) : null;
				if (opp != null) {
					Action("views3d.room.order.attack", () => Order("joinBattle", new { id }), true);
					card.Add(Ui.Text(Tr.T("views3d.room.order.joinAlly.hint", ("name", OwnerName(opp.ownerId))), "why"));
				}
			} else if (bas != null) {
				name.text = Tr.T("views3d.room.base", ("owner", bas.ownerId == Session.PlayerId ? Tr.T("views3d.room.you") : AllyMark(bas.ownerId, bas.ownerName)));
				Row(Tr.T("unity.roomLevel"), Tr.Num(bas.level));
				if (bas.shieldUntil > Ui.Now) TimerRow(Tr.T("views3d.room.shield"), (long)bas.shieldUntil, true);
				else Row(Tr.T("views3d.room.shield"), Tr.T("views3d.room.shield.inactive"));
				if (bas.repairFinishAt > Ui.Now) TimerRow(Tr.T("views3d.room.repair"), (long)bas.repairFinishAt, true);
				else Row(Tr.T("views3d.room.repair"), Tr.T("views3d.room.none"));
				// The build timer uses only the first item of the base's queue.
				var buildAt = bas.queue.Count > 0 ? bas.queue[0].finishAt : 0;
				if (buildAt > Ui.Now) TimerRow(Tr.T("views3d.room.build"), (long)buildAt, true);
				else Row(Tr.T("views3d.room.build"), Tr.T("views3d.room.none"));
				if (bas.ownerId != Session.PlayerId && !IsAlly(bas.ownerId)) Action("views3d.room.order.attackBase", () => Order("attackBase", new { id }), true);
			} else if (boss != null && boss.flyer) {
				FlyerBoss(id, boss, name);
			} else if (boss != null) {
				var started = !string.IsNullOrEmpty(boss.eraRaid);
				var caught = !string.IsNullOrEmpty(boss.live);
				name.text = started ? Tr.T("views3d.room.eraRaid." + boss.eraRaid)
					: caught ? Tr.T("views3d.room.live." + boss.live)
					: Tr.T("views3d.room.boss");
				Row(Tr.T("unity.roomLevel"), Tr.Num(boss.level));
				// The era is clamped to 1 through 6 before lookup: era 0 shows as 1 and era 9 as
				// 6.
				var era = Mathf.Clamp((int)state.era, 1, 6);
				Row(Tr.T("views3d.room.boss.era"), Tr.T("views3d.room.boss.era.value", ("roman", Ui.Roman(era)), ("name", Tr.T("common.era." + era))));
				if (boss.reward > 0)
					Row(Tr.T("views3d.room.boss.reward"), Tr.T("views3d.room.cargo.item", ("res", Tr.T("common.res." + boss.rewardKind)), ("n", Tr.Num(Mathf.Floor(boss.reward)))));
				Row(Tr.T("views3d.room.hp"), Tr.Num(Mathf.Round(boss.hp)) + " / " + Tr.Num(boss.maxHp));
				card.Add(Bar(boss.hp, boss.maxHp, "hp"));
				if (boss.maxShield > 0) {
					Row(Tr.T("views3d.room.shield"), Tr.Num(Mathf.Round(boss.shield)) + " / " + Tr.Num(boss.maxShield));
					card.Add(Bar(boss.shield, boss.maxShield, "sh"));
				}
				if (started && boss.raidPoolMax > 0) {
					Row(Tr.T("views3d.room.eraRaid.pool"), Tr.Num(Mathf.Round(boss.raidPool)) + " / " + Tr.Num(boss.raidPoolMax));
					card.Add(Bar(boss.raidPool, boss.raidPoolMax, "hp"));
					card.Add(Ui.Text(Tr.T("views3d.room.eraRaid.why"), "why"));
				}
				if (caught) card.Add(Ui.Text(Tr.T("views3d.room.live.why"), "why"));
				RaidGroup(id, boss);
				BossOrder(id, boss);
			} else if (hostile != null) {
				name.text = Tr.T("views3d.room.hostile");
				Row(Tr.T("views3d.room.hostile.class"), ShipName(hostile.defId));
				Row(Tr.T("unity.roomLevel"), Tr.Num(hostile.level));
				ClassTriangle((string)units?[hostile.defId ?? ""]?["cls"]);
				Row(Tr.T("views3d.room.hp"), Tr.Num(Mathf.Round(hostile.hp)) + " / " + Tr.Num(hostile.maxHp));
				card.Add(Bar(hostile.hp, hostile.maxHp, "hp"));
				if (hostile.maxShield > 0) {
					Row(Tr.T("views3d.room.shield"), Tr.Num(Mathf.Round(hostile.shield)) + " / " + Tr.Num(hostile.maxShield));
					card.Add(Bar(hostile.shield, hostile.maxShield, "sh"));
				}
				if (HostileFought(id)) {
					Action("views3d.room.order.joinHostile", () => Order("joinBattle", new { id }), true);
					card.Add(Ui.Text(Tr.T("views3d.room.order.joinHostile.hint"), "why"));
				} else Action("views3d.room.order.attackHostile", () => Order("attackHostile", new { id }), true);
			} else if (ship != null) {
				FlyerShip(ship, name);
			} else if (shipRecords.TryGetValue(id, out var rec)) {
				RemoteShip(id, rec, name);
			} else if (node != null) {
				name.text = Tr.T("views3d.room.node", ("res", Tr.T("common.res." + node.kind)));
				Row(Tr.T("views3d.room.node.amount"), node.amount > 0 ? Tr.Num(Mathf.Floor(node.amount)) : Tr.T("views3d.room.node.depleted"));
				Fleet miner = null;
				// The rate shown is for the player's fleet already mining this node. When none is,
				// it is for the selected fleet, so the row shows what that ship would mine.
				state.fleets.ForEach((_, f) => { if (miner == null && f.ownerId == Session.PlayerId && f.miningNodeId == id) miner = f; });
				if (miner == null) state.fleets.ForEach((k, f) => { if (k == selectedFleet) miner = f; });
				var m = MineRate(miner, node.kind);
				if (m > 0 && miner?.ownerId == Session.PlayerId) {
					// The rate is multiplied by 3600 for display. Example: 0.5 shows as 1800.
					Row(Tr.T("views3d.room.node.rate"), Tr.T("views3d.room.node.rate.value", ("n", Tr.Num(Mathf.Round(m * 3600)))));
					// When the kind-specific rate is more than 1% below the fleet's general
					// mineRate, a note is added.
					if (m < miner.mineRate * 0.99f) card.Add(Ui.Text(Tr.T("views3d.room.node.rate.oldShip"), "why"));
				}
				Action("views3d.room.order.mine", () => Order("mine", new { id }), true);
			} else {
				card.style.display = DisplayStyle.None; selectedEntity = null; Scene.MarkSelected(null);
			}
			if (captainBlocked) card.Add(Ui.Text(Tr.T("views3d.room.ship.noCaptain"), "why"));
		}

		/// <summary>
		/// Fills the card for one of the player's ships from the schema fleet, with the dock record
		/// filling in the jump range, power and class.
		/// </summary>
		void OwnShip(string id, Fleet f, Label name) {
			var unit = f.units.Count > 0 ? f.units[0] : null;
			shipRecords.TryGetValue(id, out var rec);
			name.text = ShipName(unit?.defId);
			var meta = Tr.T("views3d.room.ship.tier", ("n", Tr.Num(unit?.tier ?? 1)));
			if ((double?)rec?["jumpRange"] is double r) meta += " · " + Tr.T("views3d.room.ship.range", ("n", Tr.Num(r)));
			card.Add(Ui.Text(meta, "ship-meta"));
			// Schema power is used when above 0; otherwise the dock record's power, then 0, which
			// hides the strength row.
			var power = f.power > 0 ? f.power : (float?)rec?["power"] ?? 0;
			var cls = (string)(rec?["units"] as JArray)?.FirstOrDefault()?["cls"]
				?? (string)units?[unit?.defId ?? ""]?["cls"];
			if (power > 0) StrengthRow(power, cls);
			var used = 0f; f.cargo.ForEach((_, v) => used += v);
			if (f.cargoCap > 0) {
				Row(Tr.T("views3d.room.cargo"), Tr.Compact(used) + " / " + Tr.Compact(f.cargoCap));
				card.Add(Bar(used, f.cargoCap, "cargo"));
			}
			if (unit != null) {
				Row(Tr.T("views3d.room.hp"), Tr.Num(Mathf.Round(unit.hp)) + " / " + Tr.Num(unit.maxHp));
				card.Add(Bar(unit.hp, unit.maxHp, "hp"));
				if (unit.maxShield > 0) {
					Row(Tr.T("views3d.room.shield"), Tr.Num(Mathf.Round(unit.shield)) + " / " + Tr.Num(unit.maxShield));
					card.Add(Bar(unit.shield, unit.maxShield, "sh"));
				}
			}
			var hold = new List<string>();
			f.cargo.ForEach((k, v) => { if (v > 0) hold.Add(Tr.T("common.res." + k) + " " + Tr.Num(Mathf.Floor(v))); });
			if (hold.Count > 0) card.Add(Ui.Text(string.Join(" · ", hold), "hold"));
			var wreck = Wreck(id);
			var status = wreck ? Tr.T("views3d.room.ship.state.wreck") : f.docked ? Tr.T("views3d.room.docked") : Tr.T("views3d.room.state." + f.state);
			card.Add(Ui.Text(status, wreck ? "shipstate wreck" : "shipstate"));
			if (f.state == "mining") {
				ResourceNode mined = null;
				state.nodes.ForEach((k, n) => { if (k == f.miningNodeId) mined = n; });
				var kind = mined?.kind;
				var got = 0f;
				if (kind != null) f.cargo.ForEach((k, v) => { if (k == kind) got = v; });
				var rate = MineRate(f, kind);
				// Wolne miejsce w ładowni podzielone przez stawkę.
				var dryAfter = rate > 0 ? Mathf.Max(0, f.cargoCap - used) / rate : 0;
				card.Add(Ui.Text(kind != null
					? Tr.T("views3d.room.ship.mining", ("res", Tr.T("common.res." + kind)), ("n", Tr.Num(Mathf.Floor(got))), ("time", BaseView.Duration(dryAfter)))
					: BaseView.Duration(dryAfter), "why"));
			}
			var arrive = (long?)rec?["arriveAt"] ?? 0;
			if (!wreck && arrive > Ui.Now) TimerRow(Tr.T("views3d.room.arrival"), arrive, false);
			if (wreck) card.Add(Ui.Text(Tr.T("views3d.room.ship.wreck.hint"), "why"));
			// Control is offered only when this ship is not already selected and is controllable.
			// It selects the ship and rebuilds both list and card.
			if (id != selectedFleet && Controllable(id)) Action("views3d.room.order.control", () => {
				selectedFleet = id;
				RenderFleets();
				ShowCard(id);
			}, false);
			var fleetState = f.state;
			Action("views3d.room.ship.manage", () => ShipWindow.Open(id), false);
			// Action appends its button as the last child, so this disables the manage button just
			// added.
			if (wreck) card[card.childCount - 1]?.SetEnabled(false);
			// The fleet state is copied here, so Recall uses the state shown on this card build.
			Action("views3d.room.order.recall", () => Recall(id, fleetState), false);
			// Recall is off for a wreck and for a ship docked and not marked away from home; a
			// missing atHome counts as home.
			if (wreck || (f.docked && (bool?)rec?["atHome"] != false)) card[card.childCount - 1]?.SetEnabled(false);
			var injured = false;
			for (var i = 0; i < f.units.Count; i++) if (f.units[i].hp < f.units[i].maxHp) injured = true;
			// The repair block appears only when some unit has hp below its maxHp.
			if (injured) RepairBlock(id, f, rec);
			if (!wreck && noCaptain.Contains(id)) card.Add(ShipCard.NoCaptain(id));
		}

		/// <summary>
		/// Card for a ship known only from the dock records, usually in another room or travelling.
		/// Every value comes from JSON, with zero or empty defaults.
		/// </summary>
		void RemoteShip(string id, JObject rec, Label name) {
			var unit = (rec["units"] as JArray)?.FirstOrDefault() as JObject;
			name.text = ShipName((string)unit?["defId"]);
			var meta = Tr.T("views3d.room.ship.tier", ("n", Tr.Num((double?)unit?["tier"] ?? 1)));
			if ((double?)rec["jumpRange"] is double r) meta += " · " + Tr.T("views3d.room.ship.range", ("n", Tr.Num(r)));
			card.Add(Ui.Text(meta, "ship-meta"));
			if ((double?)rec["power"] is double pw && pw > 0) StrengthRow((float)pw, (string)unit?["cls"]);
			if ((double?)rec["cargoCap"] is double cap && cap > 0) {
				var cargo = (double?)rec["cargo"] ?? 0;
				Row(Tr.T("views3d.room.cargo"), Tr.Compact(cargo) + " / " + Tr.Compact(cap));
				card.Add(Bar((float)cargo, (float)cap, "cargo"));
			}
			if (unit != null) {
				Row(Tr.T("views3d.room.hp"), Tr.Num(Math.Round((double?)unit["hp"] ?? 0)) + " / " + Tr.Num((double?)unit["maxHp"] ?? 0));
				card.Add(Bar((float)((double?)unit["hp"] ?? 0), (float)((double?)unit["maxHp"] ?? 1), "hp"));
			}
			var wreck = (bool?)rec["wreck"] == true;
			var travelling = (string)rec["state"] == "travelling";
			var status = wreck ? Tr.T("views3d.room.ship.state.wreck") : travelling
				? "→ " + (string)rec["travelToName"] : (string)rec["locationName"] ?? "";
			card.Add(Ui.Text(status, wreck ? "shipstate wreck" : "shipstate"));
			// The arrival timer shows only for a ship that is not a wreck and has a future
			// arriveAt.
			if (!wreck && (long?)rec["arriveAt"] is long arrive && arrive > Ui.Now) TimerRow(Tr.T("views3d.room.arrival"), arrive, false);
			card.Add(Ui.Text(Tr.T(wreck ? "views3d.room.ship.wreck.hint" : travelling ? "views3d.room.remote.travelling" : "views3d.room.remote.hint"), "why"));
			Action("views3d.room.ship.manage", () => ShipWindow.Open(id), false);
			if (wreck) card[card.childCount - 1]?.SetEnabled(false);
			Action("views3d.room.order.recall", () => RemoteRecall(id, travelling), false);
			// Here Recall is off only when both docked and atHome are true, unlike the own-ship card
			// where a missing atHome counts as home.
			if (wreck || ((bool?)rec["docked"] == true && (bool?)rec["atHome"] == true)) card[card.childCount - 1]?.SetEnabled(false);
			var location = (string)rec["location"];
			// Locate sets the static FleetAtStart, which Centre reads when a room view first
			// centres, so the target room focuses this ship.
			if (!travelling && !string.IsNullOrEmpty(location)) {
				Action("views3d.room.locate", () => {
					FleetAtStart = id;
					App.I.ShowRoom(location);
				}, false);
			}
			if (!wreck && (bool?)rec["captain"] == false) card.Add(ShipCard.NoCaptain(id));
		}

		/// <summary>
		/// A travelling ship has its journey aborted; any other ship gets a return order over REST
		/// rather than through this room's connection. The server's text, or a default, is shown,
		/// and docks are reloaded.
		/// </summary>
		async Task RemoteRecall(string fleetId, bool travelling) {
			try {
				var r = travelling
					? await Api.Post("/api/fleet/abort", new { fleetId })
					: await Api.Post("/api/fleet/order", new { fleetId, type = "return" });
				Say((string)r["text"] ?? Tr.T("views3d.room.remote.sent"));
				await LoadDocks();
			} catch (ApiException e) {
				Say(e.Message, "warn");
			}
		}

		/// <summary>
		/// Home status for repair uses the same rule as the own-ship recall, where a missing atHome
		/// counts as home. The repair button is disabled when the helper does not report it as
		/// live.
		/// </summary>
		void RepairBlock(string id, Fleet f, JObject rec) {
			var (live, bar, hint, run) = ShipCard.Repair(id, f.docked && (bool?)rec?["atHome"] != false, rec?["repair"] as JObject, repairState,
				m => Say(m, "warn"));
			Action("views3d.room.ship.repair", run, false);
			if (!live) card[card.childCount - 1]?.SetEnabled(false);
			if (bar != null) card.Add(bar);
			if (hint != null) card.Add(Ui.Text(hint, "why"));
		}

		/// <summary>
		/// Card for another player's fleet in the room: owner, strength, arrival when travelling,
		/// each unit with hp and shield bars, cargo total and contents, and current order.
		/// </summary>
		void OtherFleet(string id, Fleet f, Label name) {
			name.text = Tr.T("views3d.room.fleet", ("owner", AllyMark(f.ownerId, OwnerName(f.ownerId))));
			if (f.power > 0) Row(Tr.T("views3d.room.ship.strength"), Tr.Num(Mathf.Round(f.power)));
			if (f.state == "travelling" && f.arriveAt > Ui.Now) TimerRow(Tr.T("views3d.room.arrival"), (long)f.arriveAt, true);
			for (var i = 0; i < f.units.Count; i++) {
				var unit = f.units[i];
				string row = Tr.T("views3d.room.unit", ("level", Tr.Num(unit.level)), ("hp", Tr.Num(Mathf.Round(unit.hp))), ("max", Tr.Num(unit.maxHp)));
				if (unit.maxShield > 0) row += " · " + Tr.T("views3d.room.unit.shield", ("shield", Tr.Num(Mathf.Round(unit.shield))), ("max", Tr.Num(unit.maxShield)));
				Row(ShipName(unit.defId), row);
				card.Add(Bar(unit.hp, unit.maxHp, "hp"));
				if (unit.maxShield > 0) card.Add(Bar(unit.shield, unit.maxShield, "sh"));
			}
			var total = 0f; var held = new List<string>();
			f.cargo.ForEach((k, v) => { total += v; if (v > 0) held.Add(Tr.T("views3d.room.cargo.item", ("res", Tr.T("common.res." + k)), ("n", Tr.Num(Mathf.Floor(v))))); });
			// Cargo is the floored sum of all held resources against the capacity, so 12.7 plus
			// 3.6 shows as 16.
			Row(Tr.T("views3d.room.cargo"), Tr.T("views3d.room.ratio", ("a", Tr.Num(Mathf.Floor(total))), ("b", Tr.Num(f.cargoCap))));
			if (held.Count > 0) Row(Tr.T("views3d.room.cargo.list"), string.Join(", ", held));
			Row(Tr.T("views3d.room.order"), f.returning ? Tr.T("views3d.room.order.return") : Tr.T("views3d.room.state." + f.state));
			// Attack is offered for any fleet not owned by an ally.
			if (!IsAlly(f.ownerId)) Action("views3d.room.order.attack", () => Order("attack", new { id }), true);
		}

		/// <summary>
		/// The class icon and its tooltip appear only when the class is known and has an entry in
		/// ClassIcon.
		/// </summary>
		void StrengthRow(float power, string cls) {
			var row = new VisualElement(); row.AddToClassList("row"); row.AddToClassList("strength");
			var key = new VisualElement(); key.AddToClassList("k-with-icon");
			if (cls != null && ClassIcon.TryGetValue(cls, out var icon)) {
				var pip = Ui.Icon("klasy/" + icon, 18);
				pip.tooltip = Tr.T("views3d.room.class." + cls);
				key.Add(pip);
			}
			key.Add(new Label(Tr.T("views3d.room.ship.strength")) { name = "k" });
			row.Add(key);
			row.Add(new Label(Tr.Num(Mathf.Round(power))) { name = "v" });
			card.Add(row);
		}

		/// <summary>
		/// The approx flag prefixes the countdown with "~".
		/// </summary>
		void TimerRow(string key, long until, bool approx) {
			var row = new VisualElement(); row.AddToClassList("row");
			row.Add(new Label(key) { name = "k" });
			var at = new VisualElement(); at.AddToClassList("raid-at");
			if (approx) at.Add(new Label("~"));
			at.Add(Ui.Eta(until));
			row.Add(at);
			card.Add(row);
		}

		/// <summary>
		/// Returns the kind-specific rate when one exists, even if it is 0, and the fleet's general
		/// mineRate otherwise. The -1 start value marks that no kind entry was found. A null fleet
		/// gives 0.
		/// </summary>
		static float MineRate(Fleet f, string kind) {
			if (f == null) return 0;
			var rate = -1f;
			if (kind != null) f.mineRates.ForEach((k, v) => { if (k == kind) rate = v; });
			return rate >= 0 ? rate : f.mineRate;
		}

		static Dictionary<string, string> ClassIcon => ShipCard.ClassIcon;

		// Trójkąt klas: każda klasa bije następną.
		static readonly Dictionary<string, string> Beats = new Dictionary<string, string> {
			["strike"] = "support", ["support"] = "armored", ["armored"] = "strike"
		};
		/// <summary>
		/// The inverse of Beats: each class maps to the class that beats it.
		/// </summary>
		static readonly Dictionary<string, string> BeatenBy = new Dictionary<string, string> {
			["support"] = "strike", ["armored"] = "support", ["strike"] = "armored"
		};
		/// <summary>
		/// Centre points of the three class discs inside the triangle box, in element pixels.
		/// </summary>
		static readonly Dictionary<string, Vector2> ClassSpot = new Dictionary<string, Vector2> {
			["strike"] = new Vector2(130, 26), ["support"] = new Vector2(222, 112), ["armored"] = new Vector2(38, 112)
		};

		/// <summary>
		/// Draws an arrow from each class to the class it beats, with the arrow into the hostile's
		/// class highlighted. Discs mark the hostile's class as target and the class that beats it
		/// as yours, and two hints name the counter and the prey. Example: for support, the
		/// strike-to-support arrow is highlighted and strike is marked yours.
		/// </summary>
		void ClassTriangle(string cls) {
			if (cls == null || !Beats.ContainsKey(cls)) return;
			var wrap = new VisualElement(); wrap.AddToClassList("triangle");
			wrap.Add(Ui.Text(Tr.T("views3d.room.hostile.triangle"), "t"));
			var box = new VisualElement(); box.AddToClassList("tri-box");
			Color32 good = new Color32(0x7e, 0xd9, 0x57, 0xff), idle = new Color32(0x43, 0x52, 0x6a, 0xff);
			box.generateVisualContent += ctx => {
				var p = ctx.painter2D;
				foreach (var (attacker, defender) in Beats) {
					var a = ClassSpot[attacker]; var d = ClassSpot[defender];
					var dir = (d - a).normalized;
					// Both ends are pulled in 26 px, clear of the 40 px discs placed 20 px either
					// side of each spot. The line stops 4 px short of the tip so it ends inside
					// the 8 px arrowhead.
					Vector2 from = a + dir * 26, to = d - dir * 26, mid = to - dir * 4;
					var col = defender == cls ? (Color)good : (Color)idle;
					p.strokeColor = col; p.lineWidth = 2;
					p.BeginPath(); p.MoveTo(from); p.LineTo(mid); p.Stroke();
					var side = new Vector2(-dir.y, dir.x);
					p.fillColor = col;
					p.BeginPath(); p.MoveTo(to); p.LineTo(to - dir * 8 + side * 4); p.LineTo(to - dir * 8 - side * 4); p.ClosePath(); p.Fill();
				}
			};
			foreach (var (cid, at) in ClassSpot) {
				var mark = cid == cls ? "target" : cid == BeatenBy[cls] ? "yours" : "";
				var disc = new VisualElement { pickingMode = PickingMode.Ignore };
				disc.AddToClassList("tri-disc");
				if (mark != "") disc.AddToClassList(mark);
				disc.style.left = at.x - 20; disc.style.top = at.y - 20;
				disc.Add(Ui.Icon("klasy/" + ClassIcon[cid], 26));
				box.Add(disc);
				var label = Ui.Text(Tr.T("views3d.room.class." + cid), "tri-label");
				if (mark != "") label.AddToClassList(mark);
				label.style.left = at.x - 50; label.style.top = at.y + 22;
				box.Add(label);
			}
			wrap.Add(box);
			wrap.Add(Ui.Text(Tr.T("views3d.room.hostile.counter", ("cls", Tr.T("views3d.room.class." + BeatenBy[cls]))), "hint good"));
			wrap.Add(Ui.Text(Tr.T("views3d.room.hostile.prey", ("cls", Tr.T("views3d.room.class." + Beats[cls]))), "hint"));
			card.Add(wrap);
		}

		/// <summary>
		/// Shown only while the player's own flyer attack has a startsAt still ahead. The key
		/// includes the language, so a language switch rebuilds the text, and between changes only
		/// the ETA ticks. Cancel takes the returned flyer when present, otherwise reloads it, and
		/// then redraws the bar.
		/// </summary>
		void FlyerBar() {
			if (flyerBar == null) return;
			var attack = flyer?["attack"] as JObject;
			var at = (long?)attack?["startsAt"] ?? 0;
			if (attack == null || at <= Ui.Now) {
				flyerBar.style.display = DisplayStyle.None;
				flyerBarKey = null;
				return;
			}
			flyerBar.style.display = DisplayStyle.Flex;
			var boss = (string)attack["bossId"];
			var key = boss + "|" + at + "|" + Api.Lang;
			if (key == flyerBarKey) { Ui.TickEtas(flyerBar); return; }
			flyerBarKey = key;
			flyerBar.Clear();
			flyerBar.Add(Ui.Text(Tr.T("views3d.flyer.banner", ("boss", FlyerBossName(boss, (float?)attack["slot"] ?? 0)), ("room", FlyerRoomName((string)attack["roomId"]))), "fb-text"));
			flyerBar.Add(Ui.Eta(at));
			flyerBar.Add(new Button(async () => {
				try {
					if ((await Api.Post("/api/flyer/cancel", new { }))["flyer"] is JObject f) {
						flyer = f;
						flyerAt = Ui.Now;
					} else await LoadFlyer();
					FlyerBar();
				} catch (ApiException e) {
					Say(e.Message, "warn");
				}
			}) { text = Tr.T("views3d.flyer.cancel") });
		}

		/// <summary>
		/// Does nothing when the link is leaving by request, a retry is already scheduled, or the
		/// screen is detached. Each retry opens the room again after 1500 ms times the count (1.5
		/// s, 3 s, then 4.5 s). A fourth drop resets the count and leaves the disconnected notice.
		/// </summary>
		void Reconnect() {
			if (link.Leaving || reconnecting || screen?.panel == null) return;
			reconnecting = true;
			reconnects++;
			if (reconnects > 3) {
				reconnects = 0;
				News.Hold(Tr.T("views3d.room.disconnected"), "warn");
				return;
			}
			News.Hold(Tr.T("unity.room.reconnecting"), "warn");
			screen.schedule?.Execute(() => App.I.ShowRoom(galaxyRoomId)).StartingIn(1500 * reconnects);
		}

		void OnResume() {
			// On resume a closed or missing connection goes through the normal reconnect path. An
			// open one only refreshes docks and the flyer.
			if (link.Room == null || !link.Room.Connection.IsOpen) Reconnect();
			else { LoadDocks(); LoadFlyer(); }
		}

		// Grupa walki u bossa: do 5 uczestników, reszta trafia do rezerwy.
		void RaidGroup(string bossId, Boss b) {
			// The group is drawn only while a raid is open and TrackRaids has a start time for it.
			if (b.raidAt > 0 && raidStarts.TryGetValue(bossId, out var start)) {
				var members = Members(b);
				Row(Tr.T("views3d.room.raid.group"), Tr.T("views3d.room.raid.count", ("n", Tr.Num(members.Count)), ("max", Tr.Num(BossRaidMax))));
				// Only the raid leader, when not a spectator and not on a flyer boss, gets star
				// toggles. Others see a filled star or nothing.
				var owner = b.raidLeaderId == Session.PlayerId && !link.Spectator && !b.flyer;
				var list = new VisualElement(); list.AddToClassList("raid-list");
				for (var i = 0; i < members.Count; i++) {
					var m = members[i];
					// The reserve header goes just before the member at index 5, the sixth member.
					if (i == BossRaidMax) list.Add(Ui.Text(Tr.T("views3d.room.raid.reserve", ("max", Tr.Num(BossRaidMax))), "raid-reserve"));
					var row = new VisualElement { name = m.playerId };
					row.AddToClassList("raid-m");
					if (m.starred) row.AddToClassList("starred");
					if (i >= BossRaidMax) row.AddToClassList("reserve");
					var glyph = m.starred ? "★" : "☆";
					if (owner) {
						// Copies of the member id and star state, so each button sends the values
						// of its own row.
						var who = m.playerId;
						var star = m.starred;
						var toggle = new Button(() => link.Send("bossRaidStar", new { bossId, playerId = who, starred = !star })) { text = glyph };
						toggle.tooltip = Tr.T(star ? "views3d.room.raid.unstar" : "views3d.room.raid.star");
						toggle.AddToClassList("raid-star");
						row.Add(toggle);
					} else row.Add(Ui.Text(m.starred ? glyph : "", "raid-star"));
					row.Add(Ui.Text(m.playerId == b.raidLeaderId
						? Tr.T("views3d.room.raid.leader", ("name", m.name)) : m.name, "raid-name"));
					row.Add(Ui.Text(Tr.T("views3d.room.raid.power", ("n", Tr.Num(Mathf.Round(m.power)))), "raid-power"));
					list.Add(row);
				}
				card.Add(list);
				// Shown when a non-flyer raid has a leader who is not among the members.
				if (!string.IsNullOrEmpty(b.raidLeaderId) && !b.flyer && members.All(x => x.playerId != b.raidLeaderId))
					card.Add(Ui.Text(b.raidLeaderId == Session.PlayerId ? Tr.T("views3d.room.raid.youAway")
						: Tr.T("views3d.room.raid.leaderAway", ("name", b.raidLeaderName)), "why"));
				var countdown = new VisualElement();
				countdown.AddToClassList("row");
				countdown.Add(new Label(Tr.T("views3d.room.raid.startsIn")) { name = "k" });
				var at = new VisualElement(); at.AddToClassList("raid-at");
				if (start.estimated) at.Add(new Label("~"));
				at.Add(Ui.Eta(start.at));
				countdown.Add(at);
				card.Add(countdown);
				// The locked hint appears only for an exact start time that is at most 10000 ms
				// away or already past.
				if (!start.estimated && start.at - Ui.Now <= BossLockMs)
					card.Add(Ui.Text(Tr.T("views3d.room.raid.locked"), "why"));
			} else Row(Tr.T("views3d.room.raid.group"), Tr.T("views3d.room.raid.none"));
		}

		// Przycisk wejścia u bossa z podpisem powodu blokady.
		void BossOrder(string bossId, Boss b) {
			// Flyer bosses use FlyerButtons, so no raid button is added here.
			if (b.flyer) return;
			// A join key sends joinBattle and every other key sends attackBoss. The button is
			// disabled and labelled with the reason when RaidOrder blocks it.
			var (key, block) = RaidOrder(b);
			Action("views3d.room.order." + key, () => Order(key == "bossRaidJoin" ? "joinBattle" : "attackBoss", new { id = bossId }), true);
			if (block != null) {
				card[card.childCount - 1]?.SetEnabled(false);
				card.Add(Ui.Text(Tr.T(block), "why"));
			} else if (key == "bossRaidJoin")
				card.Add(Ui.Text(Tr.T("views3d.room.raid.joinHint"), "why"));
		}

		// Jakim przyciskiem mogę wejść u bossa: otwarcie grupy, dołożenie okrętu albo
		// dołączenie, i ewentualny powód blokady.
		(string key, string blocked) RaidOrder(Boss b) {
			// With no raid open, the player can open one.
			if (b.raidAt <= 0) return ("bossRaidOpen", null);
			var mine = Members(b).FirstOrDefault(m => m.playerId == Session.PlayerId);
			// A player already in the raid can only add the ship already in it, so the button is
			// blocked unless the selected fleet is that ship.
			if (mine != null)
				return ("bossRaidAddShip", mine.fleetId == selectedFleet ? null : "views3d.room.raid.oneShip");
			// Joining is allowed for the raid leader or for a member of the raid's alliance. A
			// raid without an alliance id blocks everyone else.
			var allianceId = (string)(Social.State?["alliance"] as JObject)?["id"];
			return ("bossRaidJoin", b.raidLeaderId == Session.PlayerId
				|| (!string.IsNullOrEmpty(b.raidAllianceId) && b.raidAllianceId == allianceId) ? null : "views3d.room.raid.otherAlliance");
		}

		/// <summary>
		/// Right-click order for an entity, using the same checks as the card buttons. It is
		/// ignored for spectators, layout-only views and before state arrives. Flyer bosses get an
		/// attack message only when FlyerCheck opens the gate without offering a cancel, and the
		/// flyer reloads 800 ms later.
		/// </summary>
		void QuickOrder(RoomScene.Entity e) {
			if (link.Spectator || layoutOnly || state == null) return;
			switch (e.Kind) {
				case "node": Order("mine", new { id = e.Id }); break;
				case "boss":
					if (state.bosses.TryGetValue(e.Id, out var boss)) {
						if (boss.flyer) {
							var (gate, cancel, why) = FlyerCheck(boss);
							if (gate && !cancel) {
								link.Send("flyerAttack", new { bossId = e.Id });
								screen.schedule?.Execute(() => LoadFlyer()).StartingIn(800);
							}
						} else {
							var (key, block) = RaidOrder(boss);
							if (block == null) Order(key == "bossRaidJoin" ? "joinBattle" : "attackBoss", new { id = e.Id });
						}
					}
					break;
				case "hostile": Order("attackHostile", new { id = e.Id }); break;
				case "base":
					// Bases and fleets are attacked only when they belong to neither the player
					// nor an ally.
					if (state.bases.TryGetValue(e.Id, out var b) && b.ownerId != Session.PlayerId && !IsAlly(b.ownerId)) Order("attackBase", new { id = e.Id });
					break;
				case "fleet":
					if (state.fleets.TryGetValue(e.Id, out var f) && f.ownerId != Session.PlayerId && !IsAlly(f.ownerId)) Order("attack", new { id = e.Id });
					break;
			}
		}

		// Zegary startu grup u bossów: grupa zobaczona od początku dostaje pełne okno,
		// wcześniej założona czas szacowany.
		void TrackRaids() {
			// Called on every state update. A boss without a raid loses its clock and is marked
			// idle, so a later raid can be recognised as newly opened.
			state.bosses.ForEach((id, b) => {
				if (b.raidAt <= 0) {
					raidStarts.Remove(id);
					raidIdle.Add(id);
					return;
				}
				if (!raidStarts.ContainsKey(id)) {
					// A raid seen opening while watched (idle before, not a flyer boss) gets an
					// exact start at now plus the window. Any other raid gets an estimate: a flyer
					// boss uses raidAt, and others the earlier of raidAt and now plus the window.
					// Example: with now 1000000, raidAt 2000000 gives 1300000.
					if (raidIdle.Remove(id) && !b.flyer) raidStarts[id] = (Ui.Now + BossWindowMs, false);
					else raidStarts[id] = (b.flyer ? (long)b.raidAt : Math.Min((long)b.raidAt, Ui.Now + BossWindowMs), true);
				}
			});
		}

		// Czy inny mój okręt w pokoju walczy już z tym wrogiem.
		bool HostileFought(string hostileId) {
			// The selected fleet and travelling fleets are skipped, so this looks only for another
			// fleet in the room already attacking this hostile.
			var fought = false;
			state.fleets.ForEach((id, f) => {
				if (id == selectedFleet || f.state == "travelling") return;
				if (f.attackHostileId == hostileId) fought = true;
			});
			return fought;
		}

		/// <summary>
		/// An enemy fighter is another player's, non-allied, non-travelling fleet with units.
		/// </summary>
		static bool IsEnemyFighter(Fleet g) => g != null && g.ownerId != Session.PlayerId && !IsAlly(g.ownerId) && g.state != "travelling" && g.units.Count > 0;

		/// <summary>
		/// Prefers the fleet's own attack target when that is an enemy fighter. Otherwise it picks
		/// the nearest enemy fighter targeting this fleet. Example: enemies at distances 5 and 3
		/// give the one at 3. None gives null.
		/// </summary>
		Fleet FightOpponent(Fleet f) {
			Fleet target = null, best = null;
			var bestD = float.MaxValue;
			state.fleets.ForEach((id, g) => {
				if (!string.IsNullOrEmpty(f.attackTargetId) && id == f.attackTargetId) target = g;
				if (g.attackTargetId != f.id || !IsEnemyFighter(g)) return;
				var d = Mathf.Sqrt((g.x - f.x) * (g.x - f.x) + (g.y - f.y) * (g.y - f.y));
				if (d < bestD) { best = g; bestD = d; }
			});
			return IsEnemyFighter(target) ? target : best;
		}

		async Task LoadFlyer() {
			if (flyerLoading) return;
			flyerLoading = true;
			// Failures keep the previous flyer. finally still stamps flyerAt, so the poll timer
			// waits a full interval before retrying.
			try { flyer = await Api.Get("/api/flyer"); }
			catch (ApiException) { } // zostaje ostatnie znane (patrz LoadDocks)
			finally { flyerLoading = false; flyerAt = Ui.Now; }
		}

		/// <summary>
		/// Searches the bosses of every room in the flyer data for this id, returning null before
		/// the flyer data loads.
		/// </summary>
		JObject FlyerBossInfo(string bossId) {
			var rooms = flyer?["rooms"] as JArray;
			return rooms?.SelectMany(r => (r["bosses"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
				.FirstOrDefault(b => (string)b["id"] == bossId);
		}

		/// <summary>
		/// Without a server name, the fallback text uses the slot, with slot 0 shown as 1.
		/// </summary>
		string FlyerBossName(string bossId, float slot) => (string)FlyerBossInfo(bossId)?["name"] ?? Tr.T("views3d.flyer.boss.fallback", ("n", Tr.Num(slot > 0 ? slot : 1)));

		string FlyerRoomName(string roomId) {
			var rooms = flyer?["rooms"] as JArray;
			// Unknown rooms are shown by their raw id.
			return (string)rooms?.FirstOrDefault(r => (string)r["id"] == roomId)?["name"] ?? roomId;
		}

		/// <summary>
		/// The chance row needs both an unlocked flyer and boss info. When an attack is pending,
		/// its countdown shows until startsAt, after which it reads as fighting.
		/// </summary>
		void FlyerBoss(string id, Boss b, Label name) {
			var meta = FlyerBossInfo(id);
			name.text = FlyerBossName(id, b.slot);
			Row(Tr.T("unity.roomLevel"), Tr.Num(b.level));
			Row(Tr.T("views3d.flyer.boss.slot"), Tr.T("views3d.flyer.boss.slotValue", ("n", Tr.Num(b.slot)), ("max", Tr.Num(7))));
			Row(Tr.T("views3d.flyer.boss.power"), Tr.Num(Mathf.Round(b.power)));
			if ((bool?)flyer?["unlocked"] == true) {
				Row(Tr.T("views3d.flyer.ship.power"), Tr.Num((double?)flyer["power"] ?? 0));
				if (meta != null) Row(Tr.T("views3d.flyer.boss.chance"), Ui.Percent((double?)meta["chance"] ?? 0));
			}
			Row(Tr.T("views3d.flyer.boss.rewardLabel"), Tr.T("views3d.flyer.boss.reward"));
			if (b.raidAt > 0) {
				Row(Tr.T("views3d.flyer.boss.attack"), b.raidLeaderId == Session.PlayerId ? Tr.T("views3d.flyer.boss.attackMine") : Tr.T("views3d.flyer.boss.attackBy", ("name", b.raidLeaderName)));
				var clash = (long?)(meta?["attackBy"] as JObject)?["startsAt"] ?? 0;
				if (clash > Ui.Now) {
					var clock = new VisualElement();
					clock.AddToClassList("row");
					clock.Add(new Label(Tr.T("views3d.room.raid.startsIn")) { name = "k" });
					var at = new VisualElement(); at.AddToClassList("raid-at");
					at.Add(Ui.Eta(clash));
					clock.Add(at);
					card.Add(clock);
				} else Row(Tr.T("views3d.room.raid.startsIn"), Tr.T("views3d.flyer.boss.fighting"));
			} else Row(Tr.T("views3d.flyer.boss.attack"), Tr.T("views3d.flyer.boss.attackNone"));
			FlyerButtons(id, b);
		}

		// Czy mogę zaatakować bossa flyerem, czy tylko odwołać własny atak, i dlaczego nie.
		(bool gate, bool cancel, string why) FlyerCheck(Boss b) {
			if (link.Spectator) return (false, false, Tr.T("views3d.room.order.spectator"));
			var defending = (long?)(FlyerBossInfo(b.id)?["attackBy"] as JObject)?["startsAt"] ?? 0;
			// While the player's own attack is pending, the only action is cancel, allowed until
			// the attack's startsAt. After that the button is disabled with the fighting text.
			if (b.raidAt > 0 && b.raidLeaderId == Session.PlayerId) {
				return defending <= Ui.Now ? (false, true, Tr.T("views3d.flyer.boss.fighting"))
					: (true, true, null);
			}
			if (b.raidAt > 0) return (false, false, Tr.T("views3d.flyer.why.busy", ("name", string.IsNullOrEmpty(b.raidLeaderName) ? "?" : b.raidLeaderName)));
			if (flyer == null) return (false, false, Tr.T("views3d.flyer.why.noData"));
			if ((bool?)flyer["unlocked"] != true) return (false, false, Tr.T("views3d.flyer.why.locked"));
			var gate = flyer["gate"] as JObject;
			if (gate != null && (bool?)gate["ok"] != true) return (false, false, (string)gate["reason"] ?? Tr.T("views3d.flyer.why.gate"));
			var location = (string)flyer["location"];
			if (string.IsNullOrEmpty(location)) return (false, false, Tr.T("views3d.flyer.why.inDock"));
			if (location != galaxyRoomId) return (false, false, Tr.T("views3d.flyer.why.notHere", ("room", FlyerRoomName(location))));
			var tier = (int?)flyer["tier"] ?? 1;
			if (tier < zoneIdx) return (false, false, Tr.T("views3d.flyer.why.tier", ("need", Tr.Num(zoneIdx)), ("have", Tr.Num(tier))));
			if (flyer["attack"] is JObject) return (false, false, Tr.T("views3d.flyer.why.ownAttack"));
			// With no ticket left, the wait shown is the server's time to the next free ticket
			// minus the time since the flyer loaded. Example: 60000 ms reported 20000 ms ago gives
			// 40 s. It never goes below 0.
			if (((int?)flyer["tickets"]?["have"] ?? 0) < 1) {
				var free = (long?)flyer["tickets"]?["nextFreeInMs"] ?? 0;
				var wait = Math.Max(0, free - (Ui.Now - flyerAt));
				return (false, false, Tr.T("views3d.flyer.why.noTicket", ("time", BaseView.Duration(wait / 1000.0))));
			}
			return (true, false, null);
		}

		/// <summary>
		/// One primary button either cancels or attacks, as FlyerCheck decides, and reloads the
		/// flyer 800 ms after sending. The note below gives the cancel hint, the blocking reason,
		/// or the ticket count.
		/// </summary>
		void FlyerButtons(string id, Boss b) {
			if (link.Spectator) return;
			var (gate, cancel, why) = FlyerCheck(b);
			var go = new Button(() => {
				if (cancel) link.Send("flyerCancel", new { });
				else link.Send("flyerAttack", new { bossId = id });
				screen.schedule?.Execute(() => LoadFlyer()).StartingIn(800);
			}) { text = Tr.T(cancel ? "views3d.flyer.cancel" : "views3d.flyer.attack") };
			go.AddToClassList("primary");
			go.SetEnabled(gate);
			card.Add(go);
			if (cancel && gate) card.Add(Ui.Text(Tr.T("views3d.flyer.cancelNote"), "why"));
			else if (!gate && why != null) card.Add(Ui.Text(why, "why"));
			else if (gate) card.Add(Ui.Text(Tr.T("views3d.flyer.attackNote", ("n", Tr.Num((double?)flyer?["tickets"]?["have"] ?? 0))), "why"));
		}

		/// <summary>
		/// The title shows the owner and tier. Power, tickets, range and modules are shown only for
		/// the player's own unlocked flyer.
		/// </summary>
		void FlyerShip(Flyer f, Label name) {
			var mine = f.ownerId == Session.PlayerId;
			name.text = Tr.T("views3d.flyer.ship.name", ("owner", mine ? Tr.T("views3d.room.you.suffix", ("name", f.ownerName)) : AllyMark(f.ownerId, f.ownerName))) + " · " + Tr.T("views3d.flyer.ship.tier", ("n", Tr.Num(f.tier)));
			if (mine && (bool?)flyer?["unlocked"] == true) {
				Row(Tr.T("views3d.flyer.ship.power"), Tr.Num((double?)flyer["power"] ?? 0));
				Row(Tr.T("views3d.flyer.ship.tickets"), Tr.T("views3d.room.ratio", ("a", Tr.Num((double?)flyer["tickets"]?["have"] ?? 0)), ("b", Tr.Num((double?)flyer["tickets"]?["holdMax"] ?? 0))));
				Row(Tr.T("views3d.flyer.ship.range"), Tr.T("views3d.flyer.ship.rangeValue", ("n", Tr.Num(f.tier))));
				// Module counts are keyed by the tier as a string. 8 is used as the per-tier
				// maximum when the server sends none.
				var mods = (double?)(flyer["modules"] as JObject)?[((int)f.tier).ToString()] ?? 0;
				Row(Tr.T("views3d.flyer.ship.modules"), Tr.T("views3d.room.ratio", ("a", Tr.Num(mods)), ("b", Tr.Num((double?)flyer["modulesPerTier"] ?? 8))));
			}
			var attacking = !string.IsNullOrEmpty(f.attackBossId) && f.attackAt > 0;
			long campAt = 0;
			if (attacking) {
				Boss target = null;
				state.bosses.ForEach((k, v) => { if (k == f.attackBossId) target = v; });
				Row(Tr.T("views3d.flyer.boss.attack"), FlyerBossName(f.attackBossId, target?.slot ?? 0));
				// For the player's own flyer the start time comes from its attack; for others,
				// from the target boss's attackBy entry.
				campAt = mine ? (long?)(flyer?["attack"] as JObject)?["startsAt"] ?? 0
					: (long?)(FlyerBossInfo(f.attackBossId)?["attackBy"] as JObject)?["startsAt"] ?? 0;
				if (campAt > Ui.Now) {
					var clock = new VisualElement();
					clock.AddToClassList("row");
					clock.Add(new Label(Tr.T("views3d.room.raid.startsIn")) { name = "k" });
					var at = new VisualElement(); at.AddToClassList("raid-at");
					at.Add(Ui.Eta(campAt));
					clock.Add(at);
					card.Add(clock);
				}
			}
			if (!mine) return;
			Action("views3d.flyer.openPanel", FlyerWindow.Open, false);
			if ((bool?)flyer?["unlocked"] != true) return;
			if (attacking) {
				Action("views3d.flyer.cancel", () => {
					link.Send("flyerCancel", new { });
					screen.schedule?.Execute(() => LoadFlyer()).StartingIn(800);
				}, false);
				// Cancel is disabled once the attack has started or has no start time.
				if (campAt <= Ui.Now) card[card.childCount - 1]?.SetEnabled(false);
				return;
			}
			var rooms = flyer["rooms"] as JArray;
			// Fly targets are reachable rooms other than this one. An empty list shows a note
			// instead of the picker.
			var targets = rooms?.OfType<JObject>()
				.Where(r => (bool?)r["reachable"] == true && (string)r["id"] != galaxyRoomId).ToList()
				?? new List<JObject>();
			if (targets.Count == 0) card.Add(Ui.Text(Tr.T("views3d.flyer.fly.none"), "why"));
			else {
				var at = targets.FindIndex(r => (string)r["id"] == flyTarget);
				// The default pick is the remembered target, then the room whose index is zoneIdx
				// + 1, then the last room in the list.
				var init = at >= 0 ? at : targets.FindIndex(r => (int?)r["index"] == zoneIdx + 1);
				var pick = new DropdownField(targets.Select(r => (string)r["name"] ?? (string)r["id"]).ToList(),
					init >= 0 ? init : targets.Count - 1) { tooltip = Tr.T("views3d.flyer.fly.pick") };
				pick.AddToClassList("fly-sel");
				// Math.Max keeps a -1 dropdown index from indexing out of range, falling back to
				// the first room.
				pick.RegisterValueChangedCallback(_ => flyTarget = (string)targets[Math.Max(0, pick.index)]["id"]);
				var go = new Button() { text = Tr.T("views3d.flyer.fly.go") };
				go.clicked += () => FlyerFly((string)targets[Math.Max(0, pick.index)]["id"], go);
				card.Add(Ui.Row("fly-row", pick, go));
			}
			Action("views3d.flyer.return", () => FlyerReturn(), false);
		}

		/// <summary>
		/// The button is disabled while the request runs and enabled again only on failure. Success
		/// opens the target room.
		/// </summary>
		async Task FlyerFly(string roomId, Button go) {
			go.SetEnabled(false);
			try {
				await Api.Post("/api/flyer/fly", new { roomId });
				App.I.ShowRoom(roomId);
			} catch (ApiException e) {
				Say(e.Message, "warn");
				go.SetEnabled(true);
			}
		}

		async Task FlyerReturn() {
			try {
				var r = await Api.Post("/api/flyer/return", new { });
				// The returned flyer replaces the cached one and restamps flyerAt, so the next
				// poll waits a full interval.
				if (r["flyer"] is JObject f) {
					flyer = f;
					flyerAt = Ui.Now;
				}
				Say(Tr.T("views3d.flyer.returned"));
			} catch (ApiException e) {
				Say(e.Message, "warn");
			}
		}

		// Wynik starcia flyera z bossem.
		void FlyerBattle(JObject r) {
			// Builds a headline for the player's own battle or another player's, adds chance and
			// powers, and flashes the boss. The flyer reloads only when the battle was the
			// player's own.
			var boss = FlyerBossName((string)r["bossId"], (float?)r["slot"] ?? 0);
			var me = (string)r["playerId"] == Session.PlayerId;
			var won = (bool?)r["win"] == true;
			var who = (string)r["name"] ?? Tr.T("views3d.room.unknownPlayer");
			var head = me ? Tr.T(won ? "views3d.flyer.battle.wonMine" : "views3d.flyer.battle.lostMine", ("boss", boss))
				: Tr.T(won ? "views3d.flyer.battle.won" : "views3d.flyer.battle.lost", ("who", who), ("boss", boss));
			var detail = Tr.T("views3d.flyer.battle.detail", ("chance", Ui.Percent((double?)r["chance"] ?? 0)), ("ship", Tr.Num((double?)r["shipPower"] ?? 0)), ("boss", Tr.Num((double?)r["bossPower"] ?? 0))) + (me && won ? " · " + Tr.T("views3d.flyer.battle.loot") : "");
			Say(head + " — " + detail, me ? (won ? "win" : "lose") : null);
			Scene.FlashBoss((string)r["bossId"], won);
			if (me) LoadFlyer();
		}

		/// <summary>
		/// Rich text is off for values, so markup in names and server text shows as literal
		/// characters.
		/// </summary>
		void Row(string key, string value) {
			var row = new VisualElement(); row.AddToClassList("row");
			row.Add(new Label(key) { name = "k" });
			var v = new Label(value) { name = "v" };
			v.enableRichText = false;
			row.Add(v);
			card.Add(row);
		}

		// Okręt w pokoju wraca rozkazem, okręt w podróży przez przerwanie jej na serwerze.
		async void Recall(string fleetId, string fleetState) {
			// A ship not travelling gets a return order through the room connection. A travelling
			// ship has its journey aborted over REST, showing the server's text or a default.
			if (fleetState != "travelling") {
				link.Order("return", fleetId);
				Say(Tr.T("views3d.room.remote.sent"));
				return;
			}
			try {
				var r = await Api.Post("/api/fleet/abort", new { fleetId });
				Say((string)r["text"] ?? Tr.T("views3d.room.remote.sent"));
			} catch (ApiException e) {
				Say(e.Message, "warn");
			}
		}

		/// <summary>
		/// Adds a primary button. Order buttons are disabled while the selected fleet lacks a
		/// captain, and they set captainBlocked so FillCard adds one hint at the end. All buttons
		/// made here are disabled for spectators and in layout-only mode.
		/// </summary>
		void Action(string key, Action run, bool order = true) {
			var btn = new Button(() => run()) { text = Tr.T(key) };
			btn.AddToClassList("primary");
			var blocked = order && selectedFleet != null && noCaptain.Contains(selectedFleet);
			if (blocked) captainBlocked = true;
			btn.SetEnabled(!link.Spectator && !layoutOnly && !blocked);
			card.Add(btn);
		}

		/// <summary>
		/// Combat plays its effects first and delays the summary by the returned seconds (1.5 gives
		/// 1500 ms). Kill and flyerBattle messages are handed to their handlers. Plain notices,
		/// fleet loss and travel messages wait for any effect still holding, then show.
		/// </summary>
		void Notice(string type, JToken m) {
			if (type == "report") ReportsWindow.SetUnread(m?["unread"]);
			if (type == "combat" && m is JObject r) {
				var wait = Scene.Fx.Play(r);
				var (head, kind) = CombatText(r);
				if (wait > 0) screen.schedule?.Execute(() => Say(head, kind)).StartingIn((long)(wait * 1000));
				else Say(head, kind);
				return;
			}
			if (type == "kill" && m is JObject k) {
				Scene.Fx.Kill((string)k["kind"], (string)k["id"], (float?)k["x"] ?? 0, (float?)k["y"] ?? 0);
				return;
			}
			if (type == "flyerBattle" && m is JObject fb) { FlyerBattle(fb); return; }
			// For a notice, the text field comes first, then message, then a translation key. An
			// empty result shows nothing.
			var text = type == "notice" ? (string)m?["text"] ?? (string)m?["message"] ?? (m?["key"] is JValue key ? Tr.T((string)key) : null)
				: type == "fleetLost" ? Tr.T("views3d.room.fleetLost")
				: type == "travel" ? Tr.T("views3d.room.travelled") : null;
			if (string.IsNullOrEmpty(text)) return;
			var hold = Scene.Fx.HoldLeft;
			if (hold > 0) screen.schedule?.Execute(() => Say(text)).StartingIn((long)(hold * 1000));
			else Say(text);
		}

		// Próba efektów -fxtest: sztuczna walka mojego okrętu z wrogiem albo bossem w pokoju i zgon celu.
		void RunFxTest() {
			// Needs an own fleet with units and an enemy, both present in the scene. It sends a
			// fake combat and kill through Notice, as the server would.
			if (state == null) return;
			string attacker = null, target = null;
			var kind = FxBoss ? "boss" : "hostile"; var tx = 0f; var ty = 0f;
			state.fleets.ForEach((id, f) => {
				if (attacker == null && f.ownerId == Session.PlayerId && f.units.Count > 0 && Scene.Entities.ContainsKey(id)) attacker = f.units[0].uid;
			});
			if (FxBoss) state.bosses.ForEach((id, b) => {
				if (target == null && Scene.Entities.ContainsKey(id)) { target = id; tx = b.x; ty = b.y; }
			});
			else state.hostiles.ForEach((id, h) => {
				if (target == null && Scene.Entities.ContainsKey(id)) { target = id; tx = h.x; ty = h.y; }
			});
			if (attacker == null || target == null) { Say("-fxtest: brak okrętu albo wroga w pokoju"); return; }
			Scene.Map.FlyTo(Scene.Entities[target].T.position, FxBoss ? 26 : 14);
			var shots = new JArray();
			// Six shots alternate direction: shots 0 to 2 are round 1 and shots 3 to 5 round 2.
			// Shot 4 is the player's ship killing the target, since even shots go from attacker to
			// target.
			for (var i = 0; i < 6; i++)
				shots.Add(new JObject {
					["round"] = i < 3 ? 1 : 2, ["attacker"] = i % 2 == 0 ? attacker : target,
					["target"] = i % 2 == 0 ? target : attacker, ["damage"] = 100, ["killed"] = i == 4
				});
			// Side 0 holds the player and wins, so CombatText reports a win with 300 damage and
			// one kill.
			Notice("combat", new JObject {
				["winner"] = 0, ["rounds"] = 2, ["shots"] = shots,
				["sides"] = new JArray(new JArray(Session.PlayerId), new JArray(kind)),
				["perPlayer"] = new JObject { [Session.PlayerId] = new JObject { ["damageDealt"] = 300, ["kills"] = 1, ["losses"] = 0 } }
			});
			Notice("kill", new JObject { ["kind"] = kind, ["id"] = target, ["x"] = tx, ["y"] = ty });
			Debug.Log($"-fxtest: walka od {Time.realtimeSinceStartup:0.0} s");
			screen.schedule?.Execute(() => Debug.Log(
				$"-fxtest: efektów po 1 s — {Scene.Fx.GetComponentsInChildren<MeshRenderer>().Count(r => r.name == "Efekt")}")).StartingIn(1000);
		}

		// Podsumowanie walki: kto wygrał i mój wkład albo strony starcia.
		(string head, string kind) CombatText(JObject r) {
			// A missing winner gives -1 and a draw. Otherwise the winning side's id list is picked
			// by index.
			var w = (int?)r["winner"] ?? -1;
			var won = w == -1 ? null : (r["sides"]?[w] as JArray);
			var head = won == null ? Tr.T("views3d.room.combat.draw") : Tr.T("views3d.room.combat.wins", ("who", Names(r, won)));
			var mine = r["perPlayer"]?[Session.PlayerId ?? ""] as JObject;
			var detail = mine != null
				? Tr.T("views3d.room.combat.mine", ("damage", Tr.Num((double?)mine["damageDealt"] ?? 0)), ("kills", Tr.Num((double?)mine["kills"] ?? 0)), ("losses", Tr.Num((double?)mine["losses"] ?? 0)))
				: Tr.T("views3d.room.combat.versus", ("a", Names(r, r["sides"]?[0])), ("b", Names(r, r["sides"]?[1])));
			// Win or lose is chosen only when the report has the player's own stats; other
			// players' battles show without a kind.
			var kind = mine == null ? null : won != null && won.Any(x => (string)x == Session.PlayerId) ? "win" : "lose";
			return (head + " — " + detail, kind);
		}

		// Nazwy uczestników strony: boss, wróg albo gracz z nazwą z raportu.
		string Names(JObject r, JToken ids) => string.Join(" + ", (ids as JArray ?? new JArray()).Select(x => (string)x == "boss" ? Tr.T("views3d.room.combat.boss")
			: (string)x == "hostile" ? Tr.T("views3d.room.hostile")
			: (string)(r?["names"]?[(string)x]) ?? OwnerName((string)x)));

		/// <summary>
		/// All user-facing messages in the view go through News, with an optional kind such as
		/// warn, win or lose.
		/// </summary>
		static void Say(string text, string kind = null) => News.Say(text, kind);
	}
}
