using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

namespace ModNet
{
    // Join check: before joining a game, compare the host's mods with ours. Only mods that depend
    // on ModNet are listed. The host publishes the list with their versions in its lobby data; the
    // joiner reads it while vanilla's own join flow is running, and if something is missing, the
    // join is aborted by clearing JoinButtonClicked, the flag vanilla's flow polls.
    // Fails open: if any of this throws, we join as usual.
    internal static class JoinCheck
    {
        /// <summary>
        /// Lobby data key for the host's mod list. Its value is the protocol on the first line,
        /// then one "GUID\tversion\tname" line per mod; an empty value is never written, the key is
        /// deleted instead.
        /// </summary>
        internal const string LobbyKey = "srm_modnet_mods";
        private static readonly AccessTools.FieldRef<MainMenu, bool> JoinButtonClicked =
            AccessTools.FieldRefAccess<MainMenu, bool>("JoinButtonClicked");

        private static ulong _lobbyId;   // my lobby
        /// <summary>
        /// Null differs from "" (off), so after a lobby change the first pass always writes or
        /// deletes the key.
        /// </summary>
        private static string _written;  // what we currently publish (null: nothing, yet)
        private static float _nextAdvert;

        // A warning left by Check() for a join that was not refused, and the lobby it is about.
        private static string _pendingWarning;
        private static ulong _warningLobby;

        // --- host side -----------------------------------------------------

        // Our running mods that depend on ModNet, and ModNet itself.
        internal static List<PluginInfo> RequiredPlugins() =>
                Chainloader.PluginInfos.Values
                    .Where(i => i?.Metadata != null &&
                                (i.Metadata.GUID == Plugin.PluginGuid ||
                                 i.Dependencies.Any(d => d.DependencyGUID == Plugin.PluginGuid)))
                    .GroupBy(i => i.Metadata.GUID)
                    .Select(g => g.First())
                    .OrderBy(i => i.Metadata.GUID)
                    .ToList();

        // Called regularly while hosting: publishes the entry when my lobby exists and it differs
        // from what we published.
        internal static void Advertise()
        {
            // Throttled to once per second of unscaled time, so the check keeps running when the
            // game's time scale is changed.
            if (Time.unscaledTime < _nextAdvert) return;
            _nextAdvert = Time.unscaledTime + 1f;

            SteamManager steam = SteamManager.instance;
            Lobby? lobby = steam != null ? steam.CurrentLobby : null;
            var nm = NetworkingManager.Instance;
            // Forgetting the lobby makes a later return to the same lobby publish again.
            if (!lobby.HasValue || nm == null || !nm.IsServer || !SteamClient.IsValid) { _lobbyId = 0; return; }
            Lobby l = lobby.Value;
            if (l.Id.Value != _lobbyId) { _lobbyId = l.Id.Value; _written = null; }
            if (!l.IsOwnedBy(SteamClient.SteamId)) return;  // the owner publishes

            string want = Plugin.Enabled.Value ? Describe() : "";
            if (want == _written) return;
            // On a failed SetData/DeleteData, _written stays as it was, so the next pass a second
            // later tries again.
            if (!(want.Length > 0 ? l.SetData(LobbyKey, want) : l.DeleteData(LobbyKey))) return;
            _written = want;
            Plugin.ModLog.LogInfo(want.Length > 0
                ? "ModNet: lobby lists the mods a joiner needs: " +
                    string.Join(", ", RequiredPlugins().Select(i => $"{i.Metadata.Name} {i.Metadata.Version}")) + "."
                : "ModNet: turned off, lobby no longer lists mods.");
        }

        private static string Describe()
        {
            // Example: "1\ncom.belretec.modnet\t0.2.0\tModNet". Tabs and newlines in names become
            // spaces, since they separate fields and entries.
            return ModNetApi.Protocol.ToString() + "\n" + string.Join("\n", RequiredPlugins().Select(i =>
                $"{i.Metadata.GUID}\t{i.Metadata.Version}\t{i.Metadata.Name.Replace('\t', ' ').Replace('\n', ' ')}"));
        }

        // --- joiner side ----------------------------------------------------

