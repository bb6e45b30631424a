using System.Collections.Generic;
using UnityEngine;

namespace PocketCart.Core
{
    // A cart or vehicle flung into a death pit comes back to the truck. The host
    // lists carts and vehicles on a slow poll, then every quarter second checks
    // whether each one is inside a death-pit trigger or directly under one.
    internal static class CartRescue
    {
        /// <summary>
        /// Seconds between pit checks, seconds between relisting, and how far above the object a
        /// pit is looked for.
        /// </summary>
        private const float CheckEvery = 0.25f, ListEvery = 3f, LookUp = 40f;

        // Steps aside when RepoLateJoin is loaded.
        internal static bool On => ModConfig.On && !Plugin.LateJoinLoaded &&
                                   ModConfig.RescueCarts.Value && HostCanMoveObjects();

        private static readonly List<PhysGrabObject> Watched = new List<PhysGrabObject>();
        private static float _nextCheck, _nextList;

        /// <summary>
        /// Carts count by the detector's cart flag, vehicles by their ItemVehicle component.
        /// </summary>
        internal static bool Protects(PhysGrabObjectImpactDetector impact) =>
            impact.isCart || impact.GetComponent<ItemVehicle>() != null;

        internal static bool Rescue(PhysGrabObject obj)
        {
            if (obj == null || obj.dead) return false;
            var v = obj.GetComponent<CartVault>();
            // Contents are left at extraction before the move is tried.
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
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + CheckEvery;
            // While off, the list is dropped and the relist timer cleared, so carts are listed at
            // once when rescue turns on again.
            if (!On) { Watched.Clear(); _nextList = 0f; return; }
            if (Time.unscaledTime >= _nextList)
            {
                // FindObjectsOfType costs real frame time, so the list refreshes slowly.
                _nextList = Time.unscaledTime + ListEvery;
                Watched.Clear();
                foreach (var c in Object.FindObjectsOfType<PhysGrabCart>()) Watch(c);
                foreach (var c in Object.FindObjectsOfType<ItemVehicle>()) Watch(c);
            }

            foreach (var obj in Watched)
            {
                // Destroyed, dead, unspawned and kinematic objects are skipped.
                if (obj == null || obj.dead || !obj.spawned || obj.rb == null || obj.rb.isKinematic) continue;
                if (InDeathPit(obj)) Rescue(obj);
            }
        }

        internal static bool HostCanMoveObjects()
        {
            try
            {
                // Any exception here means the host can't move objects, so rescue stays off.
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
            // Inside a pit trigger.
            Vector3 c = obj.centerPoint;
            // Only the Triggers layer is tested, and triggers are included.
            int layerMask = LayerMask.GetMask("Triggers");
            // A 0.3-unit sphere around the object's center.
            foreach (var col in Physics.OverlapSphere(c, 0.3f, layerMask, QueryTriggerInteraction.Collide))
                if (IsPit(col)) return true;

            // Or under one: cast upward, but refuse any pit with solid mesh between the
            // object and it, so a toss up past a pit does not count.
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
