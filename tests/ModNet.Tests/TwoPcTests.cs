/*
 * Tests run with Alice hosting in this process and child processes joining as Bob and Carol. They
 * check the hello exchange and mod lists, two-way chat, the menu's Ping and payload-size test, the
 * roster with a vanilla player, and what happens when a player leaves. Bob runs emotes 1.1.0
 * against Alice's 1.0.0, so version-specific queries give different answers. Each test first waits
 * until BobInfo reports ModNet, because owner id 2 has no info until Bob connects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ModsMenu;
using Xunit;

namespace ModNet.Tests
{
    // Alice (this process) hosts; Bob, a child process with another version of emotes, joins.
    public class TwoPcTests : PcTest
    {
        private static Child Bob(ulong lobby) => Child.Joining(lobby, "--name", "Bob", "--mods", "com.belretec.emotes=1.1.0");
        /// <summary>
        /// The callers use "?." because this can be null before Bob is known.
        /// </summary>
        private static PlayerInfo BobInfo => ModNetApi.GetPlayer(2);

        [Fact]
        public void Hello_RecordsEachOthersMods_AndARequestIsAnsweredOnce()
        {
            var hellos = new List<PlayerInfo>();
            System.Action<PlayerInfo> onHello = hellos.Add;
            // Subscribing before hosting means Bob's hello cannot be missed; finally detaches it.
            ModNetApi.PlayerHello += onHello;
            try
            {
                using var bob = Bob(Pc.Host());
                Assert.True(Pc.Until(() => BobInfo?.HasModNet == true && bob.Log.Contains("hello from Alice"), 15));
                // The extra 2 s wait gives any repeated hello time to show up in the single-count
                // checks below.
                Pc.Until(() => false, 2);
                Assert.Equal(new[] { "Alice", "Bob" }, ModNetApi.Players.Select(p => p.Name));
                Assert.Equal(new[] { BobInfo }, hellos);
                // Has without a version matches any version, while with a version it needs an
                // exact match, so 1.0.0 fails for Bob.
                Assert.True(BobInfo.Has("com.belretec.emotes") && BobInfo.Has("com.belretec.emotes", "1.1.0"));
                Assert.False(BobInfo.Has("com.belretec.emotes", "1.0.0"));
                Assert.True(ModNetApi.EveryoneHas("com.belretec.emotes"));
                // False because Bob runs 1.1.0, even though Alice has 1.0.0.
                Assert.False(ModNetApi.EveryoneHas("com.belretec.emotes", "1.0.0"));
                Assert.Single(Regex.Matches(Pc.Log, "hello from Bob"));
                Assert.Single(Regex.Matches(bob.Log, @"hello from Alice \(#1\): emotes 1.0.0"));
                Assert.Contains("ready: I am #2, client, 2 player(s). Steam lobby: 2 member(s).", bob.Log);
                Assert.Contains("Bob  ModNet 0.2.0\n  emotes 1.1.0 (you: 1.0.0), Mods Menu 1.0.0", ModsMenuApi.Open());
            }
            finally { ModNetApi.PlayerHello -= onHello; }
        }

        [Fact]
        public void Messages_ReachTheOtherPc_WithTheirSender()
        {
            var got = new List<NetMessage>();
            ModNetApi.Register("chat", got.Add);
            using var bob = Bob(Pc.Host());
            Assert.True(Pc.Until(() => BobInfo?.HasModNet == true && bob.Log.Contains("ready"), 15));
            bob.Run("say hi");
            Assert.True(Pc.Until(() => got.Count > 0, 5));
            // A tuple compare checks channel, payload, sender id and resolved sender name in one
            // assertion.
            Assert.Equal(("chat", "hi", 2, "Bob"), (got[0].Channel, got[0].Payload, got[0].SenderOwnerId, got[0].Sender.Name));
            Assert.Contains("[chat] Bob: hi", Pc.Log);

            Assert.True(ModNetApi.Send("chat", "yo"));
            Assert.True(Pc.Until(() => bob.Log.Contains("[chat] Alice: yo"), 5));
        }

        [Fact]
        public void PingAndPayloadSizeTest_AreAnsweredByTheOtherPc()
        {
            using var bob = Bob(Pc.Host());
            Assert.True(Pc.Until(() => BobInfo?.HasModNet == true && bob.Log.Contains("ready"), 15));
            Assert.True(ModsMenuApi.Press("Ping"));
            Assert.True(Pc.Until(() => Regex.IsMatch(Pc.Log, @"ModNet ping: Bob answered in \d+ ms \(round trip\)\."), 5));

            Assert.True(ModsMenuApi.Press("Payload size test"));
            // The size test sends five payloads, and the wait ends once Alice has logged five
            // confirmations.
            Assert.True(Pc.Until(() => Regex.Matches(Pc.Log, "Bob got \\d+ chars intact").Count == 5, 5));
            foreach (int n in new[] { 250, 500, 1000, 2000, 4000 })
                Assert.Contains($"ModNet size test: {n} chars from Alice arrived intact.", bob.Log);
        }

        [Fact]
        public void Roster_ShowsAVanillaPc_AndAPcThatLeavesIsLoggedAndRaised()
        {
            var left = new List<int>();
            System.Action<int> onLeft = left.Add;
            ModNetApi.PlayerLeft += onLeft;
            try
            {
                ulong lobby = Pc.Host();
                using var bob = Bob(lobby);
                Assert.True(Pc.Until(() => BobInfo?.HasModNet == true, 15));
                using var carol = Child.Joining(lobby, "--name", "Carol", "--vanilla");
                // Carol counts toward the roster even though she has no ModNet.
                Assert.True(Pc.Until(() => ModNetApi.Players.Count == 3, 10));
                Assert.Contains("Carol: no ModNet (or not connected yet). They see the vanilla game.", ModsMenuApi.Open());
                // A vanilla player lacks the mod, so EveryoneHas fails for the whole lobby.
                Assert.False(ModNetApi.EveryoneHas("com.belretec.emotes"));

                bob.Run("quit");
                Assert.True(Pc.Until(() => left.Count > 0, 8));
                // PlayerLeft fires once, with Bob's owner id 2.
                Assert.Equal(new[] { 2 }, left);
                Assert.Contains("ModNet: Bob (#2) left.", Pc.Log);
                // Bob's row is gone from the menu after he leaves.
                Assert.DoesNotContain(ModsMenuApi.Open(), r => r.StartsWith("Bob"));
            }
            finally { ModNetApi.PlayerLeft -= onLeft; }
        }
    }
}
