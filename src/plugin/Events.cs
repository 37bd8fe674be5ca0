using System;

namespace ModNet
{
    public static partial class ModNetApi
    {
        // Raises an event to each of its handlers in turn; one that throws is logged and the rest still run.
        private static void Invoke<T>(T handlers, Action<T> raise) where T : Delegate
        {
            if (handlers == null) return;
            foreach (T h in handlers.GetInvocationList())
                try { raise(h); } catch (Exception ex) { Plugin.ModLog.LogError($"ModNet: an event handler failed: {ex}"); }
        }
    }
}
