// Stand-in for the Stolen Realm mod API: the plug-in every Stolen Realm mod depends on, and the
// base class that calls a mod's OnModLoaded when BepInEx starts it.
using BepInEx;

namespace StolenRealmModAPI
{
    [BepInPlugin("com.stolenrealm.modapi", "Stolen Realm Mod API", "1.0.0")]
    public class ModApiPlugin : BaseUnityPlugin { }

    public abstract class StolenRealmMod : BaseUnityPlugin
    {
        protected abstract void OnModLoaded();
        private void Awake() => OnModLoaded();
    }
}
