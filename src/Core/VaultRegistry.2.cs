using System.Collections.Generic;

namespace PocketCart.Core;

/// <summary>
/// Finds the cart vault that owns a scene object. Static and global rather
/// than per-cart.
/// </summary>
internal static class VaultRegistry
{
    /// <summary>
    /// All maps are keyed by Unity instance IDs, which stay valid only while the objects live.
    /// </summary>
    private static readonly Dictionary<int, CartVault> ByScreen = new();
    private static readonly Dictionary<int, CartVault> Holders = new();
    private static readonly Dictionary<int, float> IntakeLocks = new();
    /// <summary>
    /// Indices only grow until Reset, so two live carts never share a yard slot.
    /// </summary>
    private static int _nextYardIndex;

    internal static void Register(CartVault vault, ValueScreen screen)
    {
        if (screen)
        {
            ByScreen[screen.GetInstanceID()] = vault;
        }
    }

    internal static void Unregister(CartVault vault)
    {
        // A vault may own several keys, so values are matched, not keys. Intake locks are left to
        // expire.
        RemoveValue(ByScreen, vault);
        RemoveValue(Holders, vault);
    }

    internal static CartVault FindByScreen(ValueScreen screen)
        => screen && ByScreen.TryGetValue(screen.GetInstanceID(), out var vault) ? vault : null;

    /// <summary>One yard slot per cart, handed out in spawn order.</summary>
    internal static int NextYardIndex() => _nextYardIndex++;

    /// <summary>Whether a body is already held by a vault.</summary>
    internal static bool IsHeld(PhysGrabObject item)
        => Holders.ContainsKey(item.GetInstanceID());

    internal static void MarkHeld(PhysGrabObject item, CartVault vault)
        => Holders[item.GetInstanceID()] = vault;

    internal static void ClearHeld(int itemKey) => Holders.Remove(itemKey);

    internal static bool IsIntakeLocked(PhysGrabObject item, float now)
    {
        var id = item.GetInstanceID();
        if (!IntakeLocks.TryGetValue(id, out var until))
        {
            return false;
        }
        if (now < until)
        {
            return true;
        }
        // Expired locks are dropped lazily here, on the first query after they lapse.
        IntakeLocks.Remove(id);
        return false;
    }

    internal static void LockIntake(PhysGrabObject item, float until)
        => IntakeLocks[item.GetInstanceID()] = until;

    internal static void Reset()
    {
        ByScreen.Clear();
        Holders.Clear();
        IntakeLocks.Clear();
        // Yard slots count from zero again, so slots are reused after a reset.
        _nextYardIndex = 0;
    }

    private static void RemoveValue(Dictionary<int, CartVault> map, CartVault vault)
    {
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        List<int> doomed = null;
        foreach (var pair in map)
        {
            if (ReferenceEquals(pair.Value, vault))
            {
                (doomed ??= new List<int>()).Add(pair.Key);
            }
        }
        if (doomed == null)
        {
            return;
        }
        foreach (var key in doomed)
        {
            map.Remove(key);
        }
    }
}
