using System.Linq;
using HarmonyLib;
using ModsMenu;
using Steamworks;
using Steamworks.Data;
using Xunit;

namespace ModNet.Tests
{
    public class OnePcTests : PcTest
    {
        [Fact]
        public void Load_ReadsTheConfigFile_AppliesThePatches_AndRegistersTheCard()
        {
            Assert.Contains("[Info   :ModNet] ModNet v0.2.0 loaded (protocol 1).", Pc.All);
            Assert.NotEmpty(Harmony.GetPatchInfo(typeof(Root).GetMethod(nameof(Root.SetAnimationTrigger))).Prefixes);
            Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(MainMenu), "JoinLobbyHelper")).Postfixes);
            var rows = ModsMenuApi.Open();
            Assert.Equal(new[] { "== Players ==", "Not in a multiplayer game.", "== Tests ==" }, rows.Take(3));
        }

        [Fact]
        public void Session_IsReadyThreeSecondsAfterMyCharacterIsInTheWorld_AndPausesWhenTurnedOff()
        {
            int ready = 0;
            System.Action onReady = () => ready++;
            ModNetApi.BecameReady += onReady;
            try
            {
                Pc.Until(() => false, 0.2);
                Assert.False(ModNetApi.IsMultiplayer);
                Pc.Run("host");
                Assert.True(Pc.Until(() => ModNetApi.IsMultiplayer && NetworkingManager.Instance.MyCharacters.Count == 1, 1));
                var clock = System.Diagnostics.Stopwatch.StartNew();
                Assert.True(Pc.Until(() => ModNetApi.Ready));
                Assert.InRange(clock.Elapsed.TotalSeconds, 2.5, 5);
                Assert.Contains("ModNet ready: I am #1, host, 1 player(s). Steam lobby: 1 member(s).", Pc.Log);
                Assert.Equal(1, ready);
                Assert.Equal(new[] { "Alice" }, ModNetApi.Players.Select(p => p.Name));

                Pc.Run("set General.Enabled false");
                Assert.True(Pc.Until(() => !ModNetApi.Ready, 1));
                Assert.Contains("ModNet: paused (no characters in the world, or turned off).", Pc.Log);
                Assert.False(ModNetApi.Send("chat", "hi"));
            }
            finally { ModNetApi.BecameReady -= onReady; }
        }

        [Fact]
        public void Host_PublishesTheModsAJoinerNeeds_AndWithdrawsThemWhenTurnedOff()
        {
            var lobby = new Lobby(new SteamId { Value = Pc.Host() });
            Assert.Equal("1\ncom.belretec.emotes\t1.0.0\temotes\ncom.belretec.modnet\t0.2.0\tModNet", lobby.GetData("srm_modnet_mods"));
            Assert.Contains("ModNet: lobby lists the mods a joiner needs: emotes 1.0.0, ModNet 0.2.0.", Pc.Log);

            Pc.Run("set General.Enabled false");
            Assert.True(Pc.Until(() => lobby.GetData("srm_modnet_mods") == "", 3));
            Assert.Contains("ModNet: turned off, lobby no longer lists mods.", Pc.Log);
            Pc.Run("set General.Enabled true");
            Assert.True(Pc.Until(() => lobby.GetData("srm_modnet_mods").StartsWith("1\n"), 3));
        }

        [Fact]
        public void Card_ListsMeWithMyMods_AndTheTestButtonsOnlyWithTestTools()
        {
            Pc.Host();
            var rows = ModsMenuApi.Open();
            Assert.Contains("Alice (you)  ModNet 0.2.0\n  emotes 1.0.0, Mods Menu 1.0.0", rows);
            Assert.Contains(rows, r => r.StartsWith("Steam lobby: 1 member(s). Messages sent "));
            Assert.True(ModsMenuApi.Press("Ping"));
            Assert.Contains("[Notification] Ping sent; answers go to the BepInEx log.", Pc.Log);

            Pc.Run("set Debug.TestTools false");
            Assert.DoesNotContain("== Tests ==", ModsMenuApi.Open());
            Assert.False(ModsMenuApi.Press("Ping"));
        }
    }
}
