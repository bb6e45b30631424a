using System;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using UnityEngine;

namespace PocketCart.Core;

// ScalerCore integration.
//
// A vaulted item is shrunk to a token size so the cart keeps its full size and the haul still fits,
// and restored when it leaves the vault.
//
// ScalerCore is optional. When it is not installed every call here is a clean no-op.
internal static class ShrinkBridge
{
    internal const string ScalerCoreGuid = "Vippy.ScalerCore";

    /// <summary>
    /// This is read once when the class initialises. A ScalerCore loaded later is not seen.
    /// </summary>
    private static readonly bool Present = Chainloader.PluginInfos.ContainsKey(ScalerCoreGuid);

    internal static void Shrink(PhysGrabObject item)
    {
        if (!Present)
            return;

        try
        {
            // This is only reached when Present is true, so ScalerCoreCalls never loads without
            // ScalerCore.
            ScalerCoreCalls.Shrink(item.gameObject);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"ScalerCore shrink failed on '{item.name}': {e.Message}");
        }
    }

    internal static void Restore(PhysGrabObject item)
    {
        if (!Present)
            return;

        try
        {
            ScalerCoreCalls.Restore(item.gameObject);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"ScalerCore restore failed on '{item.name}': {e.Message}");
        }
    }
}

// Kept in its own methods behind NoInlining so ScalerCore is only resolved once the Present check passes -
// the JIT must not try to load its types while ShrinkBridge itself loads.
internal static class ScalerCoreCalls
{
    // Items are drawn ten thousand times smaller.
    private const float VaultFactor = 0.0001f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Shrink(GameObject target)
    {
        var controller = ScalerCore.ScaleManager.GetController(target);
        if (controller == null)
            return;

        var options = ScalerCore.ScaleOptions.Default;
        options.Factor = VaultFactor;
        options.Speed = 0.5f;
        options.RestoreSpeed = 0.2f;
        // With a duration of 0, the shrink is assumed to persist until Restore is called.
        options.Duration = 0;

        options.AllowedTargets = ScalerCore.ScaleTargets.All;

        // Quiet shrinking: no value-drop expand, impact flash, camera shake or bonk expand.
        options.SuppressValueDropExpand = true;
        options.SuppressImpactFlash = true;
        options.SuppressCameraShake = true;
        options.IgnoreBonkExpand = true;

        // This prevents other scaling sources from overriding the vault size while the item is
        // held.
        options.RejectExternalApply = true;

        // Re-shrinking an already-shrunk item must not restart its shrink animation.
        if (controller.IsScaled && Mathf.Approximately(controller.CurrentOptions.Factor, VaultFactor))
            ScalerCore.ScaleManager.ForceUpdateOptions(target, options);
        else
            ScalerCore.ScaleManager.ForceApply(target, options);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Restore(GameObject target)
    {
        // Only items that are currently scaled get restored, so calling this on an unshrunk item
        // does nothing.
        if (ScalerCore.ScaleManager.IsScaled(target))
            ScalerCore.ScaleManager.ForceRestore(target);
    }
}
