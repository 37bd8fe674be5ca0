// Stand-in for Stolen Realm itself: the main menu and its Join button, hosting, the multiplayer
// network (UDP on 127.0.0.1: the host gives each PC its owner id, keeps the connection list, drops
// a PC silent for a few seconds and relays animation triggers), the characters, and the windows,
// which print what a player would see.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

public enum GUIState { Menu, FirstTimeIntro, MemberSelect, InGame }

public class Character
{
    public int OwnerID;
    public bool Owned;
    public object PlayerMovement;  // set while the character stands in the world
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public GUIState CurrentGuiState = GUIState.Menu;
    public bool MinorLoadScreenShown;
    private void Awake() => instance = this;

    public void ShowMinorLoadScreen() { MinorLoadScreenShown = true; Console.WriteLine("[Screen] Loading..."); }
    public void HideMinorLoadScreen() { MinorLoadScreenShown = false; Console.WriteLine("[Screen] Load screen hidden."); }
}

public class ConfirmWindow : MonoBehaviour
{
    public static ConfirmWindow Instance;
    private void Awake() => Instance = this;
    public void ShowPopupMessage(string title, string message) => Console.WriteLine($"[Popup: {title}]\n{message}");
}

public class NotificationManager : MonoBehaviour
{
    public static NotificationManager instance;
    private void Awake() => instance = this;
    public void DisplayNotification(string message) => Console.WriteLine("[Notification] " + message);
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public Lobby? CurrentLobby;
    private void Awake() => instance = this;
}

public class MainMenu : MonoBehaviour
{
    private bool JoinButtonClicked;

    // The lobby list's Join button.
    public void JoinButton(Lobby lobby)
    {
        JoinButtonClicked = true;
        GUIManager.instance.ShowMinorLoadScreen();
        StartCoroutine(JoinLobbyHelper(lobby));
    }

    // Enters the lobby and the game, as long as the join was not called off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator JoinLobbyHelper(Lobby lobby)
    {
        yield return null;
        if (!JoinButtonClicked) yield break;
        var nm = NetworkingManager.Instance;
        nm.Join(lobby);
        float until = Time.time + 10f;
        while (nm.MyCharacters.Count == 0 && Time.time < until) yield return null;
        JoinButtonClicked = false;
        GUIManager.instance.HideMinorLoadScreen();
        if (nm.MyCharacters.Count == 0) { Console.WriteLine("[Game] The host did not answer."); nm.Leave(); }
    }
}

public class NetworkManager
{
    public Root Root;
}

public class Root
{
    public Dictionary<int, string> ConnectionNameDict = new Dictionary<int, string>();
    public Dictionary<int, bool> ActiveConnections = new Dictionary<int, bool>();

    // Plays an animation trigger; on one of this PC's characters it is also sent to the other PCs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAnimationTrigger(Character character, string triggerName)
    {
        if (character.Owned) NetworkingManager.Instance.SendTrigger(character, triggerName);
    }
}

public class NetworkingManager : MonoBehaviour
{
    public static NetworkingManager Instance;
    public bool IsServer;
    public bool IsPlayingAsSinglePlayer;
    public int SessionGeneration;
    public List<Character> MyCharacters = new List<Character>();
    public List<Character> AllPlayerCharacters = new List<Character>();
    public NetworkManager NetworkManager;  // null in the menus

    private const string GameVersion = "0.9.1";
    private const float Beat = 0.5f, Silent = 3f;
    private UdpClient _udp;
    private IPEndPoint _host;  // null on the host
    private float _nextBeat;
    private int _lastId = 1;   // the host is #1
    private readonly Dictionary<int, Peer> _peers = new Dictionary<int, Peer>();  // the host's clients
    private sealed class Peer { public IPEndPoint EndPoint; public string Name; public float Seen; }

    private void Awake() => Instance = this;

    public Lobby Host()
    {
        Open();
        IsServer = true;
        Lobby lobby = Lobby.Create();
        lobby.SetData("version", GameVersion);
        lobby.SetData("host", _udp.Client.LocalEndPoint.ToString());
        SteamManager.instance.CurrentLobby = lobby;
        ShareRoster();
        return lobby;
    }

    internal void Join(Lobby lobby)
    {
        lobby.Join();
        SteamManager.instance.CurrentLobby = lobby;
        Open();
        _host = IPEndPoint.Parse(lobby.GetData("host"));
    }

