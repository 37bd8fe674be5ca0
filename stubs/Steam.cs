// Stand-in for Steam (Facepunch.Steamworks): this PC's Steam account, and lobbies kept as files in a
// folder that every PC on this machine shares, standing in for Steam's back end.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
    }

    public static class SteamClient
    {
        public static bool IsValid { get; private set; }
        public static SteamId SteamId { get; private set; }
        public static string Name { get; private set; }
        internal static string Folder;

        public static void Init(string name, string folder)
        {
            Directory.CreateDirectory(folder);
            Folder = folder;
            Name = name;
            SteamId = new SteamId { Value = 76561190000000000UL + (ulong)Random.Shared.NextInt64(1L << 40) };
            IsValid = true;
        }
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        public SteamId Id { get; }
        public Lobby(SteamId id) { Id = id; }

        // A new lobby owned by this PC, with this PC as its one member.
        public static Lobby Create()
        {
            var lobby = new Lobby(new SteamId { Value = 109775240000000000UL + (ulong)Random.Shared.NextInt64(1L << 40) });
            lobby.Change(f => f.Owner = SteamClient.SteamId.Value);
            lobby.Join();
            return lobby;
        }

        public int MemberCount => Read().Members.Count;
        public bool IsOwnedBy(SteamId k) => Read().Owner == k.Value;
        public string GetData(string key) => Read().Data.TryGetValue(key, out string v) ? v : "";
        public bool SetData(string key, string value) => Change(f => f.Data[key] = value);
        public bool DeleteData(string key) => Change(f => f.Data.Remove(key));

        // The data is read from the lobby's file on every call, so it is always fresh.
        public void Refresh() { }

        public void Join() => Change(f => { if (!f.Members.Contains(SteamClient.SteamId.Value)) f.Members.Add(SteamClient.SteamId.Value); });
        public void Leave() => Change(f => f.Members.Remove(SteamClient.SteamId.Value));

        private sealed class LobbyFile
        {
            public ulong Owner { get; set; }
            public List<ulong> Members { get; set; } = new List<ulong>();
            public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
        }

        private static readonly JsonSerializerOptions Indented = new JsonSerializerOptions { WriteIndented = true };
        private string FilePath => Path.Combine(SteamClient.Folder, Id.Value + ".json");

        private LobbyFile Read() =>
            File.Exists(FilePath) ? JsonSerializer.Deserialize<LobbyFile>(File.ReadAllText(FilePath)) : new LobbyFile();

        private bool Change(Action<LobbyFile> change)
        {
            LobbyFile f = Read();
            change(f);
            string tmp = FilePath + "." + SteamClient.SteamId.Value;
            File.WriteAllText(tmp, JsonSerializer.Serialize(f, Indented));
            File.Move(tmp, FilePath, true);
            return true;
        }
    }
}
