/*
 * Swaps grabbed objects for tiny copies and spawns a value-carrying body for carts. Photon
 * instantiation postfixes feed Remember, which maps cleaned clone names to resource paths. Resolve
 * finds a prefab and path from that map, then from the ValuableDirector's lists, then from a
 * Valuables/ fallback. Replace records value, box state and health, spawns through Spawn, and
 * destroys the source only after the copy passes a cosmetic check. ValueCarrier keeps one such
 * body and adds value to it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PocketCart.Core;

internal static class TinyFactory
{
    private static readonly Dictionary<string, string> Paths = new();

    /// <summary>
    /// prefabName is the path given to Instantiate, keyed by clean name, so a clone "Crate(Clone)"
    /// from path "Valuables/Crate" records Crate → Valuables/Crate; later spawns of the same name
    /// overwrite it.
    /// </summary>
    internal static void Remember(string prefabName, GameObject __result)
    {
        if (__result)
        {
            Paths[Clean(__result.name)] = prefabName;
        }
    }

    private static string Clean(string name) => name.Replace("(Clone)", "").Trim();

    /// <summary>
    /// Accepts any object exposing Prefab and ResourcePath properties and succeeds only when the
    /// prefab's clean name equals name and the path is non-empty; out values may be partly filled
    /// on failure.
    /// </summary>
    private static bool Match(object reference, string name, out GameObject prefab, out string path)
    {
        prefab = null;
        path = null;
        if (reference == null)
        {
            return false;
        }

        var type = reference.GetType();
        var prefabProperty = type.GetProperty("Prefab");
        var pathProperty = type.GetProperty("ResourcePath");
        if (prefabProperty == null || pathProperty == null)
        {
            return false;
        }

        prefab = prefabProperty.GetValue(reference) as GameObject;
        if (!prefab || Clean(prefab.name) != name)
        {
            return false;
        }

        path = pathProperty.GetValue(reference) as string;
        return !string.IsNullOrEmpty(path);
    }

    private static readonly HashSet<string> Warned = new();

    // Multiplayer bodies must come from stable room/resource paths.
    private static bool Resolve(PhysGrabObject source, out GameObject prefab, out string path)
    {
        var name = Clean(source.name);
        prefab = null;
        if (Paths.TryGetValue(name, out path))
        {
            // The pool's private ResourceCache is tried before Resources.Load; in multiplayer the
            // path alone counts as success because InstantiateRoomObject works from a path.
            var cache = AccessTools.Field(PhotonNetwork.PrefabPool.GetType(), "ResourceCache")?.GetValue(PhotonNetwork.PrefabPool) as IDictionary;
            if (cache != null && cache.Contains(path))
            {
                prefab = cache[path] as GameObject;
            }

            if (!prefab)
            {
                prefab = Resources.Load<GameObject>(path);
            }

            if (SemiFunc.IsMultiplayer() || prefab)
            {
                return true;
            }
        }

        var director = ValuableDirector.instance;
        if (director)
        {
            // Scans every instance field of the director that holds a list, testing each entry and
            // then its private prefab field; the first match in field order wins.
            foreach (var field in typeof(ValuableDirector).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.GetValue(director) is not IList entries)
                {
                    continue;
                }

                foreach (var entry in entries)
                {
                    if (Match(entry, name, out prefab, out path) ||
                        Match(entry == null ? null : AccessTools.Field(entry.GetType(), "prefab")?.GetValue(entry), name, out prefab, out path))
                    {
                        return true;
                    }
                }
            }
        }

        // Last resort: success only if Resources.Load finds the name under Valuables/, and this
        // resets whatever Match left in prefab and path.
        path = "Valuables/" + name;
        prefab = Resources.Load<GameObject>(path);
        return prefab;
    }

    internal static PhysGrabObject Replace(PhysGrabObject source, int cartId, Vector3 center)
    {
        if (!Resolve(source, out var prefab, out var path))
        {
            if (Warned.Add(source.name))
            {
                Plugin.Log.LogWarning("Prefab path not found; original retained: " + source.name);
            }

            return null;
        }

        var valuable = source.GetComponent<ValuableObject>();
        var box = source.GetComponent<ItemValuableBox>();
        var notValuable = source.GetComponent<NotValuableObject>();
        // A valuable's current value is preferred to a box's value; objects with neither carry 0,
        // and missing health is passed as -1.
        var value = valuable ? TinyContent.Current(valuable) : box ? box.CurrentValue : 0f;
        var hp = notValuable ? (int)AccessTools.Field(typeof(NotValuableObject), "healthCurrent").GetValue(notValuable) : -1;
        var scale = source.transform.localScale * TinyContent.Factor;
        var replacement = Spawn(prefab, path, center, scale, cartId, false, value, box ? (int)box.currentState : 0, hp);
        if (!replacement)
        {
            return null;
        }

        var cosmetic = replacement.GetComponent<CosmeticWorldObject>();
        var sourceCosmetic = source.GetComponent<CosmeticWorldObject>();
        // Rejects the copy when only one side has a cosmetic component, or when both do with
        // different rarity; the copy is removed and the source stays, because the source is
        // destroyed only after this check.
        if (!cosmetic != !sourceCosmetic || cosmetic && cosmetic.rarity != sourceCosmetic.rarity)
        {
            replacement.DestroyPhysGrabObject();
            throw new InvalidOperationException("Cosmetic prefab type/rarity mismatch: " + path);
        }

        source.DestroyPhysGrabObject();
        return replacement;
    }

    internal static bool CanDestroy(PhysGrabObject source)
    {
        // Only the master client or a single player may replace; in multiplayer the source also
        // needs a non-zero view id.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return false;
        }

        var view = source.GetComponent<PhotonView>();
        return !SemiFunc.IsMultiplayer() || (view && view.ViewID != 0);
    }

    internal static PhysGrabObject Spawn(GameObject prefab, string path, Vector3 center, Vector3 scale, int cartId, bool display, float value, int state = 0, int hp = -1)
    {
        // In multiplayer this array travels with the room object, so every client's Awake hook can
        // rebuild TinyContent; single player instantiates the prefab directly and passes the array
        // to Setup below.
        var data = new object[] { scale.x, scale.y, scale.z, TinyContent.Marker, cartId, display, value, state, hp };
        var result = SemiFunc.IsMultiplayer()
            ? PhotonNetwork.InstantiateRoomObject(path, center, Quaternion.identity, 0, data)
            : UnityEngine.Object.Instantiate(prefab, center, Quaternion.identity);
        if (!result)
        {
            return null;
        }

        var body = result.GetComponent<PhysGrabObject>();
        if (!body)
        {
            if (SemiFunc.IsMultiplayer())
            {
                PhotonNetwork.Destroy(result);
            }
            else
            {
                UnityEngine.Object.Destroy(result);
            }

            throw new InvalidOperationException("Prefab has no PhysGrabObject: " + path);
        }

        // Skips Setup when the Awake hook has already attached TinyContent from the same
        // instantiation data.
        if (!result.GetComponent<TinyContent>())
        {
            result.AddComponent<TinyContent>().Setup(data);
        }

        return body;
    }
}

/// <summary>
/// Tracks one tiny body holding an accumulated value; the total lives in the body's ValuableObject,
/// not in this class.
/// </summary>
internal sealed class ValueCarrier
{
    private PhysGrabObject _body;
    private float _nextSync;
    private float _retryAt;

    internal PhysGrabObject Body => _body;
    internal int Value => _body ? (int)TinyContent.Current(_body.GetComponent<ValuableObject>()) : 0;
    internal bool Committed => _body && AccessTools.FieldRefAccess<ValuableObject, bool>("committedToExtraction")(_body.GetComponent<ValuableObject>());

    internal bool TryAdd(PhysGrabCart cart, float added, Vector3 center)
    {
        if (!ModConfig.On || Committed)
        {
            return false;
        }

        // Rejects non-positive additions and totals above int.MaxValue, which the int-cast Value
        // could not hold; for example, 1,000 current plus 250 added gives 1,250.
        var next = (_body ? TinyContent.Current(_body.GetComponent<ValuableObject>()) : 0f) + added;
        if (added <= 0f || float.IsNaN(next) || float.IsInfinity(next) || next > int.MaxValue)
        {
            return false;
        }

        if (!_body)
        {
            if (Time.time < _retryAt)
            {
                return false;
            }

            // Spawn attempts are limited to one per two seconds, and the timer is set before the
            // attempt so a failure also waits.
            _retryAt = Time.time + 2f;
            var prefab = AssetManager.instance ? AssetManager.instance.surplusValuableSmall : null;
            if (!prefab)
            {
                return false;
            }

            try
            {
                var view = cart.GetComponent<PhotonView>();
                // The cart's view id fills the cart slot (0 without a view); display is true and
                // the starting value is the whole new total.
                _body = TinyFactory.Spawn(prefab, "Valuables/" + prefab.name, center, prefab.transform.localScale * TinyContent.Factor, view ? view.ViewID : 0, true, next);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Value carrier spawn failed: " + exception.Message);
            }
        }

        if (!_body)
        {
            return false;
        }

        Send(next);
        return true;
    }

    internal void Tick(PhysGrabCart cart, float now)
    {
        if (!_body)
        {
            return;
        }

        GameAccess.HoldInCart(_body.GetComponent<PhysGrabObjectImpactDetector>(), cart, 1.5f);
        // The value is resent unchanged once the one-second window set by Send has passed, keeping
        // other clients in step.
        if (now >= _nextSync)
        {
            Send(TinyContent.Current(_body.GetComponent<ValuableObject>()));
        }
    }

    private void Send(float value)
    {
        _body.GetComponent<TinyContent>().SetValue(value);
        var view = _body.GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && view)
        {
            view.RPC("DollarValueSetRPC", RpcTarget.Others, value);
        }

        _nextSync = Time.time + 1f;
    }

    internal void Place(Vector3 position, Quaternion rotation)
    {
        if (!_body)
        {
            return;
        }

        _body.transform.SetPositionAndRotation(position, rotation);
        // Moves the rigidbody as well, so the next physics step does not pull the transform back.
        if (_body.rb)
        {
            _body.rb.position = position;
            _body.rb.rotation = rotation;
        }
    }

    internal void Detach()
    {
        if (_body)
        {
            // Stops the host-side parking before forgetting the body; a later TryAdd then spawns a
            // new carrier.
            _body.GetComponent<TinyContent>().Detach();
        }

        _body = null;
    }
}