    public void Leave()
    {
        SteamManager.instance.CurrentLobby?.Leave();
        SteamManager.instance.CurrentLobby = null;
        _udp?.Dispose();
        _udp = null; _host = null; _peers.Clear();
        IsServer = false; NetworkManager = null;
        MyCharacters.Clear(); AllPlayerCharacters.Clear();
        GUIManager.instance.CurrentGuiState = GUIState.Menu;
    }

    private void Open()
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _lastId = 1;
        NetworkManager = new NetworkManager { Root = new Root() };
        SessionGeneration++;
    }

    private void Update()
    {
        if (_udp == null) return;
        while (_udp != null && _udp.Available > 0)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            string text = Encoding.UTF8.GetString(_udp.Receive(ref from));
            string[] f = text.Split('\t', text.StartsWith("trig\t") ? 3 : int.MaxValue);
            if (_host == null) FromClient(from, f);
            else if (f[0] == "roster") SetRoster(int.Parse(f[1]), Enumerable.Range(1, (f.Length - 2) / 2)
                .ToDictionary(i => int.Parse(f[2 * i]), i => f[2 * i + 1]));
            else if (f[0] == "trig") Trigger(int.Parse(f[1]), f[2]);
        }
        if (Time.time < _nextBeat) return;
        _nextBeat = Time.time + Beat;
        if (_host != null) Send(_host, "hi\t" + SteamClient.Name);
        else
        {
            foreach (int id in _peers.Where(p => Time.time - p.Value.Seen > Silent).Select(p => p.Key).ToList()) _peers.Remove(id);
            ShareRoster();
        }
    }

    // The host's side: a client says hi (and so stays connected) or sends a trigger, relayed to the others.
    private void FromClient(IPEndPoint from, string[] f)
    {
        var peer = _peers.FirstOrDefault(p => p.Value.EndPoint.Equals(from));
        if (f[0] == "hi")
        {
            if (peer.Value == null) { _peers[++_lastId] = new Peer { EndPoint = from, Name = f[1], Seen = Time.time }; ShareRoster(); }
            else peer.Value.Seen = Time.time;
        }
        else if (f[0] == "trig" && peer.Value != null)
        {
            foreach (var p in _peers.Where(p => p.Key != peer.Key)) Send(p.Value.EndPoint, "trig\t" + peer.Key + "\t" + f[2]);
            Trigger(peer.Key, f[2]);
        }
    }

    private void ShareRoster()
    {
        var names = new Dictionary<int, string> { [1] = SteamClient.Name };
        foreach (var p in _peers) names[p.Key] = p.Value.Name;
        SetRoster(1, names);
        string list = string.Concat(names.Select(n => "\t" + n.Key + "\t" + n.Value));
        foreach (var p in _peers) Send(p.Value.EndPoint, "roster\t" + p.Key + list);
    }

    // The connection list, and a character for each PC; the first list puts this PC's in the world.
    private void SetRoster(int myId, Dictionary<int, string> names)
    {
        Root root = NetworkManager.Root;
        root.ConnectionNameDict = names;
        root.ActiveConnections = names.Keys.ToDictionary(id => id, id => true);
        AllPlayerCharacters = names.Keys.Select(CharacterOf).ToList();
        if (MyCharacters.Count > 0) return;
        Character me = CharacterOf(myId);
        me.Owned = true;
        me.PlayerMovement = new object();
        MyCharacters.Add(me);
        GUIManager.instance.CurrentGuiState = GUIState.InGame;
        Console.WriteLine($"[Game] {SteamClient.Name} is in the world as #{myId}.");
    }

    private Character CharacterOf(int id)
    {
        Character c = AllPlayerCharacters.FirstOrDefault(x => x.OwnerID == id);
        if (c == null) AllPlayerCharacters.Add(c = new Character { OwnerID = id });
        return c;
    }

    private void Trigger(int owner, string trigger) => NetworkManager.Root.SetAnimationTrigger(CharacterOf(owner), trigger);

    internal void SendTrigger(Character c, string trigger)
    {
        string text = "trig\t" + c.OwnerID + "\t" + trigger;
        if (_host != null) Send(_host, text);
        else foreach (var p in _peers.Values) Send(p.EndPoint, text);
    }

    private void Send(IPEndPoint to, string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        _udp.Send(data, data.Length, to);
    }
}
