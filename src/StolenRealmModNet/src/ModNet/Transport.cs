using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ModNet
{
    /// <summary>
    /// ModNet's transport: each message rides on an animation trigger for a character this client
    /// owns. Addon mods sit on top of it through <see cref="ModNetApi"/> and never need the wire details.
    /// </summary>
    internal static class Transport
    {
        /// <summary>Start of every ModNet trigger, whatever its protocol version.</summary>
        internal const string Prefix = "~srm";

        /// <summary>
        /// Marks the payload as ours, with this build's protocol version (1). Checked again on receipt.
        /// </summary>
        internal static readonly string Marker = Prefix + ModNetApi.Protocol + "|";

        private const int MaxPayload = ModNetApi.MaxPayload;
        private const float PerSecond = 10f;
        /// <summary>
        /// Token bucket: 10 sends per second, with bursts of up to 20. After 20 rapid sends the
        /// bucket is empty; 0.5 s later it holds 5 tokens.
        /// </summary>
        private const float BurstSize = 20f;  // a short burst is allowed, then the rate applies
        private static float _tokens = BurstSize;
        private static float _lastRefill;

        private static readonly Dictionary<string, List<Action<NetMessage>>> Handlers =
            new Dictionary<string, List<Action<NetMessage>>>(StringComparer.Ordinal);
        private static readonly HashSet<string> Warned = new HashSet<string>();

        /// <summary>
        /// Stays true during our own SetAnimationTrigger call. CarrierPatch then lets the original
        /// run, and Receive ignores the message.
        /// </summary>
        internal static bool _sending;
        /// <summary>
        /// A counter rather than a flag, so nested receives keep sends queued until the outermost
        /// one ends.
        /// </summary>
        private static int _receiving;
        internal static int Sent, Received;

        // ----- sending -----

        /// <summary>
        /// Sends <paramref name="payload"/> on <paramref name="channel"/> through <paramref name="subject"/>,
        /// or through the session's own character when it is null. Sends made while a message is being
        /// received are queued until the next frame. Returns false when the message wasn't sent.
        /// </summary>
        internal static bool Send(string channel, string payload, Character subject, bool unlimited = false)
        {
            if (!Plugin.Enabled.Value || !Session.IsReady) return false;
            // Receive takes the channel to end at the first '|' after the marker. A '|' in the
            // name would shift everything after it into the payload.
            if (string.IsNullOrEmpty(channel) || channel.IndexOf('|') >= 0)
            { WarnOnce("bad channel name: " + channel); return false; }
            if (payload == null) payload = "";
            if (!unlimited && payload.Length > MaxPayload)
            { WarnOnce(channel + ": payload of " + payload.Length + " chars is over the " + MaxPayload + " limit; not sent."); return false; }
            // Reports true even though the message only goes out on the next Flush.
            if (_receiving > 0) { Deferred.Enqueue(new Pending { Channel = channel, Payload = payload, Subject = subject, Unlimited = unlimited }); return true; }
            return SendNow(channel, payload, subject, unlimited, false);
        }
        private struct Pending { public string Channel, Payload; public Character Subject; public bool Unlimited; }
        private static readonly Queue<Pending> Deferred = new Queue<Pending>();

        /// <summary>Called by the session each frame, so replies go out when it's safe to send.</summary>
        internal static void Flush()
        {
            if (Deferred.Count == 0) return;
            // Queued messages are dropped, not kept, when sending is off or the session is not
            // ready.
            if (!Plugin.Enabled.Value || !Session.IsReady) { Deferred.Clear(); return; }
            while (Deferred.Count > 0)
            {
                var d = Deferred.Dequeue();
                // A queued message whose subject is no longer ours is dropped silently. A null
                // subject resolves to the sender current at flush time.
                if (d.Subject == null || Session.IsMine(d.Subject))
                    SendNow(d.Channel, d.Payload, d.Subject, d.Unlimited, true);
            }
        }

        private static bool SendNow(string channel, string payload, Character subject, bool unlimited, bool queued)
        {
            // The token is spent before the character checks, so a send that fails afterwards
            // still counts against the rate.
            if (!unlimited && !TakeToken())
            { WarnOnce(channel + ": sending too fast; some messages were dropped (limit " + PerSecond + "/s)."); return false; }

            var sender = subject ?? Session.SenderCharacter();
            if (sender == null || !Session.IsMine(sender))
            { WarnOnce(channel + ": the subject must be one of your characters."); return false; }
            bool ready;
            try { ready = sender.PlayerMovement != null; }
            catch (Exception) { return false; }
            if (!ready) return false;

            var root = Session.Root;
            if (root == null) return false;
            // For example, the wire text is the Marker followed by "modnet|p|5".
            string text = Marker + channel + "|" + payload;
            // The finally block resets _sending even if the game throws. Otherwise every later
            // receive would be ignored.
            _sending = true;
            try
            {
                root.SetAnimationTrigger(sender, text);
            }
            catch (Exception ex) { Plugin.ModLog.LogError($"ModNet: sending on '{channel}' failed: {ex}"); return false; }
            finally { _sending = false; }
            Sent++;
            if (Plugin.LogTraffic.Value)
                Plugin.ModLog.LogInfo($"ModNet → {channel} ({payload.Length} chars{(queued ? ", queued during a receive" : "")}): {Preview(payload)}");
            return true;
        }

        // ----- receiving -----

        /// <summary>Called by the carrier patch for every trigger that starts with <see cref="Prefix"/>.</summary>
        internal static void Receive(Character character, string wire)
        {
            if (_sending) return;  // our own send passing through the patch
            if (!wire.StartsWith(Marker, StringComparison.Ordinal))
            {
                // Another ModNet protocol version: ignored.
                WarnOnce("ignoring a message from another ModNet protocol version: " + Preview(wire));
                return;
            }
            // The channel ends at the first '|' after the marker. The payload may itself contain
            // '|'.
            int bar = wire.IndexOf('|', Marker.Length);
            if (bar < 0) return;
            string channel = wire.Substring(Marker.Length, bar - Marker.Length);
            string payload = wire.Substring(bar + 1);

            if (character == null) { WarnOnce(channel + ": message arrived without a character; ignored."); return; }

            int senderId;
            try { senderId = character.OwnerID; } catch (Exception) { return; }
            // Our own triggers echoing back from the game are dropped.
            if (senderId == Session.MyOwnerId) return;  // our own

            Received++;
            if (Plugin.LogTraffic.Value)
                Plugin.ModLog.LogInfo($"ModNet ← {channel} from #{senderId} ({payload.Length} chars): {Preview(payload)}");

            // Traffic is counted and logged even when ModNet is turned off. Only the handlers are
            // skipped.
            if (!Plugin.Enabled.Value) return;
            if (!Handlers.TryGetValue(channel, out var list)) return;
            var msg = new NetMessage { Channel = channel, Payload = payload, Character = character, SenderOwnerId = senderId };
            _receiving++;
            try
            {
                // The array copy keeps handlers registered during dispatch from breaking the loop.
                // One failing handler does not stop the others.
                foreach (var h in list.ToArray())
                    try { h(msg); } catch (Exception ex) { Plugin.ModLog.LogError($"ModNet handler for '{channel}' failed: {ex}"); }
            }
            finally { _receiving--; }
        }

        // ----- helpers -----

        private static bool TakeToken()
        {
            float now = Time.unscaledTime;
            // Refills at PerSecond tokens per second of elapsed unscaled time, capped at
            // BurstSize.
            _tokens = Mathf.Min(BurstSize, _tokens + (now - _lastRefill) * PerSecond);
            _lastRefill = now;
            if (_tokens < 1f) return false;
            _tokens -= 1f;
            return true;
        }

        /// <summary>
        /// Previews are at most 80 characters: 77 characters plus "...".
        /// </summary>
        private static string Preview(string s) => s.Length > 80 ? s.Substring(0, 77) + "..." : s;

        internal static void WarnOnce(string message)
        {
            // Each distinct text is logged once per process. Texts that include a length are
            // logged once per length.
            if (Warned.Add(message)) Plugin.ModLog.LogWarning("ModNet: " + message);
        }

        internal static void Register(string channel, Action<NetMessage> handler)
        {
            if (string.IsNullOrEmpty(channel) || handler == null) return;
            // A null or empty channel is ignored silently, but a '|' throws.
            if (channel.IndexOf('|') >= 0) throw new ArgumentException("Channel names can't contain '|'.", nameof(channel));
            if (!Handlers.TryGetValue(channel, out var list)) Handlers[channel] = list = new List<Action<NetMessage>>();
            list.Add(handler);
        }
    }

    /// <summary>
    /// Intercepts the game's animation triggers. ModNet's own are handed to the transport and
    /// skip the original, so they never play as animations.
    /// </summary>
    [HarmonyPatch(typeof(Root), nameof(Root.SetAnimationTrigger))]
    internal static class CarrierPatch
    {
        private static bool Prefix(Character character, string triggerName)
        {
            // Triggers not starting with the prefix are left to the game unchanged.
            if (triggerName == null || !triggerName.StartsWith(Transport.Prefix, StringComparison.Ordinal)) return true;
            try { Transport.Receive(character, triggerName); }
            catch (Exception ex) { Plugin.ModLog.LogError($"ModNet: receive failed: {ex}"); }
            // Returning true runs the original, which happens only for our own send. Received
            // ModNet triggers are suppressed.
            return Transport._sending;  // our own send goes out; a received one never plays as an animation
        }
    }
}
