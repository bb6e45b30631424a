using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using PocketCart.Core;
using PocketCart.Patches;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PocketCart
{
    [BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
    // Not to be loaded alongside the old pocket-dimension cart mod.
    [BepInIncompatibility("empress.repo.pocketdimensioncart")]
    // When RepoLateJoin is loaded, cart rescue and the leaver item release are left to it.
    [BepInDependency(PluginInfo.LateJoinGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static Runner Runner;
        /// <summary>
        /// Evaluated once, on first use of Plugin. The soft dependency makes RepoLateJoin load
        /// before this plugin, so its entry is already listed when this runs.
        /// </summary>
        internal static readonly bool LateJoinLoaded =
            Chainloader.PluginInfos.ContainsKey(PluginInfo.LateJoinGuid);

        private void Awake()
        {
            Log = Logger;
            // Config is bound and game members resolved before any patch is installed, because the
            // patches read ModConfig from their first call.
            ModConfig.Bind(Config);
            GameAccess.Resolve();
            PatchInstaller.InstallAll(new Harmony(PluginInfo.Guid));
            // Hidden and kept across scene loads, so Update keeps polling the config and cart
            // rescue in every scene.
            // HideAndDontSave together with DontDestroyOnLoad keeps the runner alive, and its
            // ticks running, across scene changes.
            var go = new GameObject("PocketCart") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            Runner = go.AddComponent<Runner>();
            // Registered vaults never carry over from one scene into the next.
            // Vault bookkeeping is cleared on every single-mode scene load.
            SceneManager.sceneLoaded += (_, mode) =>
            {
                // Additive loads keep the registry. Only a full scene change clears it.
                // Additive loads keep the registry, because the level that owns the vaults is
                // still loaded.
                if (mode == LoadSceneMode.Single) VaultRegistry.Reset();
            };
            Log.LogInfo(PluginInfo.Name + " " + PluginInfo.Version + " ready - tiny cart-local storage" +
                        " (host-authoritative)." +
                        (LateJoinLoaded
                            ? " RepoLateJoin found: cart rescue / leaver items left to it."
                            : ""));
        }
    }

    // Hosts the per-frame rescue tick and the leaver item coroutine.
    internal sealed class Runner : MonoBehaviour
    {
        private void Update()
        {
            // Unscaled time keeps polling even while the game's time scale is zero.
            ModConfig.TickReload(Time.unscaledTime);
            CartRescue.Tick();
        }
    }
}
