using System.Text.RegularExpressions;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using Xunit;

namespace ModNet.Tests
{
    // Alice (this process, emotes 1.0.0) presses Join on a lobby hosted by a child process.
    public class JoinCheckTests : PcTest
    {
        private static bool InTheWorld => NetworkingManager.Instance.MyCharacters.Count == 1;

        private static Child Hosting(out ulong lobby, params string[] args)
        {
            var host = new Child(args);
            lobby = host.Host();
            if (System.Array.IndexOf(args, "--vanilla") < 0) Pc.Until(() => host.Log.Contains("lobby lists"), 5);
            return host;
        }

        [Fact]
        public void Join_IsRefused_WhenTheHostHasAModIDoNotHave()
        {
            using var host = Hosting(out ulong lobby, "--name", "Carol", "--mods", "com.belretec.emotes=1.0.0,com.belretec.maps=0.3.0");
            Pc.Run("join " + lobby);
            Assert.True(Pc.Until(() => Pc.Log.Contains("[Popup: Missing mods]"), 5));
            Pc.Until(() => false, 1.5);
            Assert.Contains("ModNet: join refused. The host plays with mods you don't have: - maps 0.3.0 Install them", Pc.Log);
            Assert.Contains("[Popup: Missing mods]\nThe host plays with mods you don't have:\n- maps 0.3.0\nInstall them", Pc.Log);
            Assert.False(Traverse.Create(typeof(Program)).Field("_menu").Field("JoinButtonClicked").GetValue<bool>());
            Assert.False(GUIManager.instance.MinorLoadScreenShown);
            Assert.Equal(GUIState.Menu, GUIManager.instance.CurrentGuiState);
            Assert.False(ModNetApi.IsMultiplayer || InTheWorld || SteamManager.instance.CurrentLobby.HasValue);
            Assert.Equal(1, new Lobby(new SteamId { Value = lobby }).MemberCount);
        }

        [Theory]
        [InlineData("com.belretec.emotes=1.1.0", null, "The host has other versions of these mods:\n- emotes 1.1.0 (you: 1.0.0)\n")]
        [InlineData("com.belretec.emotes=1.0.0", "2\ncom.belretec.emotes\t1.0.0\temotes", "The host runs a different ModNet (protocol 2, yours 1)")]
        public void Join_GoesAhead_WithAWarningShownOnceWhenReady_WhenVersionsOrTheProtocolDiffer(string hostMods, string entry, string warning)
        {
            using var host = Hosting(out ulong lobby, "--name", "Carol", "--mods", hostMods);
            if (entry != null) new Lobby(new SteamId { Value = lobby }).SetData("srm_modnet_mods", entry);
            Pc.Run("join " + lobby);
            Assert.True(Pc.Until(() => InTheWorld, 5));
            Assert.DoesNotContain("[Popup: Mod versions differ]", Pc.Log);
            Assert.True(Pc.Until(() => ModNetApi.Ready && host.Log.Contains("hello from Alice"), 10));
            Pc.Until(() => false, 1);
            Assert.Single(Regex.Matches(Pc.Log, Regex.Escape("[Popup: Mod versions differ]\n" + warning)));
        }

        [Theory]
        [InlineData("--vanilla", null, null)]
        [InlineData("--mods", "com.belretec.maps=0.3.0", "General.Enabled false")]
        [InlineData("--mods", "com.belretec.maps=0.3.0", null)]
        public void Join_GoesAheadAsUsual_WhenTheHostListsNoModsOrTheCheckIsOff(string option, string mods, string hostSetting)
        {
            var args = mods == null ? new[] { "--name", "Carol", option } : new[] { "--name", "Carol", option, mods };
            using var host = Hosting(out ulong lobby, args);
            if (hostSetting != null) { host.Run("set " + hostSetting); Pc.Until(() => host.Log.Contains("no longer lists mods"), 5); }
            if (mods != null && hostSetting == null) Pc.Run("set General.CheckModsOnJoin false");
            Pc.Run("join " + lobby);
            Assert.True(Pc.Until(() => InTheWorld, 5));
            Assert.DoesNotContain("join refused", Pc.Log);
            Assert.Equal(hostSetting != null || mods == null, Pc.Log.Contains("the host's lobby lists no mods"));
        }
    }
}
