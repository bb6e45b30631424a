using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace PocketCart.Core
{
    /// <summary>
    /// Cart bookkeeping: which vault belongs to a value screen and which vault holds an item.
    /// Finds the cart vault that owns a scene object. Static and global rather
    /// than per-cart.
    /// </summary>
    internal static class VaultRegistry
    {
        /// <summary>
        /// All maps are keyed by Unity instance IDs, which stay valid only while the objects live.
        /// </summary>
        // ValueScreen InstanceID -> vault.
        private static readonly Dictionary<int, CartVault> ByScreen = new Dictionary<int, CartVault>();
        // Carted item InstanceID -> vault.
        private static readonly Dictionary<int, CartVault> Holders = new Dictionary<int, CartVault>();
        // Item InstanceID -> time until which the item may not be taken in again.
        private static readonly Dictionary<int, float> IntakeLocks = new Dictionary<int, float>();

        /// <summary>
        /// A null or destroyed screen is not registered. Registering a screen again replaces its
        /// vault.
        /// </summary>
        internal static void Register(CartVault vault, ValueScreen screen)
        {
            if (screen)
            {
                ByScreen[screen.GetInstanceID()] = vault;
            }
        }

        /// <summary>
        /// A vault can be stored under many keys, so every matching entry is removed, not only the
        /// first.
        /// </summary>
        internal static void Unregister(CartVault vault)
        {
            // A vault may own several keys, so values are matched, not keys. Intake locks are left to
            // expire.
            RemoveValue(ByScreen, vault);
            RemoveValue(Holders, vault);
        }

        internal static CartVault FindByScreen(ValueScreen screen)
        {
            return screen && ByScreen.TryGetValue(screen.GetInstanceID(), out CartVault vault) ? vault : null;
        }

        /// <summary>This item is in a cart right now.</summary>
        internal static bool IsHeld(PhysGrabObject item)
        {
            return Holders.ContainsKey(item.GetInstanceID());
        }

        internal static void MarkHeld(PhysGrabObject item, CartVault vault)
        {
            Holders[item.GetInstanceID()] = vault;
        }

        internal static void ClearHeld(int itemKey)
        {
            Holders.Remove(itemKey);
        }

        /// <summary>true while the intake debounce holds; an expired lock is dropped.</summary>
        internal static bool IsIntakeLocked(PhysGrabObject item, float now)
        {
            // An expired lock is removed during the check; Remove returns true, so the negation
            // makes the result false. For a lock until 10.0: at 9.5 the result is true, and at
            // 10.0 it is false and the entry is gone.
            // Expired locks are dropped lazily here, on the first query after they lapse.
            return IntakeLocks.TryGetValue(item.GetInstanceID(), out float until)
                && (now < until || !IntakeLocks.Remove(item.GetInstanceID()));
        }

        internal static void LockIntake(PhysGrabObject item, float until)
        {
            IntakeLocks[item.GetInstanceID()] = until;
        }

        /// <summary>
        /// Everything is keyed by instance ID, so all three maps are cleared together with the
        /// parking state.
        /// </summary>
        internal static void Reset()
        {
            PortableInventoryParking.ResetScene();
            ByScreen.Clear();
            Holders.Clear();
            IntakeLocks.Clear();
        }

        // Drops every key that points at this vault.
        private static void RemoveValue(Dictionary<int, CartVault> map, CartVault vault)
        {
            // Keys are collected first, because removing entries while enumerating a Dictionary
            // throws.
            List<int> stale = null;
            foreach (KeyValuePair<int, CartVault> entry in map)
            {
                if (ReferenceEquals(entry.Value, vault))
                {
                    (stale ?? (stale = new List<int>())).Add(entry.Key);
                }
            }

            if (stale != null)
            {
                foreach (int key in stale)
                {
                    map.Remove(key);
                }
            }
        }
    }
}
