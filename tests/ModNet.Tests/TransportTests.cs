/*
 * Tests for ModNetApi's sending and receiving rules, with this process hosting a lobby. They cover
 * channel-name and payload-length checks, a send-rate cap, how sends made inside a handler are
 * deferred, and the filters applied to incoming messages. Results are read back from Pc.Log, where
 * Count tallies exact occurrences so a warning can be shown to appear once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ModNet.Tests
{
    // Transport's rules, with Alice hosting; where a message must arrive, Bob's "say" sends it.
    public class TransportTests : PcTest
    {
        /// <summary>
        /// Escaping makes the text match literally, since the expected messages contain '.' and
        /// other regex metacharacters.
        /// </summary>
        private static int Count(string text) => Regex.Matches(Pc.Log, Regex.Escape(text)).Count;

        [Fact]
        public void Send_RefusesBadChannelNames_AndPayloadsOverTheLimit_WarningOnce()
        {
            Pc.Host();
            Assert.False(ModNetApi.Send("", "x"));
            // '|' is the field separator of the wire form seen below ("~srm1|recv|mine"), so it
            // cannot appear inside a channel name.
            Assert.False(ModNetApi.Send("a|b", "x"));
            // Register throws on a bad name, while Send only returns false.
            Assert.Throws<System.ArgumentException>(() => ModNetApi.Register("a|b", m => { }));
            Assert.False(ModNetApi.Send("limit", new string('x', 1001)));
            // Two oversized sends but one warning in the log: the warning is not repeated for each
            // refused send.
            Assert.False(ModNetApi.Send("limit", new string('x', 1001)));
            Assert.Equal(1, Count("ModNet: limit: payload of 1001 chars is over the 1000 limit; not sent."));
            // Exactly 1000 chars is accepted, so the limit is inclusive.
            Assert.True(ModNetApi.Send("limit", new string('x', 1000)));
        }

        [Fact]
        public void Send_AllowsABurstOf20_ThenTenASecond()
        {
            Pc.Host();
            // An always-false condition makes Until simply wait 2.5 s, so the burst below starts
            // some time after hosting.
            Pc.Until(() => false, 2.5);
            var sent = Enumerable.Range(0, 25).Select(i => ModNetApi.Send("rate", "m" + i)).ToList();
            // Twenty-five sends at once: the first 20 pass and the last 5 are refused.
            Assert.Equal(Enumerable.Repeat(true, 20).Concat(Enumerable.Repeat(false, 5)), sent);
            Assert.Equal(1, Count("ModNet: rate: sending too fast; some messages were dropped (limit 10/s)."));
            Pc.Until(() => false, 0.3);
            // At 10/s, 0.3 s regains about 3 sends; the range 3 to 6 allows for timing jitter.
            Assert.InRange(Enumerable.Range(0, 10).Count(i => ModNetApi.Send("rate", "again")), 3, 6);
        }

        [Fact]
        public void SendsMadeInsideAHandler_GoOutTheNextFrame()
        {
            bool answered = false;
            // Send returns true here even though the reply is only queued, as the log line checked
            // below shows.
            ModNetApi.Register("chat", m => { if (m.Payload == "knock") answered = ModNetApi.Send("chat", "who's there"); });
            // Turns on the arrow traffic lines asserted at the end.
            Pc.Run("set Debug.LogTraffic true");
            using var bob = Child.Joining(Pc.Host(), "--name", "Bob", "--mods", "com.belretec.emotes=1.0.0");
            Assert.True(Pc.Until(() => bob.Log.Contains("ready"), 15));
            bob.Run("say knock");
            Assert.True(Pc.Until(() => bob.Log.Contains("[chat] Alice: who's there"), 5));
            Assert.True(answered);
            // "knock" is 5 chars, and #2 is Bob's owner id.
            Assert.Contains("ModNet ← chat from #2 (5 chars): knock", Pc.Log);
            Assert.Contains("ModNet → chat (11 chars, queued during a receive): who's there", Pc.Log);
        }

        [Fact]
        public void Receive_IgnoresAnotherProtocol_AndOwnMessages_AndHandlesNothingWhenTurnedOff()
        {
            var got = new List<string>();
            ModNetApi.Register("recv", m => got.Add(m.Payload));
            Pc.Host();
            Root root = NetworkingManager.Instance.NetworkManager.Root;
            var other = new Character { OwnerID = 7 };
            // Calling SetAnimationTrigger directly feeds messages in without a second process:
            // "~srm2" is another protocol version, the next call comes from this PC's own owner
            // id, and only the third reaches the handler.
            root.SetAnimationTrigger(other, "~srm2|recv|newer");
            root.SetAnimationTrigger(new Character { OwnerID = ModNetApi.MyOwnerId }, "~srm1|recv|mine");
            root.SetAnimationTrigger(other, "~srm1|recv|theirs");
            Assert.Equal(new[] { "theirs" }, got);
            Assert.Contains("ModNet: ignoring a message from another ModNet protocol version: ~srm2|recv|newer", Pc.Log);

            // Once disabled, an otherwise valid message from another sender is not handled.
            Pc.Run("set General.Enabled false");
            root.SetAnimationTrigger(other, "~srm1|recv|off");
            Assert.Equal(new[] { "theirs" }, got);
        }
    }
}
