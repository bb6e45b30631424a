/*
 * Turns a cart's existing in-cart volume into a vault that the host fills and empties. On the
 * host, Update runs HostTick. HostTick drops destroyed slots, records the bay's pose while the
 * cart is docked, renews protection on parked items every half second and scans the in-cart
 * entries every tenth of a second. An item that stays a candidate across unbroken scans for the
 * settle time is admitted. Valuables and value boxes become value held by the ValueCarrier, while
 * cosmetics are replaced by a parked copy. LateUpdate places the parked bodies every frame, and
 * disabling or destroying the cart spills everything out.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace PocketCart.Core
{
    // Keeps one cart's loot inside the bay that is already part of the game's
    // cart model.
    internal sealed partial class CartVault : MonoBehaviour
    {
        /// <summary>
        /// A candidate must stay listed across scans for the settle time. With 0.1 and 0.25 it is
        /// first seen at 0, passes 0.1 and 0.2, and is admitted at the scan near 0.3.
        /// </summary>
        private const float IntakeScanInterval = 0.1f;
        private const float IntakeSettleSeconds = 0.25f;
        /// <summary>
        /// KeepParked is renewed every ShieldInterval and protects for ShieldSeconds. Because 1.5
        /// is longer than 0.5, protection does not run out between renewals while the host keeps
        /// ticking.
        /// </summary>
        private const float ShieldInterval = 0.5f;
        private const float ShieldSeconds = 1.5f;
        private const float SpillSpacing = 0.6f;
        private const float SpillLift = 0.5f;
        private const float SpillShieldSeconds = 5.0f;
        private const float SpillImpactMuteSeconds = 1.0f;
        private const float ReintakeLockSeconds = 2.5f;
        /// <summary>
        /// An enemy in the cart gets at most one kill attempt per this many seconds.
        /// </summary>
        private const float CrushRetrySeconds = 1.0f;

        /// <summary>
        /// One parked cosmetic: the live replacement body, its instance id, and the bay cell it
        /// occupies. The id is kept so the registry can still be cleared after the body is
        /// destroyed.
        /// </summary>
        private struct Slot
        {
            public PhysGrabObject Item;
            public int Key;
            public int Cell;
        }

        private static readonly int[] SpillCellOrder = { 4, 1, 3, 5, 7, 0, 2, 6, 8 };
        private int _storedValue;

        private readonly List<Slot> _slots = new List<Slot>();
        /// <summary>
        /// Maps an item's instance id to the time it was first seen in an unbroken run of scans. An
        /// id missing from a scan is dropped, so any break restarts that item's settle clock.
        /// </summary>
        private readonly Dictionary<int, float> _settleSince = new Dictionary<int, float>();
        /// <summary>
        /// Scratch set reused each scan. It makes an item listed twice count once, and it shows
        /// which settle entries are still alive.
        /// </summary>
        private readonly HashSet<int> _seenThisScan = new HashSet<int>();
        /// <summary>
        /// Collects stale keys first, because the dictionary cannot be changed while its keys are
        /// being enumerated.
        /// </summary>
        private readonly List<int> _settleStale = new List<int>();
        /// <summary>
        /// Maps an enemy's instance id to the earliest time it may be attacked again.
        /// </summary>
        private readonly Dictionary<int, float> _crushRetryAt = new Dictionary<int, float>();
        private readonly ValueCarrier _carrier = new ValueCarrier();
        private readonly PortableInventoryParking _inventoryParking = new PortableInventoryParking();
        private PhysGrabCart _cart;
        private PhysGrabObject _cartBody;
        private ItemEquippable _equip;
        private RoomVolumeCheck _cartRooms;
        private Transform _bay;
        private bool _ready;
        private bool _docked;
        private bool _inExtraction;
        /// <summary>
        /// Stays false until the bay pose has been recorded while docked; until then the live bay
        /// pose is used instead.
        /// </summary>
        private bool _hasDockedPose;
        private Vector3 _dockedCenter;
        private Quaternion _dockedRotation = Quaternion.identity;
        /// <summary>
        /// The last ModConfig.ActivationRevision seen. When the revision changes, settle and crush
        /// timers are cleared and a scan is forced at once.
        /// </summary>
        private int _intakeRevision = -1;
        private float _nextIntakeScan;
        private float _nextShield;
        private float _nextTotalsSync;

        private readonly List<PhysGrabObject> _cloaked = new List<PhysGrabObject>();

        /// <summary>
        /// 0 when the cart has no PhotonView.
        /// </summary>
        internal int ViewId { get; private set; }

        // Stored-value mirror.
        internal int StoredValue
        {
            get { return _storedValue; }
        }

        // Mirrors the host's stored value. Only the master client may set it;
        // single-player is unaffected.
        [PunRPC]
        private void PocketDimensionSyncStoredTotals(int count, int value, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            // Only the master client may set the stored totals.
            if (!SemiFunc.IsMultiplayer() || info.Sender == PhotonNetwork.MasterClient)
            {
                // Clamped at zero. The count argument is received, but only the value is kept.
                _storedValue = Mathf.Max(0, value);
            }
        }

        private void Start()
        {
            // Every component is looked up on the cart's own GameObject, once.
            _cart = GetComponent<PhysGrabCart>();
            _cartBody = GetComponent<PhysGrabObject>();
            _equip = GetComponent<ItemEquippable>();
            _cartRooms = GetComponent<RoomVolumeCheck>();
            // The prefab's own "In Cart" child serves as the bay.
            _bay = transform.Find("In Cart");
            var view = GetComponent<PhotonView>();
            ViewId = view ? view.ViewID : 0;

            // Without cart, body or bay the component removes itself. _ready stays false, so
            // Update, LateUpdate, OnDisable and OnDestroy do nothing.
            if (!_cart || !_cartBody || !_bay)
            {
                Plugin.Log.LogWarning("Cart '" + name + "' has no 'In Cart' volume, leaving it vanilla.");
                Destroy(this);
                return;
            }
            _ready = true;
            // Registers this vault together with the cart's value screen.
            VaultRegistry.Register(this, _cart.valueScreen);
        }

        private void Update()
        {
            // Frames outside a run level do nothing, not even the cloak refresh.
            if (!_ready || !RunGate.InRunLevel)
            {
                return;
            }
            float now = Time.time;
            // Only the host takes items in and tracks value, but RefreshCloaks runs on every
            // client.
            if (RunGate.IsHost)
            {
                HostTick(now);
            }
            RefreshCloaks(now);
        }

        private void LateUpdate()
        {
            if (!_ready || !RunGate.InRunLevel || !RunGate.IsHost)
            {
                return;
            }
            // Runs after every Update of the frame, so parked bodies follow the cart's pose once
            // other scripts have moved it.
            PresentInCart();
        }

        private void OnDisable()
        {
            if (_ready)
            {
                // Cloaks are lifted on every client first, so no item stays hidden after the vault
                // stops.
                UncloakAll();
                if (RunGate.IsHost && RunGate.Playing)
                {
                    // An equipped small cart keeps its contents parked.
                    if (_cart && _cart.isSmallCart && _equip && (_equip.IsEquipped() || GameAccess.InEquipTransition(_equip)))
                    {
                        PresentInCart();
                        return;
                    }
                    SpillAll("cart disabled");
                    _carrier.Detach();
                }
            }
        }

        private void OnDestroy()
        {
            if (_ready)
            {
                // Cleared first, so no later callback on this component spills or unregisters a
                // second time.
                _ready = false;
                UncloakAll();
                if (RunGate.IsHost && RunGate.Playing)
                {
                    // A cart that leaves the round empties itself.
                    SpillAll("cart destroyed");
                    _carrier.Detach();
                }
                // Runs on every client, not only the host.
                VaultRegistry.Unregister(this);
            }
        }

        private void HostTick(float now)
        {
            if (_intakeRevision != ModConfig.ActivationRevision)
            {
                // A new activation revision starts intake fresh: all settle and crush timers are
                // cleared and the next scan runs this tick.
                _intakeRevision = ModConfig.ActivationRevision;
                _settleSince.Clear();
                _crushRetryAt.Clear();
                _nextIntakeScan = now;
            }

            PruneMissing();
            // The docked pose saved here is what PresentInCart and SpillAll fall back to once the
            // cart is equipped.
            _docked = IsDocked();
            if (_docked)
            {
                _dockedCenter = _bay.position;
                _dockedRotation = _bay.rotation;
                _hasDockedPose = true;
            }
            // Extraction only counts while docked. An equipped cart inside an extraction room is
            // never emptied by LeaveContentsAtExtraction.
            _inExtraction = _docked && InExtraction();
            if (now >= _nextShield)
            {
                _nextShield = now + ShieldInterval;
                // Shield duration is longer than this interval, so each pass renews protection
                // before it runs out.
                foreach (var slot in _slots)
                {
                    if (slot.Item)
                    {
                        KeepParked(slot);
                    }
                }
            }
            if (now >= _nextIntakeScan)
            {
                _nextIntakeScan = now + IntakeScanInterval;
                if (_docked)
                {
                    ScanIntake(now);
                }
                else
                {
                    // Intake only runs while the cart is docked.
                    _settleSince.Clear();
                }
            }
            // The carrier is ticked before its value is copied, so the mirror reflects this
            // frame's additions.
            _carrier.Tick(_cart, now);
            _storedValue = _carrier.Value;
            // Every half second, other clients get the slot count and the stored value through the
            // RPC handled above.
            if (SemiFunc.IsMultiplayer() && now >= _nextTotalsSync)
            {
                _nextTotalsSync = now + 0.5f;
                GetComponent<PhotonView>().RPC("PocketDimensionSyncStoredTotals", RpcTarget.Others, _slots.Count, _storedValue);
            }
        }

        // ---- Per-client body update ---------------------------------------

        private static int ValueOf(PhysGrabObject item)
        {
            // Gives the same value Admit uses: a valuable's truncated dollar value, otherwise a
            // value box's CurrentValue truncated to int, otherwise 0.
            var valuable = item.GetComponent<ValuableObject>();
            if (valuable)
            {
                return GameAccess.DollarValue(valuable);
            }
            var box = item.GetComponent<ItemValuableBox>();
            return box ? (int)box.CurrentValue : 0;
        }

        private void UncloakAll()
        {
            // Destroyed items in the list are skipped, and the list is emptied either way.
            foreach (var item in _cloaked)
            {
                if (item)
                {
                    Cloak.Set(item, false);
                }
            }
            _cloaked.Clear();
        }

        // ---- Docking and intake ---------------------------------------------

        /// <summary>Docked: the cart is active, its body collides, and it is
        /// neither equipped nor in an equip transition.</summary>
        private bool IsDocked()
        {
            // An inactive cart counts as undocked. So does a body whose rigidbody has collisions
            // turned off; a missing rigidbody does not block docking.
            if (!_cart.isActiveAndEnabled)
            {
                return false;
            }
            var rb = _cartBody.rb;
            if (rb && !rb.detectCollisions)
            {
                return false;
            }
            // && binds tighter than ||. With no ItemEquippable the cart counts as docked;
            // otherwise it must be neither equipped nor in a transition.
            return !_equip || !_equip.IsEquipped() && !GameAccess.InEquipTransition(_equip);
        }

        private bool InExtraction()
        {
            if (!_cartRooms)
            {
                return false;
            }
            // True as soon as any current room is an extraction room. A missing room check or a
            // null room list gives false.
            var rooms = _cartRooms.CurrentRooms;
            if (rooms == null)
            {
                return false;
            }
            foreach (var room in rooms)
            {
                if (room && room.Extraction)
                {
                    return true;
                }
            }
            return false;
        }

        private void ScanIntake(float now)
        {
            // Turning the mod off clears the settle clocks, so switching it back on starts every
            // item's wait from zero.
            if (!ModConfig.On)
            {
                _settleSince.Clear();
                return;
            }

            _seenThisScan.Clear();
            var entries = GameAccess.CartEntries(_cart.physGrabInCart);
            if (entries != null)
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    var item = entries[i]?.physGrabObject;
                    // Crushing runs on each entry before the candidate test, so enemies are still
                    // killed while the carrier is committed.
                    if (ModConfig.KillEnemiesInCart.Value)
                    {
                        TryCrushEnemy(item, now);
                    }
                    if (_carrier.Committed || !IsIntakeCandidate(item, now))
                    {
                        continue;
                    }
                    int key = item.GetInstanceID();
                    // An item listed twice in one scan is counted once.
                    if (!_seenThisScan.Add(key))
                    {
                        continue;
                    }
                    // The first sighting stores the time, and a later scan admits the item once
                    // enough time has passed. Seen at 1.0, it is admitted at the scan at 1.3,
                    // because 0.3 ≥ 0.25.
                    if (!_settleSince.TryGetValue(key, out float since))
                    {
                        _settleSince[key] = now;
                    }
                    else if (now - since >= IntakeSettleSeconds)
                    {
                        Admit(item);
                    }
                }
            }
            // Settle entries whose items were not listed in this scan are removed, so a break in
            // sightings restarts the wait.
            _settleStale.Clear();
            foreach (var key in _settleSince.Keys)
            {
                if (!_seenThisScan.Contains(key))
                {
                    _settleStale.Add(key);
                }
            }
            foreach (var key in _settleStale)
            {
                _settleSince.Remove(key);
            }
        }

        // Kills an enemy lying in this cart, at most once per retry interval.

        private void TryCrushEnemy(PhysGrabObject item, float now)
        {
            if (!item)
            {
                return;
            }
            // The enemy is found through a parent EnemyRigidbody when there is one, otherwise
            // through any parent Enemy.
            var rigidbody = item.GetComponentInParent<EnemyRigidbody>();
            var enemy = rigidbody ? rigidbody.enemy : item.GetComponentInParent<Enemy>();
            if (!enemy)
            {
                return;
            }
            // Only enemies whose impact detector places them in this cart are killed.
            var detector = item.GetComponent<PhysGrabObjectImpactDetector>();
            if (!detector || !detector.inCart)
            {
                return;
            }
            if (GameAccess.CartOf(detector) != _cart)
            {
                return;
            }

            // The key is the enemy's id, so all bodies of one enemy share one cooldown.
            int enemyKey = enemy.GetInstanceID();
            if (_crushRetryAt.TryGetValue(enemyKey, out float retryAt) && now < retryAt)
            {
                return;
            }
            // The retry time is set before the kill, so a kill that throws still waits a full
            // interval before the next try.
            _crushRetryAt[enemyKey] = now + CrushRetrySeconds;

            try
            {
                GameAccess.KillEnemy(enemy);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not kill enemy '" + enemy.name + "' in cart " + ViewId + ": " + e.Message);
            }
        }

        private bool IsIntakeCandidate(PhysGrabObject item, float now)
        {
            // Rejects the cart's own body, items already stored as TinyContent, and dead,
            // unspawned or inactive items.
            if (!item || item == _cartBody)
            {
                return false;
            }
            if (item.GetComponent<TinyContent>() || item.dead || !item.spawned || !item.isActiveAndEnabled)
            {
                return false;
            }
            // `grabbed` alone is not a full hold check, so the grabbing players count too.
            bool held = item.grabbed;
            foreach (var grabber in item.playerGrabbing)
            {
                // Any grab reference counts as a player's hold.
                held = true;
                break;
            }
            if (held)
            {
                return false;
            }
            var rb = item.rb;
            // Kinematic bodies and bodies with no rigidbody are not taken in.
            if (!rb || rb.isKinematic)
            {
                return false;
            }
            // Items that any vault already holds, and items still under an intake lock, are
            // skipped.
            if (VaultRegistry.IsHeld(item) || VaultRegistry.IsIntakeLocked(item, now))
            {
                return false;
            }
            // The game's own in-cart flag decides which cart an item belongs to.
            var detector = item.GetComponent<PhysGrabObjectImpactDetector>();
            if (!detector || !detector.inCart)
            {
                return false;
            }
            // The detector has to name this cart, not just any cart.
            if (GameAccess.CartOf(detector) != _cart)
            {
                return false;
            }
            return IsSellable(item);
        }

        private static bool IsSellable(PhysGrabObject item)
        {
            var valuable = item.GetComponent<ValuableObject>();
            if (valuable)
            {
                // Valuables wait until their dollar value is set and no valuable box claims them.
                return GameAccess.DollarValueReady(valuable) && GameAccess.DollarValue(valuable) > 0 && !GameAccess.IsClaimedByValuableBox(item);
            }
            // A value box needs a positive value and must be Idle or Passive.
            var box = item.GetComponent<ItemValuableBox>();
            if (box)
            {
                if (box.CurrentValue <= 0f)
                {
                    return false;
                }
                return box.currentState == ItemValuableBox.State.Idle || box.currentState == ItemValuableBox.State.Passive;
            }
            // Anything that is neither valuable, box nor cosmetic is refused. A cosmetic is
            // refused while it is exploding.
            var cosmetic = item.GetComponent<CosmeticWorldObject>();
            return cosmetic && !GameAccess.IsExploding(cosmetic);
        }

        // ---- Taking possession ----------------------------------------------

        /// <summary>Valuables and value boxes are turned into stored value and
        /// destroyed; cosmetics are replaced by a fresh object parked in a free
        /// cell of the bay.</summary>
        private void Admit(PhysGrabObject item)
        {
            // If either check fails, the item and its settle entry are left as they are, so the
            // next scan tries again.
            if (!ModConfig.On)
            {
                return;
            }
            if (!TinyFactory.CanDestroy(item))
            {
                return;
            }

            // Non-cosmetic path: value is converted and the original is destroyed.
            if (!item.GetComponent<CosmeticWorldObject>())
            {
                float dollarValue = 0f;
                var valuable = item.GetComponent<ValuableObject>();
                if (valuable)
                {
                    dollarValue = GameAccess.DollarValue(valuable);
                }
                else
                {
                    var valueBox = item.GetComponent<ItemValuableBox>();
                    if (valueBox)
                    {
                        // Box value is truncated to int first, matching ValueOf.
                        dollarValue = (int)valueBox.CurrentValue;
                    }
                }
                if (dollarValue <= 0f)
                {
                    return;
                }
                // When the carrier refuses the value, the item stays in the cart and is retried
                // next scan.
                if (!_carrier.TryAdd(_cart, dollarValue, _bay.position))
                {
                    return;
                }
                // The item is destroyed only after the carrier has accepted its value.
                item.DestroyPhysGrabObject();
                _settleSince.Remove(item.GetInstanceID());
                return;
            }

            PhysGrabObject replacement;
            try
            {
                replacement = TinyFactory.Replace(item, ViewId, _bay.position);
            }
            catch (System.Exception e)
            {
                // Removing the settle entry makes the item wait a full settle period before the
                // next replacement attempt.
                _settleSince.Remove(item.GetInstanceID());
                Plugin.Log.LogWarning("Cannot recreate '" + item.name + "'; original retained: " + e.Message);
                return;
            }
            // A null replacement keeps the settle entry, so the next scan tries again.
            if (!replacement)
            {
                return;
            }
            // The slot takes the lowest free cell, so cells freed by destroyed items are reused.
            var slot = new Slot { Item = replacement, Key = replacement.GetInstanceID(), Cell = FreeCell() };
            _slots.Add(slot);
            // Marked as held so that no vault's intake picks up the replacement.
            VaultRegistry.MarkHeld(replacement, this);
            _settleSince.Remove(item.GetInstanceID());
            // Parked at once instead of waiting for the next shield pass.
            KeepParked(slot);
        }

        private void KeepParked(Slot slot)
        {
            var item = slot.Item;
            // Pins the body and hides it. It also makes the body indestructible and mutes its
            // impacts for ShieldSeconds, and tells the game it sits in this cart for the same
            // time.
            ParkedBody.Hold(item);
            Cloak.Set(item, true);
            Shield(item, ShieldSeconds, ShieldSeconds);
            GameAccess.HoldInCart(item.GetComponent<PhysGrabObjectImpactDetector>(), _cart, ShieldSeconds);
        }

        private void PresentInCart()
        {
            // Docked state is refreshed every frame, because LateUpdate can run without a HostTick
            // in between.
            _docked = IsDocked();
            if (_docked)
            {
                _dockedCenter = _bay.position;
                _dockedRotation = _bay.rotation;
                _hasDockedPose = true;
            }
            // Select decides whether parking is remote; Remote then tells whether the identity
            // rotation is used.
            bool remote = _inventoryParking.Select(_cart, _equip, _docked);
            // Docked, or never docked: the live bay position. Undocked after a docked pose was
            // saved: the last docked centre.
            Vector3 center = _docked || !_hasDockedPose ? _bay.position : _dockedCenter;
            var rotation = _inventoryParking.Remote ? Quaternion.identity : YawOnly(_docked ? _bay.rotation : _dockedRotation);
            foreach (var slot in _slots)
            {
                if (slot.Item)
                    PortableInventoryParking.Place(slot.Item, _inventoryParking.ItemCenter(slot.Cell, center), rotation, remote);
            }
            // The carrier's money body is placed at its own centre, next to the item cells.
            PortableInventoryParking.Place(_carrier.Body, _inventoryParking.MoneyCenter(center), rotation, remote);
        }

        private int FreeCell()
        {
            // Returns the lowest cell index no slot uses. With cells 0, 1 and 3 taken it returns
            // 2, and with no slots it returns 0.
            int cell = 0;
            while (true)
            {
                bool taken = false;
                foreach (var slot in _slots)
                {
                    if (slot.Cell == cell)
                    {
                        taken = true;
                        break;
                    }
                }
                if (!taken)
                {
                    break;
                }
                cell++;
            }
            return cell;
        }

        // ---- Leaving the cart -----------------------------------------------

        private void PruneMissing()
        {
            // Walks backwards so RemoveAt does not skip the entry that follows. The registry is
            // cleared by the stored key because the body is gone.
            for (int i = _slots.Count - 1; i >= 0; i--)
            {
                if (!_slots[i].Item)
                {
                    VaultRegistry.ClearHeld(_slots[i].Key);
                    _slots.RemoveAt(i);
                }
            }
        }

        /// <summary>Releases every parked item and the stored value, bringing
        /// remotely parked bodies back to the docked point first.</summary>
        private void SpillAll(string reason)
        {
            // Remotely parked bodies are first brought back to the last docked pose, or to the
            // live bay, before anything is released.
            if (_inventoryParking.Remote)
            {
                _inventoryParking.LeaveRemote();
                Vector3 center = _hasDockedPose ? _dockedCenter : _bay.position;
                Quaternion rotation = YawOnly(_hasDockedPose ? _dockedRotation : _bay.rotation);
                foreach (var slot in _slots)
                    PortableInventoryParking.Place(slot.Item, center, rotation, true);
                PortableInventoryParking.Place(_carrier.Body, center, rotation, true);
            }
            // Every slot leaves the registry, and live stored items have their TinyContent
            // detached.
            foreach (var slot in _slots)
            {
                VaultRegistry.ClearHeld(slot.Key);
                if (slot.Item)
                {
                    var tiny = slot.Item.GetComponent<TinyContent>();
                    if (tiny)
                    {
                        tiny.Detach();
                    }
                }
            }
            // Slots, settle clocks and the value mirror are reset, and the carrier is detached.
            _slots.Clear();
            _settleSince.Clear();
            _storedValue = 0;
            _carrier.Detach();
        }

        /// <summary>
        /// On the host, drops the stored items at the extraction point while the cart is in it.
        /// </summary>
        internal void LeaveContentsAtExtraction()
        {
            // Relies on _inExtraction as set by the last HostTick, which is only true while
            // docked.
            if (_ready && RunGate.IsHost && _inExtraction)
            {
                SpillAll("cart rescued from extraction");
            }
        }

        // ---- Carrying -------------------------------------------------------

        private static void Shield(PhysGrabObject item, float indestructibleSeconds, float impactMuteSeconds)
        {
            // Makes the item indestructible and mutes its impact detector, each for its own
            // duration; an item without a detector only gets the first.
            item.OverrideIndestructible(indestructibleSeconds);
            var detector = item.GetComponent<PhysGrabObjectImpactDetector>();
            if (detector)
            {
                detector.ImpactDisable(impactMuteSeconds);
            }
        }

        // ---- Geometry -------------------------------------------------------

        // Yaw only: the cart's own pitch and roll stay out of the parked pose.
        private static Vector3 PivotFor(PhysGrabObject item, Vector3 center, Quaternion rotation)
        {
            // Scales the mid-point offset by world scale, rotates it and subtracts it from the
            // centre. With offset (0, 0.5, 0), scale 2, identity rotation and centre (0, 1, 0),
            // the result is (0, 0, 0).
            Vector3 mid = Vector3.Scale(item.midPointOffset, item.transform.lossyScale);
            return center - (rotation * mid);
        }

        private static Quaternion YawOnly(Quaternion rotation)
        {
            // Pitch and roll are dropped and only the heading is kept.
            return Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
        }
    }
}
