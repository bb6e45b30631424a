using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PocketCart.Core;

// Clears what a leaving player left behind: their equipped items drop into the truck (or next to the host)
// and their inventory slot records are emptied.
//
// Host only. Skipped entirely when RepoLateJoin is installed, because that mod handles leavers itself.
internal static class LeaverItems
{
    private static readonly FieldInfo InstanceNameField = AccessTools.Field(typeof(ItemAttributes), "instanceName");
    private static readonly FieldInfo SteamIdField = AccessTools.Field(typeof(PlayerAvatar), "steamID");

    // Set on each released item so it is treated as force-unequipped.
    private static readonly FieldInfo ForceUnequipField = AccessTools.Field(typeof(ItemEquippable), "isForceUnequipping");

    /// <summary>
    /// Meant to run as a coroutine after a player leaves the room.
    /// </summary>
    internal static IEnumerator ReleaseAfterLeave()
    {
        // Half a second's wait so the game's own leave handling runs first.
        yield return new WaitForSeconds(0.5f);
        ReleaseOrphans();
    }

    // Returns how many items were moved. Safe to call repeatedly: each sweep only sees what is still there.
    internal static int ReleaseOrphans()
    {
        // This check comes before the network checks, so with RepoLateJoin loaded nothing here
        // runs at all.
        if (Plugin.LateJoinLoaded || !ModConfig.ReturnLeaverItems.Value)
            return 0;

        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            return 0;

        // Not in menus, the shop or the arena.
        if (RunManager.instance == null || SemiFunc.MenuLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsArena())
            return 0;
        if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            return 0;

        PlayerAvatar host = SemiFunc.PlayerAvatarLocal();
        if (host == null || host.photonView == null)
            return 0;

        List<string> moved = new List<string>();

        foreach (ItemEquippable equip in Object.FindObjectsOfType<ItemEquippable>())
        {
            // Only items that are still equipped but have no owner avatar count as orphans. Items
            // held by present players are skipped.
            if (equip == null || !equip.IsEquipped() || equip.GetOwnerPlayerAvatar() != null)
                continue;

            PhotonView view = equip.GetComponent<PhotonView>();
            PhysGrabObject body = equip.GetComponent<PhysGrabObject>();
            if (view == null || body == null)
                continue;

            // An equipped item without an owner: set its state on everyone, mark it force-unequipped and
            // stop its deactivate reset before moving it.
            view.RPC("RPC_UpdateItemState", RpcTarget.All, 3, -1, host.photonView.ViewID);
            ForceUnequipField?.SetValue(equip, true);
            body.OverrideDeactivateReset();

            // Each moved item is lifted 0.3 m more than the one before, so items 0, 1 and 2 sit at
            // 0, 0.3 and 0.6 m and do not overlap.
            float stagger = 0.3f * moved.Count;
            // When the truck cannot take the item, it falls back to the point beside the host.
            if (!CartRescue.MoveToTruck(body, stagger))
                body.Teleport(NextToHost(host) + Vector3.up * stagger, Quaternion.identity);

            ForgetSlotRecord(equip);
            moved.Add(equip.name);
        }

        if (moved.Count > 0)
            Plugin.Log.LogInfo($"[Rescued] {string.Join(", ", moved)} -> {(TruckSafetySpawnPoint.instance != null ? "truck" : "host")} (owner left)");

        return moved.Count;
    }

    // Frees this item's inventory slot records, but forgets nothing about anyone still in the session.
    private static void ForgetSlotRecord(ItemEquippable item)
    {
        StatsManager stats = StatsManager.instance;
        ItemAttributes attributes = item.GetComponent<ItemAttributes>();
        string instanceName = attributes != null ? InstanceNameField?.GetValue(attributes) as string : null;
        if (stats == null || string.IsNullOrEmpty(instanceName) || GameDirector.instance == null)
            return;

        HashSet<string> players = new HashSet<string>();
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
        {
            if (avatar == null)
                continue;
            if (SteamIdField?.GetValue(avatar) is string steamId)
                players.Add(steamId);
        }

        // This must match how the slot records store item identity. string.GetHashCode is only
        // stable within one process.
        int hash = instanceName.GetHashCode();
        Dictionary<string, int>[] slots = { stats.playerInventorySpot1, stats.playerInventorySpot2, stats.playerInventorySpot3 };
        for (int slot = 0; slot < slots.Length; slot++)
        {
            // The loop iterates over a copy because PlayerInventoryUpdate may change the
            // dictionary during the loop.
            foreach (KeyValuePair<string, int> entry in new List<KeyValuePair<string, int>>(slots[slot]))
            {
                // A slot is cleared only when it both holds this item and is keyed to someone no
                // longer in PlayerList.
                if (entry.Value == hash && !players.Contains(entry.Key))
                    stats.PlayerInventoryUpdate(entry.Key, "", slot, true);
            }
        }
    }

    // A point one metre in front of the host and half a metre up.
    private static Vector3 NextToHost(PlayerAvatar host)
    {
        Transform body = host.transform;
        return body.position + body.forward * 1.0f + Vector3.up * 0.5f;
    }
}
