using System;
using System.Reflection;
using HarmonyLib;
using PocketCart.Patches;
using UnityEngine;

namespace PocketCart.Core
{
    // One place that installs the mod's own patches, each with its own target check.
    //
    // A missing target is skipped rather than fatal, so the other patches still install.
    internal static class PatchInstaller
    {
        /// <summary>
        /// Each patch is applied on its own. A missing or failing target is logged and skipped, so
        /// the rest still install.
        /// </summary>
        internal static void InstallAll(Harmony harmony)
        {
            // Without game access nothing is patched, TinyHooks included.
            // No fields bound means the patches could not work - installing anyway would misbehave.
            if (!GameAccess.Ready)
            {
                Plugin.Log.LogError("Game access is not ready, no patches installed.");
                return;
            }

            // Called outside Apply, so an exception from it is not caught here and would stop the
            // patches after it.
            TinyHooks.Install(harmony);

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

        /// <summary>
        /// Returns whether the patch went in. The label appears in every log line for it.
        /// </summary>
        private static bool Apply(Harmony harmony, string label, MethodBase target,
            HarmonyMethod prefix = null, HarmonyMethod postfix = null)
        {
            if (target == null)
            {
                Plugin.Log.LogWarning("Target not found, skipping - " + label);
                return false;
            }

            try
            {
                harmony.Patch(target, prefix: prefix, postfix: postfix);
                Plugin.Log.LogInfo("Installed - " + label);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Failed to install - " + label + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Throws, and because it runs as an argument before Apply is entered, Apply's catch does
        /// not cover it.
        /// </summary>
        private static HarmonyMethod Method(Type type, string name)
        {
            MethodInfo method = AccessTools.Method(type, name);

            // The patch's own name is a constant, so a missing method is a programming error and not something
            // a game update can cause.
            if (method == null)
            {
                throw new InvalidOperationException("Patch method not found: " + type.Name + "." + name);
            }

            return new HarmonyMethod(method);
        }
    }
}
