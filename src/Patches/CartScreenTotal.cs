using System;
using Photon.Pun;
using Photon.Realtime;
using PocketCart.Core;
using UnityEngine;

namespace PocketCart.Patches
{
    // Adds a vault's cloaked and stored value to its cart screen's total.
    internal static class CartScreenTotal
    {
        private static bool _warned;

        /// <summary>
        /// Runs before the screen applies the value. Screens with no registered vault show the
        /// unchanged vanilla value.
        /// </summary>
        internal static void Prefix(ValueScreen __instance, ref int newValue)
        {
            try
            {
                var v = VaultRegistry.FindByScreen(__instance);
                // The stored value is added on top of the cloaked value, so both count
                // toward the total the screen shows.
                if (v != null) newValue += v.CloakedValue() + v.StoredValue;
            }
            catch (Exception e)
            {
                // Warns only on the first failure, since this runs on every screen update. Later
                // failures keep the vanilla value silently.
                // Only the first failure is logged, because this prefix runs on every screen
                // update and would otherwise flood the log.
                if (!_warned) { _warned = true; Plugin.Log.LogWarning(
                    "Cart screen total failed, showing the vanilla value: " + e.Message); }
            }
        }
    }

    // Attach a vault to every cart born in a run.
    internal static class CartSpawnHook
    {
        internal static void Postfix(PhysGrabCart __instance)
        {
            if (!__instance) return;
            try
            {
                // Only in run levels, and at most one vault per cart. The component check stops a
                // repeated call from adding a second vault.
                // Carts in the menu or the shop get no vault.
                // A second vault is never added, even if the spawn hook fires more than once for
                // the same cart.
                if (RunGate.IsRunLevel && !__instance.GetComponent<CartVault>())
                {
                    __instance.gameObject.AddComponent<CartVault>();
                    // The PhotonView cached its RPC targets before the vault was added;
                    // re-cache so the vault's RPCs are found.
                    var view = __instance.GetComponent<PhotonView>();
                    if (view) view.RefreshRpcMonoBehaviourCache();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not attach a vault to cart '" +
                                      __instance.name + "': " + e.Message);
            }
        }
    }

    // Send a cart or vehicle that would be despawned back to the truck instead;
    // its vault leaves its contents behind.
    // Instead of letting the game destroy a cart or vehicle that fell into a death pit,
    // it is moved to the truck. Disabled with RepoLateJoin, which handles carts itself.
    internal static class CartRescuePatch
    {
        /// <summary>
        /// Returning false skips the game's despawn. It does so only when rescue is on, the object
        /// is a cart or vehicle, and Rescue succeeded. Otherwise the game destroys it as usual.
        /// </summary>
        internal static bool Prefix(PhysGrabObjectImpactDetector __instance)
        {
            try
            {
                // Returning false skips the game's destroy only when the move to the truck
                // succeeded; in every other case the original method runs.
                return !CartRescue.On || !CartRescue.Protects(__instance) ||
                       !CartRescue.Rescue(__instance.GetComponent<PhysGrabObject>());
            }
            catch(Exception e)
            {
                Plugin.Log.LogWarning("Cart rescue failed, letting the game destroy it: " + e.Message);
                // Any exception falls back to the vanilla destroy.
                return true;
            }
        }
    }

    // A player left. Master client only: schedule the release of their parked items.
    // When a player leaves, the host releases the items they still held.
    internal static class PlayerLeftHook
    {
        internal static void Postfix(Player otherPlayer)
        {
            try
            {
                // The release runs as a coroutine on the persistent runner. Clients and a runner
                // not yet created are skipped.
                // Only the master client releases leaver items, so clients do not race the host
                // over the same objects.
                if (ModConfig.On && PhotonNetwork.IsMasterClient && Plugin.Runner != null)
                    Plugin.Runner.StartCoroutine(LeaverItems.ReleaseAfterLeave());
            }
            catch(Exception e) { Plugin.Log.LogWarning("Could not schedule the leaver item release: " + e.Message); }
        }
    }
}
