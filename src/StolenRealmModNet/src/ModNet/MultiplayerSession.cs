using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

namespace ModNet
{
    // Tracks who is in the current multiplayer game and which mods they run, and decides when this
    // client may send. Single-player is left untouched.
    internal class Session : MonoBehaviour
    {
        /// <summary>
        /// Channel names must not contain '|'; Transport.Register throws on one.
        /// </summary>
        internal const string Channel = "modnet";

        // Readiness must hold continuously this long, so a world swap has settled first.
        private const float SettleSeconds = 3f;
        /// <summary>
        /// Roster refreshes are throttled to one per second of unscaled time, so they keep running
        /// while the game is paused.
        /// </summary>
        private float _nextSync;
        private string _lastError;
        private static int _nextPing;

        /// <summary>True once this client has found its own character and sending is possible.</summary>
        internal static bool IsReady { get; private set; }

        /// <summary>True while the game is in a multiplayer session and has a network root.</summary>
        internal static bool IsMultiplayer { get; private set; }

        /// <summary>
        /// Every player currently known to be in this game, this client included;
        /// <see cref="PlayerInfo.IsMe"/> tells which one that is.
        /// What each runs is visible through <see cref="PlayerInfo.Mods"/>.
        /// </summary>
        internal static IReadOnlyList<PlayerInfo> Players => PlayerList;

        internal static int MyOwnerId { get; private set; } = -1;
        private static readonly List<PlayerInfo> PlayerList = new List<PlayerInfo>();
        private static readonly Dictionary<int, Tracked> ById = new Dictionary<int, Tracked>();
        private static readonly System.Random Rng = new System.Random();
        private static readonly Dictionary<int, float> Pings = new Dictionary<int, float>();

        private sealed class Tracked
        {
            public PlayerInfo Info;
            public bool Connected;       // listed in the game's connections right now
            public bool HelloRaised;     // so the hello is logged and raised once
        }

        /// <summary>The game's network root, or null when there is none.</summary>
        internal static Root Root
        {
            get
            {
                var nm = NetworkingManager.Instance;
                if (nm == null || nm.NetworkManager == null) return null;
                return nm.NetworkManager.Root;
            }
        }

        internal static void Install()
        {
            var go = new GameObject("ModNet");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Session>();
            Transport.Register(Channel, OnMessage);
        }

        private void Update()
        {
            try
            {
                JoinCheck.Advertise();
                Tick();
                Transport.Flush();
            }
            catch (Exception ex)
            {
                // Each distinct exception text is logged once. An identical exception thrown every
                // frame is not logged again until a different one occurs.
                if (ex.ToString() != _lastError) { _lastError = ex.ToString(); Plugin.ModLog.LogError(ex); }
            }
        }

        // The game's session generation last seen: a change resets the roster and readiness.
        private int _generation = int.MinValue;
        private float _readySince = -1f;
        private float _replyAt = -1f;

        private void Tick()
        {
            var nm = NetworkingManager.Instance;
            int gen = nm != null ? nm.SessionGeneration : int.MinValue;
            bool nowMp = nm != null && !nm.IsPlayingAsSinglePlayer && Root != null;

            // A new session generation, or a switch between single-player and multiplayer,
            // discards the roster, readiness and pending pings.
            if (gen != _generation || nowMp != IsMultiplayer)
            {
                _generation = gen;
                IsMultiplayer = nowMp;
                _readySince = -1f;
                Reset();
            }
            if (!nowMp) return;

            if (Time.unscaledTime >= _nextSync) { _nextSync = Time.unscaledTime + 1f; SyncPlayers(); }

            // The sender is re-read every tick, so SenderCharacter never refers to a character
            // from an earlier frame.
            var me = _sender = FindSender();
            if (me == null || !Plugin.Enabled.Value)
            {
                if (IsReady) Plugin.ModLog.LogInfo("ModNet: paused (no characters in the world, or turned off).");
                IsReady = false;
                // Losing the sender restarts the settle window, so readiness needs another full
                // SettleSeconds.
                _readySince = -1f;
                return;
            }
            if (_readySince < 0f) _readySince = Time.unscaledTime;
            if (!IsReady && Time.unscaledTime - _readySince >= SettleSeconds)
            {
                IsReady = true;
                // MyOwnerId is only known from here on. SyncPlayers skips the local entry until
                // then.
                MyOwnerId = me.OwnerID;
                SyncPlayers();  // to include me specifically
                Plugin.ModLog.LogInfo($"ModNet ready: I am #{MyOwnerId}, {(nm.IsServer ? "host" : "client")}, " +
                    $"{PlayerList.Count} player(s). {LobbyInfo()}");
                // request: true asks every other ModNet client to answer with its own hello.
                SendHello(request: true);
                ModNetApi.RaiseReady();
                JoinCheck.ShowPendingWarning();
            }

            // Answers to other players' hellos go out a fraction of a second later (see ScheduleReply).
            if (IsReady && _replyAt >= 0f && Time.unscaledTime >= _replyAt)
            {
                // The time is cleared before sending, so each scheduled window sends exactly one
                // reply.
                _replyAt = -1f;
                SendHello(request: false);
            }
        }

