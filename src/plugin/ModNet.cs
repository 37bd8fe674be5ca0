using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ModsMenu;
using Steamworks;
using Steamworks.Data;
using StolenRealmModAPI;
using UnityEngine;

namespace ModNet
{
    // Lets mods exchange messages with the other modded players of a multiplayer game through a
    // public API (ModNet.ModNetApi):
    //
    //   ModNetApi.Register(channel, handler);            // handler(NetMessage) for that channel
    //   ModNetApi.Send(channel, payload, subject: null); // sends a message on that channel
    //   ModNetApi.EveryoneHas(otherPluginGuid);          // true when all players have it
    [BepInPlugin(Plugin.PluginGuid, Plugin.PluginName, Plugin.PluginVersion)]
    [BepInDependency("com.stolenrealm.modapi", BepInDependency.DependencyFlags.HardDependency)]
    // The card in the Mods Menu is registered when Mods Menu is installed; the API works without it.
    [BepInDependency("com.belretec.modsmenu", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : StolenRealmMod
    {
        /// <summary>
        /// A single GUID is used by the attribute, the API, and JoinCheck's dependency match.
        /// </summary>
        public const string PluginGuid = ModNetApi.Guid;
        public const string PluginName = "ModNet";
        public const string PluginVersion = "0.2.0";

        internal static ManualLogSource ModLog;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> CheckOnJoin;
        internal static ConfigEntry<bool> LogTraffic;
        internal static ConfigEntry<bool> TestTools;

        /// <summary>
        /// The logger and config entries are set before patching and Session.Install(), since both
        /// read them. They are null until this runs.
        /// </summary>
        protected override void OnModLoaded()
        {
            ModLog = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Exchange messages with other modded players in multiplayer games (shared emotes, " +
                "mod list, exact Steam nicknames...). Off: our mods behave as if nobody else had them.");
            CheckOnJoin = Config.Bind("General", "CheckModsOnJoin", true,
                "Before joining a Steam lobby, compare your mods with the host's: the join is " +
                "refused when you lack one of the host's mods that use ModNet, and you're warned " +
                "when their versions differ from yours.");
            LogTraffic = Config.Bind("Debug", "LogTraffic", false,
                "Log every message sent and received (turn on when reporting a multiplayer problem).");
            TestTools = Config.Bind("Debug", "TestTools", false,
                "Show the Ping and Payload size test buttons on this card.");

            // Applies every [HarmonyPatch] class in this assembly, including the JoinLobbyHelper
            // postfix.
            new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);
            Session.Install();
            // The card is built only when Mods Menu is loaded, so ModsMenu types are never touched
            // without it.
            if (Chainloader.PluginInfos.ContainsKey("com.belretec.modsmenu")) MenuCard.Register();

            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded (protocol {ModNetApi.Protocol}).");
        }
    }

    // A message received on a channel.
    public sealed class NetMessage
    {
        public string Channel { get; internal set; }
        public string Payload { get; internal set; }

        // The character the message is about.
        public Character Character { get; internal set; }

        // The game's OwnerId of the sending PC. PlayerInfo.OwnerId is the same value; ModNetApi
        // .GetPlayer(int) takes it as an argument.
        public int SenderOwnerId { get; internal set; }
        /// <summary>
        /// Null when no known player has that OwnerId.
        /// </summary>
        public PlayerInfo Sender => ModNetApi.GetPlayer(SenderOwnerId);
    }

    // One PC in the multiplayer game. OwnerId is the game's own id for the PC.
    public sealed class PlayerInfo
    {
        public int OwnerId { get; internal set; }
        public string Name { get; internal set; }
        public bool IsMe { get; internal set; }
        public bool HasModNet { get; internal set; }
        public ulong SteamId { get; internal set; }

        /// <summary>
        /// Mutable store behind Mods. Mods is a read-only view of the same dictionary, not a copy.
        /// </summary>
        internal Dictionary<string, string> ModsInternal = new Dictionary<string, string>();
        // "com.some.author.mod" -> "1.0.0": the mods of that PC and their versions.
        public IReadOnlyDictionary<string, string> Mods => ModsInternal;
        /// <summary>
        /// A null version matches any version. Otherwise the strings must be equal, so "1.0" and
        /// "1.0.0" differ.
        /// </summary>
        public bool Has(string pluginGuid, string version = null) =>
            ModsInternal.TryGetValue(pluginGuid, out string v) && (version == null || v == version);
    }

    // The mod-facing surface.
    public static partial class ModNetApi
    {
        public const string Guid = "com.belretec.modnet";

        // Protocol revision: separate from the mod version.
        public const int Protocol = 1;

        // The biggest payload a message may carry.
        public const int MaxPayload = 1000;

        // True once this PC's connection to the other modded players is ready.
        public static bool Ready => Session.IsReady;

        public static bool IsMultiplayer => Session.IsMultiplayer;

        public static int MyOwnerId => Session.MyOwnerId;

        // ---- events ----
        public static event Action BecameReady;                      // connected to the other modded players
        public static event Action<PlayerInfo> PlayerHello;            // a PC's mods are known
        public static event Action<int> PlayerLeft;                    // a PC left (owner id)

        internal static void RaiseReady() => Invoke(BecameReady, h => h());
        internal static void RaiseHello(PlayerInfo p) => Invoke(PlayerHello, h => h(p));
        internal static void RaiseLeft(int ownerId) => Invoke(PlayerLeft, h => h(ownerId));

        // ---- messages ----
        // channel: a short free-form name unique to the calling mod.
        // handler: runs for each message received on that channel.
        public static void Register(string channel, Action<NetMessage> handler) => Transport.Register(channel, handler);

        // channel, payload: a free-form string, at most MaxPayload characters.
        // subject: the character the message is about; null uses the caller's own.
        // Returns false when nothing was sent.
        public static bool Send(string channel, string payload, Character subject = null) =>
            Transport.Send(channel, payload, subject, false);

        // Every PC known to take part, including mine.
        public static IReadOnlyList<PlayerInfo> Players => Session.Players;
        /// <summary>
        /// Null when there's no match. If several players share the id, the first one is returned.
        /// </summary>
        public static PlayerInfo GetPlayer(int ownerId) => Session.Players.FirstOrDefault(p => p.OwnerId == ownerId);

        // True when every PC taking part has the mod with this plugin GUID (and, when given, that
        // exact version). True outside multiplayer; false when no player is known.
        public static bool EveryoneHas(string pluginGuid, string version = null)
        {
            // Solo play counts as everyone having the mod, so callers can enable features without
            // a special case.
            if (!Session.IsMultiplayer) return true;
            // Without the Count test, All() would return true for an empty list.
            return Session.Players.Count > 0 &&
                   Session.Players.All(p => p.Mods.TryGetValue(pluginGuid, out var v) && (version == null || v == version));
        }
    }
}
