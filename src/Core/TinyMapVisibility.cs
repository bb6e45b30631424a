/*
 * Hides map markers for objects that count as stored, both when markers would be created and for
 * markers that already exist. IsStored decides this from a TinyContent parent or from the
 * PhotonView's instantiation data, so spawn data alone can mark an object. Four Harmony prefixes
 * skip map registration and marker start-up for such objects. SuppressCustomMaps and
 * CleanupExisting remove icons already placed.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PocketCart.Core
{
    internal static class TinyMapVisibility
    {
        /// <summary>
        /// Gives read and write access to MapCustom's private mapCustomEntity field;
        /// SuppressCustomMaps writes through it to null the field.
        /// </summary>
        private static readonly AccessTools.FieldRef<MapCustom, MapCustomEntity> CustomEntity =
            AccessTools.FieldRefAccess<MapCustom, MapCustomEntity>("mapCustomEntity");

        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Map), "AddValuable"), prefix: new HarmonyMethod(typeof(TinyMapVisibility), nameof(AddValuable)));
            harmony.Patch(AccessTools.Method(typeof(Map), "AddCustom"), prefix: new HarmonyMethod(typeof(TinyMapVisibility), nameof(AddCustom)));
            harmony.Patch(AccessTools.Method(typeof(MapValuable), "Start"), prefix: new HarmonyMethod(typeof(TinyMapVisibility), nameof(ValuableMarkerStarting)));
            harmony.Patch(AccessTools.Method(typeof(MapCustomEntity), "Logic"), prefix: new HarmonyMethod(typeof(TinyMapVisibility), nameof(CustomMarkerStarting)));
        }

        internal static bool IsStored(Component source)
        {
            if (!source)
            {
                return false;
            }

            if (source.GetComponentInParent<TinyContent>(true))
            {
                return true;
            }

            PhotonView view = source.GetComponentInParent<PhotonView>(true);
            object[] data = view ? view.InstantiationData : null;
            // Both lookups also search inactive parents. The length check guards the index: spawn
            // data with fewer than nine entries never counts, and element 3 must equal
            // TinyContent.Marker.
            return data != null && data.Length >= 9 && data[3] as string == TinyContent.Marker;
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original, so a stored object is never
        /// added to the map.
        /// </summary>
        private static bool AddValuable(ValuableObject __0) => !IsStored(__0);
        private static bool AddCustom(MapCustom __0) => !IsStored(__0);

        private static bool ValuableMarkerStarting(MapValuable __instance)
        {
            if (!IsStored(__instance.target))
            {
                return true;
            }

            RemoveIcon(__instance.gameObject);
            return false;
        }

        /// <summary>
        /// Logic returns a coroutine, so skipping it still has to hand back an enumerator, and
        /// Empty ends at once instead of returning null. The marker counts as stored if either its
        /// map component or its parent is.
        /// </summary>
        private static bool CustomMarkerStarting(MapCustomEntity __instance, ref IEnumerator __result)
        {
            if (!IsStored(__instance.mapCustom) && !IsStored(__instance.Parent))
            {
                return true;
            }

            RemoveIcon(__instance.gameObject);
            __result = Empty();
            return false;
        }

        private static IEnumerator Empty()
        {
            yield break;
        }

        private static void RemoveIcon(GameObject icon)
        {
            if (!icon)
            {
                return;
            }

            // Destroy takes effect only at the end of the frame, so deactivating first hides the
            // icon at once.
            icon.SetActive(false);
            Object.Destroy(icon);
        }

        internal static void SuppressCustomMaps(PhysGrabObject body)
        {
            if (!body)
            {
                return;
            }

            foreach (MapCustom map in body.GetComponentsInChildren<MapCustom>(true))
            {
                // The icon is removed and the entity reference nulled, so the component keeps no
                // link to a destroyed icon.
                map.autoAdd = false;
                MapCustomEntity entity = CustomEntity(map);
                if (entity)
                {
                    RemoveIcon(entity.gameObject);
                }

                CustomEntity(map) = null;
            }
        }

        internal static void CleanupExisting(PhysGrabObject body)
        {
            SuppressCustomMaps(body);
            if (!Map.Instance)
            {
                return;
            }

            // Markers are searched under the overlay parent when there is one, otherwise under the
            // map itself, inactive ones included.
            Transform root = Map.Instance.OverLayerParent ? Map.Instance.OverLayerParent : Map.Instance.transform;
            foreach (MapValuable marker in root.GetComponentsInChildren<MapValuable>(true))
            {
                if (IsStored(marker.target))
                {
                    RemoveIcon(marker.gameObject);
                }
            }

            foreach (MapCustomEntity marker in root.GetComponentsInChildren<MapCustomEntity>(true))
            {
                if (IsStored(marker.mapCustom) || IsStored(marker.Parent))
                {
                    RemoveIcon(marker.gameObject);
                }
            }
        }
    }
}
