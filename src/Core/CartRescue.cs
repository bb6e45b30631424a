using System.Collections.Generic;
using UnityEngine;

namespace PocketCart.Core
{
    // A cart or vehicle flung into a death pit comes back to the truck. The host
    // lists carts and vehicles on a slow poll, then every quarter second checks
    // whether each one is inside a death-pit trigger or directly under one.
    //
    // Keeps carts and vehicles out of death pits: on the host, every watched cart or
    // vehicle found inside a pit trigger (or above one with no solid level geometry in
    // between) is moved to the truck. Disabled with RepoLateJoin.
    internal static class CartRescue
    {
        /// <summary>
        /// Seconds between pit checks, seconds between relisting, and how far above the object a
        /// pit is looked for.
        /// Pit checks run at most four times a second; Tick is called every frame but returns early
        /// until this interval has passed.
        /// </summary>
        private const float CheckEvery = 0.25f, ListEvery = 3f, LookUp = 40f;

        // Steps aside when RepoLateJoin is loaded.
        // Checked on every tick and every impact, so changing the config or the game state
        // takes effect without a restart.
        internal static bool On => ModConfig.On && !Plugin.LateJoinLoaded &&
                                   ModConfig.RescueCarts.Value && HostCanMoveObjects();

        private static readonly List<PhysGrabObject> Watched = new List<PhysGrabObject>();
        private static float _nextCheck, _nextList;

        // Only the cart and the buggy are protected: other items are left to the game.
        /// <summary>
        /// Carts count by the detector's cart flag, vehicles by their ItemVehicle component.
        /// </summary>
        internal static bool Protects(PhysGrabObjectImpactDetector impact) =>
            impact.isCart || impact.GetComponent<ItemVehicle>() != null;

        // Leaves a vault's contents at the extraction, then moves the object to the truck.
        internal static bool Rescue(PhysGrabObject obj)
        {
            // Returning false lets the impact detector go on and destroy the object as the game
            // normally would.
            if (obj == null || obj.dead) return false;
            var v = obj.GetComponent<CartVault>();
            // Contents are left at extraction before the move is tried.
            // The vault is emptied at the extraction before the move, so its contents are not
            // carried along to the truck.
            if (v) v.LeaveContentsAtExtraction();
            if (!MoveToTruck(obj)) return false;
            Plugin.Log.LogInfo("[Rescued] " + obj.name + " -> truck");
            return true;
        }

        // Teleports to the truck's safety spawn point, optionally lifted; momentum is
        // cleared first.
        internal static bool MoveToTruck(PhysGrabObject obj, float height = 0f)
        {
            var spawn = TruckSafetySpawnPoint.instance;
            if (spawn == null || obj == null) return false;
            // Velocities are reset only on non-kinematic bodies.
            // Velocity is only written to non-kinematic bodies, so the object does not keep its
            // fall speed once it reaches the truck.
            if (obj.rb != null && !obj.rb.isKinematic)
            {
                obj.rb.velocity = Vector3.zero;
                obj.rb.angularVelocity = Vector3.zero;
            }
            obj.Teleport(spawn.transform.position + Vector3.up * height, spawn.transform.rotation);
            return true;
        }

        internal static void Tick()
        {
            // Unscaled time keeps the check rate independent of the game's time scale.
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + CheckEvery;
            // While off, the list is dropped and the relist timer cleared, so carts are listed at
            // once when rescue turns on again.
            // When rescue is off, the list is dropped and the re-scan timer zeroed, so the first
            // tick after it turns on builds a fresh list at once.
            if (!On) { Watched.Clear(); _nextList = 0f; return; }
            if (Time.unscaledTime >= _nextList)
            {
                // FindObjectsOfType costs real frame time, so the list refreshes slowly.
                _nextList = Time.unscaledTime + ListEvery;
                // The list is rebuilt from scratch every three seconds, so destroyed objects fall
                // out and carts or vehicles spawned mid-run are picked up.
                Watched.Clear();
                foreach (var c in Object.FindObjectsOfType<PhysGrabCart>()) Watch(c);
                foreach (var c in Object.FindObjectsOfType<ItemVehicle>()) Watch(c);
            }

            foreach (var obj in Watched)
            {
                // Destroyed, dead, unspawned and kinematic objects are skipped.
                // Kinematic or unspawned objects are skipped, as are dead ones, which Rescue would
                // refuse anyway.
                if (obj == null || obj.dead || !obj.spawned || obj.rb == null || obj.rb.isKinematic) continue;
                if (InDeathPit(obj)) Rescue(obj);
            }
        }

        // Host only, on a generated run level (not the menu or the shop) in the main game state.
        internal static bool HostCanMoveObjects()
        {
            try
            {
                // Any exception here means the host can't move objects, so rescue stays off.
                // Any exception while reading game state counts as not allowed, so rescue stays
                // off rather than acting on a half-loaded level.
                return RunManager.instance != null && !SemiFunc.MenuLevel() &&
                    !SemiFunc.RunIsShop() && SemiFunc.IsMasterClientOrSingleplayer() &&
                    LevelGenerator.Instance != null && LevelGenerator.Instance.Generated &&
                    GameDirector.instance != null &&
                    GameDirector.instance.currentState == GameDirector.gameState.Main;
            }
            catch { return false; }
        }

        private static void Watch(Component part)
        {
            var obj = part.GetComponent<PhysGrabObject>();   // carts and vehicles alike
            if (obj != null) Watched.Add(obj);
        }

        private static bool InDeathPit(PhysGrabObject obj)
        {
            // First a small trigger overlap at the object's centre; when that misses, a raycast
            // upwards through triggers finds a pit above, unless solid level geometry lies between.
            // Inside a pit trigger.
            Vector3 c = obj.centerPoint;
            // Only the Triggers layer is tested, and triggers are included.
            int layerMask = LayerMask.GetMask("Triggers");
            // A 0.3-unit sphere around the object's center.
            foreach (var col in Physics.OverlapSphere(c, 0.3f, layerMask, QueryTriggerInteraction.Collide))
                if (IsPit(col)) return true;

            // Or under one: cast upward, but refuse any pit with solid mesh between the
            // object and it, so a toss up past a pit does not count.
            // RaycastAll hits are unordered; each pit hit is checked on its own for solid geometry
            // in between, so any unblocked pit above counts.
            foreach (var hit in Physics.RaycastAll(c, Vector3.up, LookUp, layerMask, QueryTriggerInteraction.Collide))
            {
                if (!IsPit(hit.collider)) continue;
                // One pit above with no solid mesh in between is enough.
                if (!SolidAbove(obj, c, hit.distance)) return true;
            }
            return false;
        }

        private static bool IsPit(Collider c)
        {
            var h = c.GetComponentInParent<HurtCollider>();
            return h != null && h.deathPit;
        }

        // Default-layer mesh between the object and a pit trigger above it; the
        // object's own parts do not count.
        private static bool SolidAbove(PhysGrabObject self, Vector3 at, float distance)
        {
            foreach (var hit in Physics.RaycastAll(at, Vector3.up, distance,
                LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            {
                // Colliders under the object's own transform are not counted as solid.
                if (!hit.collider.transform.IsChildOf(self.transform)) return true;
            }
            return false;
        }
    }
}