        private static void Reset()
        {
            // _nextPing is not reset, so ping ids keep increasing across sessions. Clearing Pings
            // means late answers to old pings are ignored.
            _sender = null; IsReady = false; MyOwnerId = -1;
            ById.Clear(); PlayerList.Clear(); Pings.Clear();
        }

        // ----- Our character: sender or recipient -----

        // The character a send goes through, refreshed every tick and cleared on a session change.
        private static Character _sender;

        /// <summary>The character a send goes through, or null when none is usable.</summary>
        internal static Character SenderCharacter() => _sender;

        private static Character FindSender()
        {
            var nm = NetworkingManager.Instance;
            var gui = GUIManager.instance;
            if (nm == null || gui == null) return null;

            // No sender in the menus or the character picker.
            var gs = gui.CurrentGuiState;
            if (gs == GUIState.Menu || gs == GUIState.FirstTimeIntro || gs == GUIState.MemberSelect) return null;

            // One of our characters that is in the world and has its movement component.
            var mine = nm.MyCharacters;
            var all = nm.AllPlayerCharacters;
            if (mine == null || all == null) return null;
            // Returns the first owned character that is also listed among all player characters
            // and has a PlayerMovement.
            foreach (var c in mine)
                if (c != null && c.PlayerMovement != null && all.Contains(c)) return c;
            return null;
        }

        /// <summary>True if `c` is one of this client's characters.</summary>
        internal static bool IsMine(Character c)
        {
            // Any exception from the game is treated as "not mine".
            try { return c != null && c.Owned; }
            catch (Exception) { return false; }
        }

        // ----- Who's in the game, and what they run -----

        private static void SyncPlayers()
        {
            var root = Root;
            var names = root != null ? root.ConnectionNameDict : null;
            if (names == null) return;  // no connection, so nobody to talk to: leave the books alone
            var active = root.ActiveConnections;
            var present = new HashSet<int>();
            // Iterates over a copy of the keys.
            foreach (int owner in names.Keys.ToList())
            {
                // Only an explicit false in ActiveConnections excludes an owner. A missing entry
                // or a null dictionary counts as present.
                if (active != null && active.TryGetValue(owner, out bool isActive) && !isActive) continue;
                present.Add(owner);
                var t = Get(owner);
                t.Connected = true;
                // An empty name keeps the previous one, or the default "Player #7" for owner 7.
                if (names.TryGetValue(owner, out var name) && !string.IsNullOrEmpty(name)) t.Info.Name = name;
            }
            // Only entries that were seen connected and are now absent are removed and raise Left.
            // Entries known only from a hello stay. A rejoining player gets a fresh entry, so
            // their hello is logged and raised again.
            foreach (var t in ById.Values.Where(t => t.Connected && !present.Contains(t.Info.OwnerId)).ToList())
            {
                ById.Remove(t.Info.OwnerId);
                Plugin.ModLog.LogInfo($"ModNet: {t.Info.Name} (#{t.Info.OwnerId}) left.");
                ModNetApi.RaiseLeft(t.Info.OwnerId);
            }
            // The local entry is rewritten on every sync from local data, never from received
            // hellos.
            if (MyOwnerId >= 0)
            {
                var me = Get(MyOwnerId);
                me.Info.IsMe = me.Info.HasModNet = true;
                me.Info.SteamId = MySteamId();
                me.Info.ModsInternal = LocalMods();
            }
            PlayerList.Clear();
            // The list holds players who are connected or have sent a hello, ordered by owner id.
            PlayerList.AddRange(ById.Values.Where(t => t.Connected || t.Info.HasModNet).Select(t => t.Info).OrderBy(p => p.OwnerId));
        }

