/*
 * Binds game fields through Harmony's AccessTools once, and exposes them as small typed reads and
 * writes. Resolve binds three required fields and sets Ready; only when all three bind does it
 * bind the optional ones, each of which may stay null. Each accessor checks its own binding. A
 * missing optional field gives a fixed fallback: false, null, ready, or no write.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PocketCart.Core
{
    // The game's fields behind the accessors the mod reads every frame. Binding is
    // strict about the few access points everything else depends on, and
    // optional about the handful of exact conditions used only to choose not to
    // touch an item.
    //
    // All game member access goes here. Two kinds are bound once:
    //
    //   required - the mod cannot work without them. If one is missing, no patch is installed at all.
    //   optional - good to have. If one is missing, only that one check is skipped.
    internal static class GameAccess
    {
        // Bound once in Resolve and never rebound. The first three are required, and the rest may be
        // null when their field is missing.
        private static AccessTools.FieldRef<PhysGrabInCart, List<PhysGrabInCart.CartObject>> _cartEntries;
        private static AccessTools.FieldRef<PhysGrabObjectImpactDetector, PhysGrabCart> _detectorCart;
        private static AccessTools.FieldRef<ValuableObject, float> _dollarValue;
        private static AccessTools.FieldRef<ValuableObject, bool> _dollarValueReady;
        private static AccessTools.FieldRef<ItemEquippable, bool> _equipping;
        private static AccessTools.FieldRef<ItemEquippable, bool> _unequipping;
        private static AccessTools.FieldRef<CosmeticWorldObject, bool> _exploding;
        private static AccessTools.FieldRef<PhysGrabObjectImpactDetector, float> _inCartTimer;
        private static AccessTools.FieldRef<Enemy, EnemyHealth> _enemyHealth;
        private static AccessTools.FieldRef<EnemyHealth, int> _enemyHealthCurrent;
        private static AccessTools.FieldRef<EnemyHealth, bool> _enemyDead;
        private static AccessTools.FieldRef<PhysGrabObject, bool> _hostKinematic;
        private static AccessTools.FieldRef<RoundDirector, List<PhysGrabObject>> _allBodies;
        private static FieldInfo _boxClaims;

        internal static bool Ready { get; private set; }

        // Call this before PatchInstaller.InstallAll, since that method reads Ready. Optional members
        // are bound only after the required ones succeed.
        internal static void Resolve()
        {
            // Required members. Optional members are bound separately afterwards,
            // and the check each one serves is skipped when it is missing.
            try
            {
                // These three names must exist with exactly these types.
                _cartEntries = AccessTools.FieldRefAccess<PhysGrabInCart, List<PhysGrabInCart.CartObject>>("inCartObjects");
                _detectorCart = AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, PhysGrabCart>("currentCart");
                _dollarValue = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
                // FieldRefAccess can also fail by throwing, which the catch below handles. In either
                // case Ready ends up false.
                Ready = _cartEntries != null && _detectorCart != null && _dollarValue != null;
            }
            catch (Exception e)
            {
                // If any required binding throws, the mod gives up. Optional fields are never
                // bound.
                Ready = false;
                Plugin.Log.LogError("Required game fields could not be bound: " + e.Message);
            }
            if (!Ready)
            {
                // Returns before any optional binding, so every optional accessor stays null.
                Plugin.Log.LogError("Carts will stay vanilla - the game was probably updated.");
                return;
            }

            // Each optional binding fails on its own. One missing field logs a warning and leaves only
            // that accessor null.
            _dollarValueReady = Optional<ValuableObject, bool>("dollarValueSet");
            _equipping = Optional<ItemEquippable, bool>("isEquipping");
            _unequipping = Optional<ItemEquippable, bool>("isUnequipping");
            _exploding = Optional<CosmeticWorldObject, bool>("exploding");
            _inCartTimer = Optional<PhysGrabObjectImpactDetector, float>("timerInCart");
            _enemyHealth = Optional<Enemy, EnemyHealth>("Health");
            _enemyHealthCurrent = Optional<EnemyHealth, int>("healthCurrent");
            _enemyDead = Optional<EnemyHealth, bool>("dead");
            _hostKinematic = Optional<PhysGrabObject, bool>("isKinematic");
            _allBodies = Optional<RoundDirector, List<PhysGrabObject>>("physGrabObjects");

            // Optional as well: when it is missing, IsClaimedByValuableBox always answers false.
            _boxClaims = AccessTools.Field(typeof(ItemValuableBox), "claimedValuables");
        }

        // Kills an enemy. Returns true only when the death is final.
        // Deals more than both the current and the declared maximum health so the
        // hit always kills. Returns false when a field is missing or the enemy is
        // already dead.

        internal static bool KillEnemy(Enemy enemy)
        {
            // A missing optional health field means no enemy can be killed, so this returns false
            // instead of throwing.
            if (!enemy || _enemyHealth == null || _enemyHealthCurrent == null || _enemyDead == null)
            {
                return false;
            }
            var health = _enemyHealth(enemy);
            // A missing health component or one already marked dead is left alone.
            if (!health || _enemyDead(health))
            {
                return false;
            }

            int currentHealth = _enemyHealthCurrent(health);
            // Zero or negative current health is not hit again.
            if (currentHealth <= 0)
            {
                return false;
            }

            // The damage exceeds both the current and the maximum health. For example, with current 40
            // and maximum 100 the hit is 101, so no rounding or cap can leave the enemy alive.
            int amount = Math.Max(currentHealth, health.health) + 1;
            // Passes the computed amount to Hurt with an upward direction.
            health.Hurt(amount, Vector3.up);
            return true;
        }

        // ---- Reads --------------------------------------------------------------------------------

        internal static List<PhysGrabInCart.CartObject> CartEntries(PhysGrabInCart zone)
        {
            // A null zone gives null.
            return zone ? _cartEntries(zone) : null;
        }

        internal static PhysGrabCart CartOf(PhysGrabObjectImpactDetector detector)
        {
            // A null detector gives null.
            return detector ? _detectorCart(detector) : null;
        }

        // The float value is truncated, not rounded, so 99.9 becomes 99. A missing valuable counts as
        // 0.
        internal static int DollarValue(ValuableObject valuable)
        {
            return valuable ? (int)_dollarValue(valuable) : 0;
        }

        // When the flag field is missing, every value is treated as ready rather than blocking on it.
        internal static bool DollarValueReady(ValuableObject valuable)
        {
            return _dollarValueReady == null || _dollarValueReady(valuable);
        }

        internal static bool InEquipTransition(ItemEquippable equip)
        {
            // Either flag counts as a transition. A flag whose field is missing counts as false.
            return (_equipping != null && _equipping(equip)) || (_unequipping != null && _unequipping(equip));
        }

        // Marks the detector as sitting in the given cart and sets its in-cart timer to the given seconds.
        internal static void HoldInCart(PhysGrabObjectImpactDetector detector, PhysGrabCart cart, float seconds)
        {
            // The cart is not written here unless the timer can be written as well, so the detector is
            // never left half-marked.
            if (detector && _inCartTimer != null)
            {
                _detectorCart(detector) = cart;
                _inCartTimer(detector) = seconds;
            }
        }

        // null when the field layout is unknown.
        // A null result means the state is unknown, which is different from false.

        internal static bool? HostKinematic(PhysGrabObject body)
        {
            // Null for a null body as well as for a missing field.
            return _hostKinematic == null || !body ? null : _hostKinematic(body);
        }

        // ---- Round bodies -------------------------------------------------------------------------

        internal static List<PhysGrabObject> AllBodies()
        {
            // Null when there is no round director or the list field is missing.
            var director = RoundDirector.instance;
            return director && _allBodies != null ? _allBodies(director) : null;
        }

        // ---- Optional exact-condition access -------------------------------------------------------

        // An exploding cosmetic is never taken in.

        internal static bool IsExploding(CosmeticWorldObject cosmetic)
        {
            // A missing flag counts as not exploding, so the cosmetic can still be taken in.
            return _exploding != null && _exploding(cosmetic);
        }

        // A valuable claimed by a value box belongs to the box, not to this cart's vault.
        // True when a valuable box has marked this item as claimed.

        internal static bool IsClaimedByValuableBox(PhysGrabObject item)
        {
            if (_boxClaims == null)
            {
                return false;
            }
            try
            {
                // The field is read as static (null instance). Any other type, or a read that throws,
                // counts as not claimed.
                var claimed = _boxClaims.GetValue(null) as HashSet<PhysGrabObject>;
                // Checks membership in the claimed set.
                return claimed != null && claimed.Contains(item);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Binds an optional member, or returns null when it is missing.
        private static AccessTools.FieldRef<T, F> Optional<T, F>(string field) where T : class
        {
            try
            {
                // FieldRefAccess throws for a missing field; that throw is caught below.
                return AccessTools.FieldRefAccess<T, F>(field);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Optional field " + typeof(T).Name + "." + field + " not found, skipping that check: " + e.Message);
                return null;
            }
        }
    }
}