        // Wraps MainMenu.JoinLobbyHelper: wait for the host's lobby data, compare, and abort when we
        // lack a mod. Otherwise continues into the original, so any failure leaves the game's own
        // flow as it was.
        internal static IEnumerator Wrap(IEnumerator original, MainMenu menu, Lobby lobby)
        {
            if (Plugin.Enabled.Value && Plugin.CheckOnJoin.Value)
            {
                // Lobby data may not have reached us yet: refresh and wait for a few seconds.
                lobby.Refresh();
                // The "version" key is taken as the sign that the lobby data has arrived. After 10
                // seconds we go on anyway; if the mod list is still empty, Check() lets the join
                // through.
                float until = Time.time + 10f;
                while (string.IsNullOrEmpty(lobby.GetData("version")) && Time.time < until)
                    yield return new WaitForEndOfFrame();
                string problem = null;
                try
                {
                    problem = Check(lobby.GetData(LobbyKey));
                    // Only set when Check() returned, so ShowPendingWarning() never pairs a
                    // warning with another lobby.
                    _warningLobby = lobby.Id.Value;
                }
                catch (Exception e) { Plugin.ModLog.LogError($"ModNet join check failed, joining anyway: {e}"); }
                if (problem != null)
                {
                    Plugin.ModLog.LogWarning($"ModNet: join refused. {problem.Replace("\n", " ")}");
                    // Clearing the flag stops vanilla's flow. The original enumerator is never
                    // advanced, because of the yield break below.
                    JoinButtonClicked(menu) = false;
                    GUIManager g = GUIManager.instance;
                    if (g != null) g.HideMinorLoadScreen();
                    ConfirmWindow cw = ConfirmWindow.Instance;
                    if (cw != null) cw.ShowPopupMessage("Missing mods", problem);
                    yield break;
                }
            }
            while (original.MoveNext()) yield return original.Current;
        }

        // Returns the message to show (refuse joining + explain), or null: ready to join. Leaves a
        // warning for ShowPendingWarning() when the protocols or mod versions differ.
        private static string Check(string data)
        {
            // Cleared first so that a warning from an earlier join attempt is never shown for this
            // one.
            _pendingWarning = null;
            if (string.IsNullOrEmpty(data))
            { Plugin.ModLog.LogInfo("ModNet join check: the host's lobby lists no mods (no ModNet 0.2+, or ModNet off). Joining."); return null; }
            string[] lines = data.Split('\n');
            // With another protocol the entries can't be read reliably, so this is only a warning
            // and the join goes on.
            if (lines[0] != ModNetApi.Protocol.ToString())
            {
                _pendingWarning = $"The host runs a different ModNet (protocol {lines[0]}, yours {ModNetApi.Protocol}), " +
                    "so mods can't check or talk to each other. Update ModNet on both PCs.";
                Plugin.ModLog.LogWarning("ModNet join check: " + _pendingWarning);
                return null;
            }
            // Lines with fewer than two fields or an empty GUID are skipped. A missing or empty
            // name falls back to Session.Short(guid).
            List<Entry> host = lines.Skip(1).Select(l => l.Split('\t')).Where(f => f.Length >= 2 && f[0].Length > 0)
                .Select(f => new Entry { Guid = f[0], Version = f[1], Name = f.Length >= 3 && f[2].Length > 0 ? f[2] : Session.Short(f[0]) }).ToList();
            Dictionary<string, string> mine = Session.LocalMods();
            var missing = host.Where(h => !mine.ContainsKey(h.Guid)).ToList();
            // Only mods we have are compared; the ones we lack are already in missing.
            var differ = host.Where(h => mine.TryGetValue(h.Guid, out string v) && v != h.Version).ToList();
            Plugin.ModLog.LogInfo($"ModNet join check: host needs {host.Count} mod(s): {missing.Count} missing, {differ.Count} at another version.");
            // A warning, not a refusal.
            if (differ.Count > 0) _pendingWarning = "The host has other versions of these mods:\n" +
                string.Join("\n", differ.Select(d => "- " + d.Name + " " + d.Version + " (you: " + mine[d.Guid] + ")")) +
                "\nSome of their features may not work together. Use the same versions (the mod installer updates them).";
            // Version differences alone never refuse the join.
            if (missing.Count == 0) return null;
            return "The host plays with mods you don't have:\n" +
                string.Join("\n", missing.Select(m => "- " + m.Name + " " + m.Version)) +
                "\nInstall them (the mod installer installs every mod), then join again.";
        }

        // Shows the warning left by Check(), once, when we are in the lobby it is about.
        internal static void ShowPendingWarning()
        {
            if (_pendingWarning == null) return;
            // Cleared before the lobby test, so the warning shows at most once and is dropped if
            // we ended up in another lobby.
            string m = _pendingWarning; _pendingWarning = null;
            SteamManager steam = SteamManager.instance;
            Lobby? lobby = steam != null ? steam.CurrentLobby : null;
            if (!lobby.HasValue || lobby.Value.Id.Value != _warningLobby) return;
            Plugin.ModLog.LogWarning($"ModNet: {m.Replace("\n", " ")}");
            var cw = ConfirmWindow.Instance;
            if (cw != null) cw.ShowPopupMessage("Mod versions differ", m);
        }

        private sealed class Entry
        {
            public string Guid;
            public string Version;
            public string Name;
        }
    }

    [HarmonyPatch(typeof(MainMenu), "JoinLobbyHelper")]
    internal static class MainMenu_JoinLobbyHelper_Patch
    {
        /// <summary>
        /// Swaps the returned enumerator for Wrap's, which advances the original only after the
        /// check lets the join through.
        /// </summary>
        private static void Postfix(MainMenu __instance, Lobby lobby, ref IEnumerator __result)
        {
            __result = JoinCheck.Wrap(__result, __instance, lobby);
        }
    }
}
