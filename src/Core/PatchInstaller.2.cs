using System;
using System.Reflection;
using HarmonyLib;
using PocketCart.Patches;

namespace PocketCart.Core;

// One place that installs the mod's own patches, each with its own target check.
//
// A missing target is skipped rather than fatal, so the other patches still install.
internal static class PatchInstaller
{
    internal static void InstallAll(Harmony harmony)
    {
        // No fields bound means the patches could not work - installing anyway would misbehave.
        if (!GameAccess.Ready)
        {
            Plugin.Log.LogError("Game access is not ready, no patches installed.");
            return;
        }

        // Each Apply call is independent. A failure is logged, and the remaining patches are still
        // tried.
        Apply(harmony, "Pocket Dimension Cart host value (ValueScreen.UpdateValue)",
            AccessTools.Method(typeof(ValueScreen), "UpdateValue"),
            prefix: Method(typeof(CartScreenTotal), nameof(CartScreenTotal.Prefix)));

        Apply(harmony, "Cart vault attach (PhysGrabCart.Start)",
            AccessTools.Method(typeof(PhysGrabCart), "Start"),
            postfix: Method(typeof(CartSpawnHook), nameof(CartSpawnHook.Postfix)));

        // Cart rescue - sends carts the game would destroy back to the truck instead.
        Apply(harmony, "Rescue carts (PhysGrabObjectImpactDetector.DestroyObject)",
            AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "DestroyObject"),
            prefix: Method(typeof(CartRescuePatch), nameof(CartRescuePatch.Prefix)));

        Apply(harmony, "Return leaver items (NetworkManager.OnPlayerLeftRoom)",
            AccessTools.Method(typeof(NetworkManager), "OnPlayerLeftRoom"),
            postfix: Method(typeof(PlayerLeftHook), nameof(PlayerLeftHook.Postfix)));
    }

    private static bool Apply(Harmony harmony, string label, MethodBase target,
        HarmonyMethod prefix = null, HarmonyMethod postfix = null)
    {
        if (target is null)
        {
            Plugin.Log.LogWarning($"Target not found, skipping - {label}");
            return false;
        }

        try
        {
            harmony.Patch(target, prefix: prefix, postfix: postfix);
            Plugin.Log.LogInfo($"Installed - {label}");
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Failed to install - {label}: {e.Message}");
            return false;
        }
    }

    private static HarmonyMethod Method(Type type, string name)
    {
        MethodInfo method = AccessTools.Method(type, name);

        // The patch's own name is a constant, so a missing method is a programming error and not something
        // a game update can cause.
        if (method is null)
            throw new InvalidOperationException($"Patch method not found: {type.Name}.{name}");

        return new HarmonyMethod(method);
    }
}
