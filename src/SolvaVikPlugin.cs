using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TeltaRia
{
    /// <summary>
    /// The class the mod loader adds to a GameObject: Awake binds the config and installs every
    /// portal part on one Harmony instance; OnDestroy removes its patches and shuts the parts down.
    /// </summary>
    [BepInPlugin(PluginGuid, "SolvaVik", "1.0.0")]
    public class SolvaVikPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "teltaria.solvavik";

        private Harmony harmony;

        private void Awake()
        {
            // The rune colour is read first, so every tint the parts apply already uses it.
            PortalStoneRunes.Configure(Config);
            harmony = new Harmony(PluginGuid);
            PortalBlueEffects.Install(harmony);
            PortalStoneRunes.Install(harmony);
            PortalPresentation.Install(harmony);
            PortalObserverSync.Install(harmony);
            Debug.Log("SolvaVik: portal parts installed.");
        }

        private void OnDestroy()
        {
            // Only this plugin's patches are removed; another mod's patches on the same methods stay.
            if (harmony != null)
            {
                harmony.UnpatchAll(PluginGuid);
                harmony = null;
            }
            PortalPresentation.Shutdown();
            PortalStoneRunes.Shutdown();
            PortalObserverSync.Shutdown();
            Debug.Log("SolvaVik: portal parts removed.");
        }
    }
}