        private static Tracked Get(int id)
        {
            // Creates entries on demand, so a hello from an unlisted owner still gets a roster
            // entry.
            if (!ById.TryGetValue(id, out var t)) ById[id] = t =
                new Tracked { Info = new PlayerInfo { OwnerId = id, Name = "Player #" + id } };
            return t;
        }

        // ----- Hello: who's running ModNet, with what -----
        // The packet is capped at 1000 characters; mods that don't fit are left off the end.
        private static void SendHello(bool request)
        {
            // Dependency mods first, then alphabetical, so the cap never drops the dependency itself.
            var mods = LocalMods()
                .OrderBy(kv => kv.Key.StartsWith("com.belretec.") ? 0 : 1).ThenBy(kv => kv.Key)
                .Select(kv => kv.Key + "=" + kv.Value).ToList();
            // For example, a request from a 17-digit Steam id gives a 22-character head: "h|1|" +
            // id + "|". The id is 0 when Steam is unavailable.
            string head = "h|" + (request ? "1" : "0") + "|" + MySteamId() + "|";
            var pieces = new List<string>();
            int len = head.Length;
            foreach (string m in mods)
            {
                // Each mod is counted with one separator, including the first. With a 22-character
                // head, "a=1.0" costs 6, bringing the total to 28.
                if (len + m.Length + 1 > ModNetApi.MaxPayload) break;   // keep room for the separator
                pieces.Add(m);
                len += m.Length + 1;
            }
            string payload = head + string.Join(",", pieces);
            // unlimited skips both the length check and the rate limit. The loop above is the only
            // cap on a hello.
            Transport.Send(Channel, payload, subject: null, unlimited: true);
        }

