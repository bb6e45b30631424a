using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace PocketCart
{
    // ---- Plugin bootstrap ---------------------------------------------------

    [BepInPlugin("com.sybelio.pocket_cart", "Pocket Cart", "2.0.0")]
    [BepInIncompatibility("empress.repo.pocketdimensioncart")]
    [BepInDependency("Calsatro.ScalerCore",       BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("repolatejoin.unified", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static Runner Runner;
        internal static readonly bool LateJoinLoaded = Chainloader.PluginInfos.ContainsKey("repolatejoin.unified");

        private void Awake()
        {
            Log = Logger;
            Core.ModConfig.Bind(Config);
            Core.GameAccess.Resolve();
            Core.PatchInstaller.InstallAll(new Harmony("com.sybelio.pocket_cart"));

            // HideAndDontSave together with DontDestroyOnLoad keeps the runner alive, and its
            // ticks running, across scene changes.
            var go = new GameObject("PocketCart") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            Runner = go.AddComponent<Runner>();

            // Vault bookkeeping is cleared on every single-mode scene load.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) =>
            {
                // Additive loads keep the registry, because the level that owns the vaults is
                // still loaded.
                if (mode == UnityEngine.SceneManagement.LoadSceneMode.Single)
                    Core.VaultRegistry.Reset();
            };

            Log.LogInfo("Pocket Cart 2.0.0"
                        + " ready - carts store their contents out of sight (host-authoritative)."
                        + (LateJoinLoaded ? " RepoLateJoin found: cart rescue / leaver items left to it." : ""));
        }
    }

    // Hosts the per-frame rescue tick and the leaver item coroutine.
    internal sealed class Runner : MonoBehaviour
    {
        void Update() { Core.CartRescue.Tick(); }
    }
}

// ---- Patches ---------------------------------------------------------------

namespace PocketCart.Patches
{
    // Adds the value stored in a cart's vault to the total shown on that cart's screen.
    static class CartScreenTotal
    {
        static bool _warned;
        internal static void Prefix(ValueScreen __instance, ref int newValue)
        {
            try
            {
                var vault = Core.VaultRegistry.FindByScreen(__instance);
                // The legacy stored value is added on top of the cloaked value, so both count
                // toward the total the screen shows.
                if (vault != null) newValue += vault.CloakedValue() + vault.LegacyStoredValue;
            }
            catch (Exception e)
            {
                // Only the first failure is logged, because this prefix runs on every screen
                // update and would otherwise flood the log.
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Cart screen total failed, showing the vanilla value: " + e.Message); }
            }
        }
    }

    // Attaches a vault to every cart spawned on a run level.
    static class CartSpawnHook
    {
        internal static void Postfix(PhysGrabCart __instance)
        {
            if (!__instance) return;
            try
            {
                // Carts in the menu or the shop get no vault.
                if (!Core.RunGate.IsRunLevel) return;
                // A second vault is never added, even if the spawn hook fires more than once for
                // the same cart.
                if (__instance.GetComponent<Core.CartVault>()) return;
                __instance.gameObject.AddComponent<Core.CartVault>();
                // The view cached its RPC targets before the vault existed.
                var view = __instance.GetComponent<PhotonView>();
                if (view) view.RefreshRpcMonoBehaviourCache();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not attach a vault to cart '" + __instance.name + "': " + e.Message);
            }
        }
    }

    // Instead of letting the game destroy a cart or vehicle that fell into a death pit,
    // it is moved to the truck. Disabled with RepoLateJoin, which handles carts itself.
    static class CartRescuePatch
    {
        internal static bool Prefix(PhysGrabObjectImpactDetector __instance)
        {
            try
            {
                if (!Core.CartRescue.On) return true;
                if (!Core.CartRescue.Protects(__instance)) return true;
                var obj = __instance.GetComponent<PhysGrabObject>();
                // Returning false skips the game's destroy only when the move to the truck
                // succeeded; in every other case the original method runs.
                if (Core.CartRescue.Rescue(obj)) return false;   // lifted to the truck
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Cart rescue failed, letting the game destroy it: " + e.Message);
            }
            return true;
        }
    }

    // When a player leaves, the host releases the items they still held.
    static class PlayerLeftHook
    {
        internal static void Postfix(Player otherPlayer)
        {
            try
            {
                // Only the master client releases leaver items, so clients do not race the host
                // over the same objects.
                if (!PhotonNetwork.IsMasterClient || Plugin.Runner == null) return;
                Plugin.Runner.StartCoroutine(Core.LeaverItems.ReleaseAfterLeave());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not schedule the leaver item release: " + e.Message);
            }
        }
    }
}

// ---- Core ------------------------------------------------------------------

namespace PocketCart.Core
{
    // Keeps carts and vehicles out of death pits: on the host, every watched cart or
    // vehicle found inside a pit trigger (or above one with no solid level geometry in
    // between) is moved to the truck. Disabled with RepoLateJoin.
    internal static class CartRescue
    {
        /// <summary>
        /// Pit checks run at most four times a second; Tick is called every frame but returns early
        /// until this interval has passed.
        /// </summary>
        const float CheckEvery = 0.25f;   // seconds between pit checks
        const float ListEvery = 3f;       // re-scan carts/vehicles (they can spawn mid-run)
        const float LookUp = 40f;         // longest pit shaft to look down
        static float _nextCheck, _nextList;
        static readonly List<PhysGrabObject> Watched = new List<PhysGrabObject>();

        // Only the cart and the buggy are protected: other items are left to the game.
        internal static bool Protects(PhysGrabObjectImpactDetector impact)
        {
            return impact.isCart || impact.GetComponent<ItemVehicle>() != null;
        }

        internal static bool On
        {
            // Checked on every tick and every impact, so changing the config or the game state
            // takes effect without a restart.
            get { return !Plugin.LateJoinLoaded && ModConfig.RescueCarts.Value && HostCanMoveObjects(); }
        }

        // Leaves a vault's contents at the extraction, then moves the object to the truck.
        internal static bool Rescue(PhysGrabObject obj)
        {
            // Returning false lets the impact detector go on and destroy the object as the game
            // normally would.
            if (obj == null || obj.dead) return false;
            var vault = obj.GetComponent<CartVault>();
            // The vault is emptied at the extraction before the move, so its contents are not
            // carried along to the truck.
            if (vault) vault.LeaveContentsAtExtraction();
            if (!MoveToTruck(obj)) return false;
            Plugin.Log.LogInfo("[Rescued] " + obj.name + " -> truck");
            return true;
        }

        internal static bool MoveToTruck(PhysGrabObject obj, float height = 0f)
        {
            var point = TruckSafetySpawnPoint.instance;
            if (point == null || obj == null) return false;
            // Velocity is only written to non-kinematic bodies, so the object does not keep its
            // fall speed once it reaches the truck.
            if (obj.rb != null && !obj.rb.isKinematic)
            {
                obj.rb.velocity = Vector3.zero;
                obj.rb.angularVelocity = Vector3.zero;
            }
            obj.Teleport(point.transform.position + Vector3.up * height, point.transform.rotation);
            return true;
        }

        internal static void Tick()
        {
            // Unscaled time keeps the check rate independent of the game's time scale.
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + CheckEvery;
            // When rescue is off, the list is dropped and the re-scan timer zeroed, so the first
            // tick after it turns on builds a fresh list at once.
            if (!On) { Watched.Clear(); _nextList = 0f; return; }
            if (Time.unscaledTime >= _nextList)
            {
                _nextList = Time.unscaledTime + ListEvery;
                // The list is rebuilt from scratch every three seconds, so destroyed objects fall
                // out and carts or vehicles spawned mid-run are picked up.
                Watched.Clear();
                foreach (var c in Object.FindObjectsOfType<PhysGrabCart>()) Watch(c);
                foreach (var v in Object.FindObjectsOfType<ItemVehicle>()) Watch(v);
            }
            foreach (var obj in Watched)
            {
                // Kinematic or unspawned objects are skipped, as are dead ones, which Rescue would
                // refuse anyway.
                if (obj == null || obj.dead || !obj.spawned || obj.rb == null || obj.rb.isKinematic) continue;
                if (InDeathPit(obj)) Rescue(obj);
            }
        }

        // Host only, on a generated run level (not the menu or the shop) in the main game state.
        internal static bool HostCanMoveObjects()
        {
            try
            {
                // Any exception while reading game state counts as not allowed, so rescue stays
                // off rather than acting on a half-loaded level.
                return RunManager.instance != null && !SemiFunc.MenuLevel() && !SemiFunc.RunIsShop()
                       && SemiFunc.IsMasterClientOrSingleplayer()
                       && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated
                       && GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main;
            }
            catch { return false; }
        }

        static void Watch(Component part)
        {
            var p = part.GetComponent<PhysGrabObject>();
            if (p != null) Watched.Add(p);
        }

        static bool InDeathPit(PhysGrabObject obj)
        {
            // First a small trigger overlap at the object's centre; when that misses, a raycast
            // upwards through triggers finds a pit above, unless solid level geometry lies between.
            var origin = obj.centerPoint;
            var mask = LayerMask.GetMask("Triggers");
            foreach (var hit in Physics.OverlapSphere(origin, 0.3f, mask, QueryTriggerInteraction.Collide))
                if (IsPit(hit)) return true;
            // RaycastAll hits are unordered; each pit hit is checked on its own for solid geometry
            // in between, so any unblocked pit above counts.
            foreach (var ray in Physics.RaycastAll(origin, Vector3.up, LookUp, mask, QueryTriggerInteraction.Collide))
                if (IsPit(ray.collider) && !SolidAbove(obj, origin, ray.distance)) return true;
            return false;
        }

        static bool IsPit(Collider c)
        {
            var dc = c.GetComponentInParent<HurtCollider>();
            return dc != null && dc.deathPit;
        }

        static bool SolidAbove(PhysGrabObject self, Vector3 at, float distance)
        {
            var hits = Physics.RaycastAll(at, Vector3.up, distance,
                                          LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
                if (!hit.collider.transform.IsChildOf(self.transform)) return true;
            return false;
        }
    }
}
