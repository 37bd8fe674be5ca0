/*
 * Builds the Players section of ModNet's Mods Menu card. Register hands Build to ModsMenuApi, and
 * each time Build runs it lists every known player with their ModNet version and the com.belretec.
 * mods shown for them, coloring missing mods and versions that differ from this PC's. Outside
 * multiplayer it shows one label instead. The test buttons appear only when TestTools is on, and
 * their results go to the log and an on-screen notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ModsMenu;
using UnityEngine;

namespace ModNet
{
    // Players section: which of ModNet's mods each PC has, and when they differ from yours.
    internal static class MenuCard
    {
        /// <summary>
        /// Hex colors for rich-text color tags: Warn marks a missing mod or a differing version,
        /// and Dim marks secondary text.
        /// </summary>
        const string Warn = "#E0A040", Dim = "#9A8F85";

        internal static void Register() => ModsMenuApi.AddSection(Plugin.PluginGuid, Build);

        static void Build(SectionBuilder b)
        {
            b.AddSubheader("Players");
            if (!Session.IsMultiplayer) b.AddLabel("Not in a multiplayer game.");
            else
            {
                if (!Session.IsReady) b.AddLabel("Connecting... (starts a few seconds after your characters appear)");
                Dictionary<string, string> me = Session.LocalMods();
                foreach (var p in Session.Players) AddPlayer(b, p, me);
                b.AddLabel($"<color={ Dim }>{Session.LobbyInfo()} Messages sent {Transport.Sent}, received {Transport.Received}. " +
                           "Updated when this card opens.</color>");
            }
            // Dev tools: hidden unless the Debug TestTools config entry is set to true.
            if (Plugin.TestTools.Value)
            {
                b.AddSubheader("Tests");
                b.AddButton("Ping", () => Notify(Session.Ping()),
                    "Measures the round trip to every modded player (BepInEx log).");
                b.AddButton("Payload size test", () => Notify(Session.SizeTest()),
                    "Sends 250 to 4000 characters and logs which sizes arrive on each PC.");
            }
        }

        static void AddPlayer(SectionBuilder b, PlayerInfo p, Dictionary<string, string> mine)
        {
            string who = p.Name + (p.IsMe ? " (you)" : "");
            if (!p.HasModNet) { b.AddLabel($"{who}: <color={Dim}>no ModNet (or not connected yet). They see the vanilla game.</color>"); return; }
            // Both mine and theirs, in case one is missing.
            var shown = new List<string>();
            foreach (string g in p.Mods.Keys.Concat(p.IsMe ? Enumerable.Empty<string>() : mine.Keys)
                                            .Where(g => g.StartsWith("com.belretec.") && g != Plugin.PluginGuid)
                                            .Distinct().OrderBy(DisplayName))
            {
                bool has = p.Mods.TryGetValue(g, out string v);
                if (!has) shown.Add($"<color={Warn}>no {DisplayName(g)}</color>");
                else if (!p.IsMe && mine.TryGetValue(g, out string mv) && mv != v) shown.Add($"<color={Warn}>{DisplayName(g)} {v} (you: {mv})</color>");
                else shown.Add($"{DisplayName(g)} {v}");
            }
            string ver = p.Mods.TryGetValue(Plugin.PluginGuid, out string myv) ? myv : "?";
            b.AddLabel($"{who}  <color={Dim}>ModNet {ver}</color>\n  " +
                       (shown.Count > 0 ? string.Join(", ", shown) : "no other mods"));
        }

        /// <summary>
        /// Falls back to Session.Short when the GUID is not loaded on this PC, such as a mod only
        /// the other player has.
        /// </summary>
        static string DisplayName(string guid) => Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo i) ? i.Metadata.Name : Session.Short(guid);
        static void Notify(string message)
        {
            Plugin.ModLog.LogInfo(message);
            NotificationManager n = NotificationManager.instance;
            if (n != null) n.DisplayNotification(message);
        }
    }
}