        // Any player answers a hello request, delayed and with jitter, so that simultaneous
        // answers don't go out in the same frame.
        private void ScheduleReply()
        {
            // Requests arriving while a reply is pending collapse into that single reply.
            if (_replyAt >= 0f) return;
            // The delay falls between 0.2 and 1.0 seconds.
            _replyAt = Time.unscaledTime + 0.2f + (float)(Rng.NextDouble() * 0.8f);
        }
        private static void OnHello(NetMessage m, string[] f)
        {
            // A hello needs four fields: "h", the request flag, the Steam id, and the mod list
            // (which may be empty).
            if (f.Length < 4) return;
            var t = Get(m.SenderOwnerId);
            t.Info.HasModNet = true;
            // An unparseable Steam id is stored as 0.
            ulong.TryParse(f[2], out var steam); t.Info.SteamId = steam;
            var mods = new Dictionary<string, string>();
            foreach (string e in f[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            { int i = e.IndexOf('='); if (i > 0) mods[e.Substring(0, i)] = e.Substring(i + 1); }
            t.Info.ModsInternal = mods;
            // Refresh the roster right away, so the player list agrees with the mod list.
            SyncPlayers();
            // Only requests are answered, and answers carry "0". This keeps two clients from
            // trading hellos forever.
            if (f[1] == "1") Instance?.ScheduleReply();
            // Logs and raises the hello once per roster entry. Later hellos only update the mod
            // list.
            if (!t.HelloRaised)
            {
                t.HelloRaised = true;
                Plugin.ModLog.LogInfo($"ModNet: hello from {t.Info.Name} (#{t.Info.OwnerId}): " +
                    string.Join(", ", mods.Where(kv => kv.Key.StartsWith("com.belretec.")).Select(kv => Short(kv.Key) + " " + kv.Value)));
                ModNetApi.RaiseHello(t.Info);
            }
        }

        // ----- helpers -----

        private static Session Instance;
        private void Awake() => Instance = this;

        /// <summary>
        /// Plugins without metadata are skipped. When a GUID appears twice, the first version is
        /// used.
        /// </summary>
        internal static Dictionary<string, string> LocalMods() =>
            BepInEx.Bootstrap.Chainloader.PluginInfos.Values
                .Where(i => i?.Metadata != null).GroupBy(i => i.Metadata.GUID)
                .ToDictionary(g => g.Key, g => g.First().Metadata.Version.ToString());

        internal static string Short(string guid)
        {
            // Our own mods print without the common prefix; everything else in full.
            const string own = "com.belretec.";
            return guid.StartsWith(own) ? guid.Substring(own.Length) : guid;
        }

        private static ulong MySteamId()
        {
            // Returns 0 when Steam is not running or the call throws.
            try { return SteamClient.IsValid ? SteamClient.SteamId.Value : 0; }
            catch (Exception) { return 0; }
        }

        // The Steam lobby this client sits in, for the same log lines the roster goes to.
        internal static string LobbyInfo()
        {
            try
            {
                var steam = SteamManager.instance;
                Lobby? lobby = steam != null ? steam.CurrentLobby : null;
                return lobby == null
                    ? "Steam lobby: none."
                    : $"Steam lobby: {lobby.Value.MemberCount} member(s).";
            }
            catch (Exception ex) { return "Steam lobby: unknown (" + ex.GetType().Name + ")."; }
        }

        private static void OnMessage(NetMessage m)
        {
            // f[0] always exists, because Split always returns at least one element.
            var f = m.Payload.Split('|');
            switch (f[0])
            {
                case "h": OnHello(m, f); break;
                case "p":
                    // Instant echo: the sender's clock does the timing.
                    Transport.Send(Channel, "q|" + f[1] + "|" + m.SenderOwnerId, null, unlimited: false);
                    break;
                // Every player receives the broadcast answers. Only those addressed to MyOwnerId
                // and matching a known ping id are timed. A ping id stays in Pings, so each player
                // who answers is logged.
                case "q":
                {
                    // An answer to one of our pings, timed by our own clock.
                    if (f.Length >= 3 && int.TryParse(f[1], out var pid) && f[2] == MyOwnerId.ToString() &&
                        Pings.TryGetValue(pid, out var t0))
                        Plugin.ModLog.LogInfo($"ModNet ping: {Name(m)} answered in {(Time.unscaledTime - t0) * 1000f:0} ms (round trip).");
                    break;
                }
                case "s":
                {
                    if (f.Length < 3 || !int.TryParse(f[1], out int len)) break;
                    // The payload counts as intact only if it has the announced length and
                    // consists entirely of 'x'.
                    bool ok = f[2].Length == len && f[2].All(ch => ch == 'x');
                    Plugin.ModLog.LogInfo($"ModNet size test: {len} chars from {Name(m)} arrived {(ok ? "intact" : "DAMAGED (" + f[2].Length + " chars)")}.");
                    // The verdict is addressed back to the tester's owner id. Other players ignore
                    // it.
                    Transport.Send(Channel, "t|" + len + "|" + m.SenderOwnerId + "|" + (ok ? "1" : "0"), null, unlimited: false);
                    break;
                }
                case "t":
                    if (f.Length >= 4 && f[2] == MyOwnerId.ToString())
                        Plugin.ModLog.LogInfo($"ModNet size test: {Name(m)} got {f[1]} chars {(f[3] == "1" ? "intact" : "DAMAGED")}.");
                    break;
            }
        }

        private static string Name(NetMessage m) => m.Sender?.Name ?? ("#" + m.SenderOwnerId);

        internal static string Ping()
        {
            if (!IsReady) return "Not ready: join a multiplayer game first.";
            // Ids start at 1 and keep rising for the life of the process.
            int id = ++_nextPing;
            Pings[id] = Time.unscaledTime;
            return Transport.Send(Channel, "p|" + id, null, unlimited: false)
                ? "Ping sent; answers go to the BepInEx log."
                : "Ping not sent (see the log).";
        }

        internal static string SizeTest()
        {
            if (!IsReady) return "Not ready: join a multiplayer game first.";
            // Sizes double each step, and sizes above MaxPayload are possible because the send is
            // unlimited. The series stops at the first local failure.
            foreach (int n in new[] { 250, 500, 1000, 2000, 4000 })
            {
                bool ok = Transport.Send(Channel, "s|" + n + "|" + new string('x', n), null, unlimited: true);
                Plugin.ModLog.LogInfo($"ModNet size test: sent {n} chars: {(ok ? "ok" : "FAILED locally")}.");
                if (!ok) break;
            }
            return "Size test sent (250 to 4000 chars); results go to the BepInEx log on every PC.";
        }
    }
}
