using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PocketCart.Core
{
    // Clears what a leaving player left behind: their equipped items drop into the truck (or next to the host)
    // and their inventory slot records are emptied.
    //
    // Host only. Skipped entirely when RepoLateJoin is installed, because that mod handles leavers itself.
    /// <summary>Whatever a player held when they left the run went down with them: the item stayed behind at their spot in the level nobody can reach again. This puts it back in the truck the way normal extraction would.</summary>
    internal static class LeaverItems
    {
        private static readonly FieldInfo InstanceNameField = AccessTools.Field(typeof(ItemAttributes), "instanceName");
        private static readonly FieldInfo SteamIdField = AccessTools.Field(typeof(PlayerAvatar), "steamID");

        // Set before the item is released so it is treated as a forced unequip.
        private static readonly FieldInfo ForceUnequipField = AccessTools.Field(typeof(ItemEquippable), "isForceUnequipping");

        /// <summary>
        /// Meant to be started as a coroutine; calling ReleaseOrphans directly skips the
        /// half-second wait.
        /// </summary>
        internal static IEnumerator ReleaseAfterLeave()
        {
            // Half a second's wait so the game's own leave handling runs first.
            // The room needs a moment to finish removing the player before
            // anything else can be touched, or the scan below sees them again.
            yield return new WaitForSeconds(0.5f);
            ReleaseOrphans();
        }

        // Returns how many items were moved. Safe to call repeatedly: each sweep only sees what is still there.
        /// <summary>
        /// Returns how many items were moved. Every refusal below also returns 0, so a caller
        /// cannot tell a skipped scan from one that found nothing.
        /// </summary>
        internal static int ReleaseOrphans()
        {
            // Both the master toggle and this setting must allow it; RepoLateJoin decides for itself when installed.
            // This check comes before the network checks, so with RepoLateJoin loaded nothing here
            // runs at all.
            if (!ModConfig.On || Plugin.LateJoinLoaded || !ModConfig.ReturnLeaverItems.Value)
            {
                return 0;
            }

            // Only the master client acts, so the RPC and the moves happen once per room, not once
            // per remaining player.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            {
                return 0;
            }

            // Not in menus, the shop or the arena.
            // The shop is a level of its own: once a run ends and everyone is back there, an equipped item is someone renting a cart, not a leaver.
            if (RunManager.instance == null || SemiFunc.MenuLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsArena())
            {
                return 0;
            }

            // Before generation has finished there is no level and no truck to move items into.
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            {
                return 0;
            }

            // The host's own view ID goes into the item-state RPC below, so nothing can be
            // released without it.
            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            if (local == null || local.photonView == null)
            {
                return 0;
            }

            List<string> rescued = new List<string>();
            foreach (ItemEquippable item in Object.FindObjectsOfType<ItemEquippable>())
            {
                // An equipped item whose owner avatar no longer resolves is taken to belong to a
                // player who left.
                // Only items that are still equipped but have no owner avatar count as orphans. Items
                // held by present players are skipped.
                if (item != null && item.IsEquipped() && item.GetOwnerPlayerAvatar() == null)
                {
                    PhotonView view = item.GetComponent<PhotonView>();
                    PhysGrabObject body = item.GetComponent<PhysGrabObject>();
                    // An item missing either component can be neither announced nor moved, so it
                    // stays where it is.
                    if (view == null || body == null)
                    {
                        continue;
                    }

                    // An equipped item without an owner: mark it force-unequipped, set its state on everyone and
                    // stop its deactivate reset before moving it.
                    // Nobody else clears the stale equip record once the player is gone.
                    ForceUnequipField?.SetValue(item, true);
                    view.RPC("RPC_UpdateItemState", RpcTarget.All, new object[] { 3, -1, local.photonView.ViewID });

                    body.OverrideDeactivateReset();

                    // Raise each further item a little so several returned at once
                    // don't land inside each other.
                    // Each moved item is lifted 0.3 m more than the one before, so items 0, 1 and 2 sit at
                    // 0, 0.3 and 0.6 m and do not overlap.
                    float lift = 0.3f * rescued.Count;

                    // Reports false if the truck isn't ready, in which case it goes next to the host.
                    // When the truck cannot take the item, it falls back to the point beside the host.
                    if (!CartRescue.MoveToTruck(body, lift))
                    {
                        // The fallback uses the same lift. For example, the third rescued item
                        // (Count 2) lands 0.6 above the spot next to the host.
                        body.Teleport(NextToHost(local) + Vector3.up * lift, Quaternion.identity);
                    }

                    // The host's inventory-panel slot record still counts this item even
                    // though it never enters one, so a later pickup finds the record full
                    // and refuses — or equips the box but shows it in no slot.
                    ForgetSlotRecord(item);
                    // This is added only after the move, so the count, and with it the lift, grows
                    // only for items that were actually handled.
                    rescued.Add(item.name);
                }
            }

            if (rescued.Count > 0)
            {
                // The destination named here depends on whether the truck spawn point exists now,
                // not on what MoveToTruck reported for each item.
                Plugin.Log.LogInfo("[Rescued] " + string.Join(", ", rescued) + " -> " + (TruckSafetySpawnPoint.instance != null ? "truck" : "host") + " (owner left)");
            }

            return rescued.Count;
        }

        // Frees this item's inventory slot records, but forgets nothing about anyone still in the session.
        /// <summary>The host records which inventory slot an item occupies, keyed by
        /// the item's instance name — and only clears that record from an unequip of
        /// a live player. With the player gone, the object is destroyed but the
        /// record stays, and later pickups of the same kind read the stale record as
        /// a full inventory. Clearing it here mirrors what a real unequip does.</summary>
        private static void ForgetSlotRecord(ItemEquippable item)
        {
            StatsManager stats = StatsManager.instance;
            ItemAttributes itemAttributes = item.GetComponent<ItemAttributes>();
            string key = itemAttributes != null ? InstanceNameField?.GetValue(itemAttributes) as string : null;

            // Without the stats, the item's key or the player list, nothing can be matched, so the
            // record is left as it is.
            if (stats == null || string.IsNullOrEmpty(key) || GameDirector.instance == null)
            {
                return;
            }

            // Clearing is only right for someone who really left the room: a player
            // who dies or hops into the truck keeps their items, and their record.
            HashSet<string> remaining = new HashSet<string>();
            // Steam IDs of everyone still present. Their records are kept even when they hold an
            // item of the same kind.
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                if (player != null && SteamIdField?.GetValue(player) is string playerId)
                {
                    remaining.Add(playerId);
                }
            }

            // Slot records hold the hash of the instance name, not the name itself, so the
            // comparison uses the same GetHashCode.
            // This must match how the slot records store item identity. string.GetHashCode is only
            // stable within one process.
            int hash = key.GetHashCode();
            Dictionary<string, int>[] slots = { stats.playerInventorySpot1, stats.playerInventorySpot2, stats.playerInventorySpot3 };
            for (int slot = 0; slot < slots.Length; slot++)
            {
                // This walks a copy, because PlayerInventoryUpdate can change the dictionary being
                // enumerated.
                foreach (KeyValuePair<string, int> recorded in new List<KeyValuePair<string, int>>(slots[slot]))
                {
                    // A slot is cleared only when it both holds this item and is keyed to someone no
                    // longer in PlayerList.
                    if (recorded.Value == hash && !remaining.Contains(recorded.Key))
                    {
                        // Writes an empty entry for the departed player in this slot.
                        stats.PlayerInventoryUpdate(recorded.Key, "", slot, true);
                    }
                }
            }
        }

        // A point one metre in front of the host and half a metre up.
        private static Vector3 NextToHost(PlayerAvatar host)
        {
            Transform t = host.transform;
            // One unit ahead and half a unit up. For example, a host at (0,0,0) facing +Z gives
            // (0,0.5,1).
            return t.position + t.forward * 1f + Vector3.up * 0.5f;
        }
    }
}
