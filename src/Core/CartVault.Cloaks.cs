/*
 * Every tenth of a second RefreshCloaks works out which items should be cloaked, collects them
 * into _wanted, and then matches _cloaked to that list. Each wanted item gets Cloak.Set true and
 * joins _cloaked. Entries that are no longer wanted, or whose object was destroyed, get Cloak.Set
 * false if they still exist and are then removed. When RunGate.IsHost is true, the wanted items
 * are the items held in _slots, and only while _inExtraction is set. Otherwise,
 * CollectHostPresented builds the list from scene bodies that the host holds kinematic inside the
 * bay. CloakedValue sums ValueOf over _cloaked, so it reflects the last refresh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PocketCart.Core;

internal sealed partial class CartVault : MonoBehaviour
{
    /// <summary>
    /// Reused by every refresh and cleared at its start, so it only holds the items picked by the
    /// latest pass.
    /// </summary>
    private readonly List<PhysGrabObject> _wanted = new();
    private const float CloakInterval = 0.1f;
    private float _nextCloak;

    private void RefreshCloaks(float now)
    {
        if (now < _nextCloak)
        {
            return;
        }
        // Throttle example: at now = 3.02 with _nextCloak = 3.0, the refresh runs and sets
        // _nextCloak to 3.12, so calls before then return at once.
        _nextCloak = now + CloakInterval;

        // Stored items presented in the cart during extraction are kept hidden.
        _wanted.Clear();
        if (RunGate.IsHost)
        {
            if (_inExtraction)
            {
                foreach (Slot slot in _slots)
                {
                    if (slot.Item)
                    {
                        _wanted.Add(slot.Item);
                    }
                }
            }
        }
        else
        {
            CollectHostPresented(_wanted);
        }

        foreach (PhysGrabObject item in _wanted)
        {
            // Cloak.Set runs on every wanted item each refresh, not only on items newly added to
            // _cloaked.
            Cloak.Set(item, true);
            if (!_cloaked.Contains(item))
            {
                _cloaked.Add(item);
            }
        }

        // Walking backwards lets RemoveAt drop an entry without skipping the one after it. A
        // destroyed item fails the Unity null test, so it is only removed from the list, with no
        // Cloak.Set call.
        for (int i = _cloaked.Count - 1; i >= 0; i--)
        {
            PhysGrabObject item = _cloaked[i];
            if (!item || !_wanted.Contains(item))
            {
                if (item)
                {
                    Cloak.Set(item, false);
                }
                _cloaked.RemoveAt(i);
            }
        }
    }

    /// <summary>Non-host twin of the host's Slots walk. Kinematic valuable sitting in
    /// this cart's bay is how the guest sees which items the host has moored inside.</summary>
    private void CollectHostPresented(List<PhysGrabObject> into)
    {
        var bodies = GameAccess.AllBodies();
        if (bodies == null)
        {
            return;
        }
        foreach (PhysGrabObject item in bodies)
        {
            if (!item || item == _cartBody)
            {
                continue;
            }
            // The money carrier's value arrives as the synced stored total instead.
            var tiny = item.GetComponent<TinyContent>();
            if (tiny && tiny.IsMoney)
            {
                continue;
            }
            // A null result from HostKinematic counts as not kinematic, so that body is skipped.
            if (!(GameAccess.HostKinematic(item) ?? false))
            {
                continue;
            }
            if (!InBay(item.midPoint))
            {
                continue;
            }
            if (!item.GetComponent<ValuableObject>() && !item.GetComponent<ItemValuableBox>() && !item.GetComponent<CosmeticWorldObject>())
            {
                continue;
            }
            into.Add(item);
        }
    }

    private bool InBay(Vector3 point)
    {
        Vector3 local = _bay.InverseTransformPoint(point);
        // The bay is a box reaching 0.55 either way from _bay's origin along each of its local
        // axes, so _bay's scale scales the box. For example, a point at local (0.5, 0.6, 0) is
        // outside it.
        return Mathf.Abs(local.x) <= 0.55f
            && Mathf.Abs(local.y) <= 0.55f
            && Mathf.Abs(local.z) <= 0.55f;
    }

    internal int CloakedValue()
    {
        int value = 0;
        foreach (PhysGrabObject item in _cloaked)
        {
            if (item)
            {
                value += ValueOf(item);
            }
        }
        return value;
    }
}
