/*
 * Installs the Harmony patches that tiny objects rely on. An Awake postfix rebuilds TinyContent
 * from network data, and a DollarValueSet prefix keeps the stored value. A NotValuableObject Start
 * postfix reapplies saved health. A prefix and finalizer pair reorders cosmetics during extraction
 * and then restores the list. Photon Instantiate postfixes feed TinyFactory's name-to-path map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PocketCart.Core;

internal static class TinyHooks
{
    internal static void Install(Harmony harmony)
    {
        TinyMapVisibility.Install(harmony);
        harmony.Patch(AccessTools.Method(typeof(PhysGrabObject), "Awake"), postfix: new HarmonyMethod(typeof(TinyHooks), nameof(Spawned)));
        harmony.Patch(AccessTools.Method(typeof(ValuableObject), "DollarValueSet"), new HarmonyMethod(typeof(TinyHooks), nameof(InitializeValue)));
        harmony.Patch(AccessTools.Method(typeof(NotValuableObject), "Start"), postfix: new HarmonyMethod(typeof(TinyHooks), nameof(HealthStarted)));
        harmony.Patch(AccessTools.Method(typeof(ExtractionPoint), "ExtractCosmeticWorldObject"), prefix: new HarmonyMethod(typeof(TinyHooks), nameof(OrderCosmetics)),
            finalizer: new HarmonyMethod(typeof(TinyHooks), nameof(RestoreCosmeticOrder)));
        foreach (var method in new[] { "Instantiate", "InstantiateRoomObject" })
        {
            harmony.Patch(AccessTools.Method(typeof(PhotonNetwork), method, new[] { typeof(string), typeof(Vector3), typeof(Quaternion), typeof(byte), typeof(object[]) }),
                postfix: new HarmonyMethod(typeof(TinyFactory), nameof(TinyFactory.Remember)));
        }
    }

    private static void Spawned(PhysGrabObject __instance)
    {
        var view = __instance.GetComponent<PhotonView>();
        var data = view ? view.InstantiationData : null;
        // Only data with nine or more slots and the marker in slot 3 counts as a tiny spawn; other
        // network objects are left alone.
        if (data is { Length: >= 9 } && data[3] as string == TinyContent.Marker)
        {
            __instance.gameObject.AddComponent<TinyContent>().Setup(data);
        }
    }

    // The tiny scale suppresses upstream's icon. The fixed value is correct, so
    // let upstream initialize any non-PocketCart tracking path.
    private static bool InitializeValue(ValuableObject __instance, ref IEnumerator __result)
    {
        if (!__instance.GetComponent<TinyContent>())
        {
            return true;
        }

        // Returning false skips the game's coroutine and hands back one that ends at once.
        __result = Empty();
        return false;
    }

    private static IEnumerator Empty()
    {
        yield break;
    }

    private static void HealthStarted(NotValuableObject __instance)
    {
        var content = __instance.GetComponent<TinyContent>();
        if (content)
        {
            // Applied in a postfix so the snapshot from Setup is written after the game's own
            // Start.
            content.RestoreHealth();
        }
    }

    private static void OrderCosmetics(ref CosmeticOrderState __state)
    {
        if (!ModConfig.On || !SemiFunc.IsMasterClientOrSingleplayer() || !RoundDirector.instance)
        {
            return;
        }

        __state = new CosmeticOrderState(RoundDirector.instance.cosmeticWorldObjects);
        // Sorts by rarity rank, highest first, with ties by ascending instance id. For example,
        // ranks 1 and 3 put the rank-3 object first. Null or destroyed entries take the rank of an
        // empty string and int.MaxValue as id.
        RoundDirector.instance.cosmeticWorldObjects.Sort((a, b) =>
        {
            var comparison = RarityOrder.Rank(b ? b.rarity.ToString() : "").CompareTo(RarityOrder.Rank(a ? a.rarity.ToString() : ""));
            return comparison != 0 ? comparison : (a ? a.GetInstanceID() : int.MaxValue).CompareTo(b ? b.GetInstanceID() : int.MaxValue);
        });
    }

    private static Exception RestoreCosmeticOrder(Exception __exception, CosmeticOrderState __state)
    {
        // __state stays null when the prefix returned early, so nothing is restored; returning the
        // exception unchanged lets any failure propagate once the order is back.
        __state?.Restore();
        return __exception;
    }
}
