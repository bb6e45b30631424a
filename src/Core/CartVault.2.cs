using System;
using UnityEngine;

namespace PocketCart.Core;

internal sealed class CartVault : MonoBehaviour
{
    private const float IntakeScanInterval = 0.1f;
    private const float IntakeSettleSeconds = 0.25f;
    private const float ShieldInterval = 0.5f;
    private const float ShieldSeconds = 1.5f;
    private const float YardDriftSqr = 0.25f;
    private const float YardLift = 0.05f;
    private const float SpillSpacing = 0.6f;
    private const float SpillLift = 0.5f;
    private const float SpillShieldSeconds = 5f;
    private const float SpillImpactMuteSeconds = 1f;
    private const float ReintakeLockSeconds = 2.5f;
    private const float CrushRetrySeconds = 1f;

    private static readonly int[] SpillCellOrder = { 4, 1, 3, 5, 7, 0, 2, 6, 8 };

    private readonly System.Collections.Generic.List<Slot> _slots = new();
    private readonly System.Collections.Generic.Dictionary<int, float> _settleSince = new();
    private readonly System.Collections.Generic.HashSet<int> _seenThisScan = new();
    private readonly System.Collections.Generic.List<int> _settleStale = new();
    private readonly System.Collections.Generic.Dictionary<int, float> _crushRetryAt = new();
    private readonly ValueCarrier _carrier = new();
    private int _yardIndex = -1;
    private int _legacyStoredValue;
    private Quaternion _dockedRotation = Quaternion.identity;

    private PhysGrabCart _cart;
    private PhysGrabObject _cartBody;
    private ItemEquippable _equip;
    private RoomVolumeCheck _cartRooms;
    private Transform _bay;
    private bool _ready;
    private bool _docked;
    private bool _inExtraction;
    private bool _hasDockedPose;
    private Vector3 _dockedCenter;
    private float _nextIntakeScan;
    private float _nextShield;

    private struct Slot
    {
        public PhysGrabObject Item;
        public int Key;
        public int Cell;
    }

    internal int ViewId { get; private set; }

    internal int LegacyStoredValue => _legacyStoredValue;

    [global::Photon.Pun.PunRPC]
    private void PocketDimensionSyncStoredTotals(int count, int value, global::Photon.Pun.PhotonMessageInfo info = default)
    {
        // Only the master client may set the stored totals.
        if (SemiFunc.IsMultiplayer() && info.Sender != global::Photon.Pun.PhotonNetwork.MasterClient)
        {
            return;
        }

        _legacyStoredValue = Mathf.Max(0, value);
    }

    private void Start()
    {
        _cart = GetComponent<PhysGrabCart>();
        _cartBody = GetComponent<PhysGrabObject>();
        _equip = GetComponent<ItemEquippable>();
        _cartRooms = GetComponent<RoomVolumeCheck>();

        // The prefab's own "In Cart" child serves as the bay.
        _bay = transform.Find("In Cart");

        var view = GetComponent<global::Photon.Pun.PhotonView>();
        ViewId = view ? view.ViewID : 0;

        if (!_cart || !_cartBody || !_bay)
        {
            Plugin.Log.LogWarning($"Cart '{name}' has no 'In Cart' volume, leaving it vanilla.");
            Destroy(this);
            return;
        }

        _ready = true;
        VaultRegistry.Register(this, _cart.valueScreen);
    }

    private void Update()
    {
        if (!_ready || !RunGate.InRunLevel)
        {
            return;
        }

        float now = Time.time;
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

        if (_inExtraction && _slots.Count > 0)
        {
            PresentInCart();
        }

        if (!_carrier.Body)
        {
            return;
        }

        if (_docked && !_inExtraction && _slots.Count > 0 && _carrier.IsReady(Time.time))
        {
            Quaternion rotation = YawOnly(_bay.rotation);
            _carrier.Place(PivotFor(_carrier.Body, _bay.position, rotation), rotation);
        }
        else
        {
            _carrier.Place(VaultYard.CarrierPark(YardIndex()), Quaternion.identity);
        }
    }

    private void OnDisable()
    {
        if (!_ready)
        {
            return;
        }

        UncloakAll();

        if (!RunGate.IsHost || !RunGate.Playing)
        {
            return;
        }

        SpillAll("cart disabled");
        _carrier.Destroy();
    }

    private void OnDestroy()
    {
        if (!_ready)
        {
            return;
        }

        _ready = false;
        UncloakAll();

        if (RunGate.IsHost && RunGate.Playing)
        {
            SpillAll("cart destroyed");
            _carrier.Destroy();
        }

        VaultRegistry.Unregister(this);
    }

    private void HostTick(float now)
    {
        PruneMissing();

        _docked = IsDocked();
        if (_docked)
        {
            _dockedCenter = _bay.position;
            _dockedRotation = _bay.rotation;
            _hasDockedPose = true;
        }

        bool wasInExtraction = _inExtraction;
        _inExtraction = _docked && InExtraction();

        if (wasInExtraction && !_inExtraction)
        {
            // The cart left the extraction point, so the contents go back to the yard.
            foreach (Slot slot in _slots)
            {
                if (slot.Item)
                {
                    slot.Item.Teleport(YardPivot(slot), Quaternion.identity);
                }
            }
        }

        if (_slots.Count > 0 && now >= _nextShield)
        {
            _nextShield = now + ShieldInterval;
            foreach (Slot slot in _slots)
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

        int extractValue = _inExtraction ? 0 : StoredValue();
        _carrier.Tick(_cart, extractValue, VaultYard.CarrierPark(YardIndex()), now);
    }

    private readonly System.Collections.Generic.List<PhysGrabObject> _cloaked = new();
    private readonly System.Collections.Generic.List<PhysGrabObject> _wanted = new();
    private const float CloakInterval = 0.1f;
    private float _nextCloak;

    private void RefreshCloaks(float now)
    {
        if (now < _nextCloak)
        {
            return;
        }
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
            Cloak.Set(item, true);
            if (!_cloaked.Contains(item))
            {
                _cloaked.Add(item);
            }
        }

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
    private void CollectHostPresented(System.Collections.Generic.List<PhysGrabObject> into)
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

    private static int ValueOf(PhysGrabObject item)
    {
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
        foreach (PhysGrabObject item in _cloaked)
        {
            if (item)
            {
                Cloak.Set(item, false);
            }
        }
        _cloaked.Clear();
    }

    // - Docking -

    private bool IsDocked()
    {
        // Docked means the cart is active, its collider is live, and it is neither
        // equipped nor between equip and unequip.
        if (!_cart.isActiveAndEnabled)
        {
            return false;
        }

        Rigidbody rb = _cartBody.rb;
        if (rb && !rb.detectCollisions)
        {
            return false;
        }

        if (_equip)
        {
            if (_equip.IsEquipped() || GameAccess.InEquipTransition(_equip))
            {
                return false;
            }
        }

        return true;
    }

    private bool InExtraction()
    {
        if (!_cartRooms || _cartRooms.CurrentRooms == null)
        {
            return false;
        }

        foreach (RoomVolume volume in _cartRooms.CurrentRooms)
        {
            if (volume && volume.Extraction)
            {
                return true;
            }
        }

        return false;
    }

    // - Contents -

    private int StoredValue()
    {
        int value = 0;
        foreach (Slot slot in _slots)
        {
            if (slot.Item)
            {
                value += ValueOf(slot.Item);
            }
        }
        return value;
    }

    private int YardIndex()
    {
        if (_yardIndex < 0)
        {
            _yardIndex = VaultRegistry.NextYardIndex();
        }
        return _yardIndex;
    }

    // - Intake -

    private void ScanIntake(float now)
    {
        _seenThisScan.Clear();

        var entries = GameAccess.CartEntries(_cart.physGrabInCart);
        if (entries != null)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                PhysGrabObject item = entries[i]?.physGrabObject;

                if (ModConfig.KillEnemiesInCart.Value)
                {
                    TryCrushEnemy(item, now);
                }

                if (_inExtraction || !IsIntakeCandidate(item, now))
                {
                    continue;
                }

                int key = item.GetInstanceID();
                if (!_seenThisScan.Add(key))
                {
                    continue;
                }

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

        _settleStale.Clear();
        foreach (int key in _settleSince.Keys)
        {
            if (!_seenThisScan.Contains(key))
            {
                _settleStale.Add(key);
            }
        }
        foreach (int key in _settleStale)
        {
            _settleSince.Remove(key);
        }
    }

    private void TryCrushEnemy(PhysGrabObject item, float now)
    {
        if (!item)
        {
            return;
        }
        EnemyRigidbody enemyRigidbody = item.GetComponentInParent<EnemyRigidbody>();
        Enemy enemy = enemyRigidbody ? enemyRigidbody.enemy : item.GetComponentInParent<Enemy>();
        if (!enemy)
        {
            return;
        }

        // Only enemies whose impact detector places them in this cart are killed.
        PhysGrabObjectImpactDetector detector = item.GetComponent<PhysGrabObjectImpactDetector>();
        if (!detector || !detector.inCart || GameAccess.CartOf(detector) != _cart)
        {
            return;
        }

        int id = enemy.GetInstanceID();
        if (_crushRetryAt.TryGetValue(id, out float retryAt) && now < retryAt)
        {
            return;
        }
        _crushRetryAt[id] = now + CrushRetrySeconds;

        try
        {
            GameAccess.KillEnemy(enemy);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not kill enemy '{enemy.name}' in cart {ViewId}: {e.Message}");
        }
    }

    private bool IsIntakeCandidate(PhysGrabObject item, float now)
    {
        if (!item || item == _cartBody || item.dead || !item.spawned || !item.isActiveAndEnabled)
        {
            return false;
        }

        // `grabbed` alone is not a full hold check, so the grabbing players count too.
        if (item.grabbed || item.playerGrabbing.Count > 0)
        {
            return false;
        }

        Rigidbody rb = item.rb;
        if (!rb || rb.isKinematic)
        {
            return false;
        }

        if (VaultRegistry.IsHeld(item) || VaultRegistry.IsIntakeLocked(item, now))
        {
            return false;
        }

        // The game's own in-cart flag decides which cart an item belongs to.
        var detector = item.GetComponent<PhysGrabObjectImpactDetector>();
        if (!detector || !detector.inCart || GameAccess.CartOf(detector) != _cart)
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
            return GameAccess.DollarValueReady(valuable) && !GameAccess.IsClaimedByValuableBox(item);
        }

        var box = item.GetComponent<ItemValuableBox>();
        if (box)
        {
            return box.currentState == ItemValuableBox.State.Idle || box.currentState == ItemValuableBox.State.Closed;
        }

        var cosmetic = item.GetComponent<CosmeticWorldObject>();
        return cosmetic && !GameAccess.IsExploding(cosmetic);
    }

    private void Admit(PhysGrabObject item)
    {
        VaultYard.EnsureFloor();

        ParkedBody.Hold(item);

        var slot = new Slot
        {
            Item = item,
            Key = item.GetInstanceID(),
            Cell = FreeCell(),
        };
        _slots.Add(slot);
        VaultRegistry.MarkHeld(item, this);
        _settleSince.Remove(slot.Key);

        item.Teleport(YardPivot(slot), Quaternion.identity);
        Shield(item, ShieldSeconds, ShieldSeconds);

        GameAccess.HoldInCart(item.GetComponent<PhysGrabObjectImpactDetector>(), _cart, ShieldSeconds);

        ShrinkBridge.Shrink(item);
    }

    private void KeepParked(Slot slot)
    {
        PhysGrabObject item = slot.Item;
        Shield(item, ShieldSeconds, ShieldSeconds);
        GameAccess.HoldInCart(item.GetComponent<PhysGrabObjectImpactDetector>(), _cart, ShieldSeconds);

        if (_inExtraction)
        {
            return;
        }

        Vector3 expected = YardPivot(slot);
        if ((item.transform.position - expected).sqrMagnitude > YardDriftSqr)
        {
            item.Teleport(expected, Quaternion.identity);
        }
    }

    private void PresentInCart()
    {
        Vector3 center = _bay.position;
        Quaternion rotation = YawOnly(_bay.rotation);

        foreach (Slot slot in _slots)
        {
            PhysGrabObject item = slot.Item;
            if (!item)
            {
                continue;
            }

            Cloak.Set(item, true);
            if (!_cloaked.Contains(item))
            {
                _cloaked.Add(item);
            }

            Rigidbody rb = item.rb;
            Vector3 pivot = PivotFor(item, center, rotation);

            Transform tr = item.transform;
            if ((tr.position - pivot).sqrMagnitude < 1e-6f && Quaternion.Angle(tr.rotation, rotation) < YardLift)
            {
                continue;
            }

            tr.SetPositionAndRotation(pivot, rotation);
            if (rb)
            {
                rb.position = pivot;
                rb.rotation = rotation;
            }
        }
    }

    private int FreeCell()
    {
        int cell = 0;
        while (true)
        {
            bool taken = false;
            foreach (Slot slot in _slots)
            {
                if (slot.Cell == cell)
                {
                    taken = true;
                    break;
                }
            }
            if (!taken)
            {
                return cell;
            }
            cell++;
        }
    }

    private Vector3 YardPivot(Slot slot)
    {
        Vector3 floor = VaultYard.CellFloor(YardIndex(), slot.Cell);
        float halfHeight = slot.Item.boundingBox.y * 0.5f;
        return PivotFor(slot.Item, floor + Vector3.up * (halfHeight + YardLift), Quaternion.identity);
    }

    private void PruneMissing()
    {
        for (int i = _slots.Count - 1; i >= 0; i--)
        {
            if (!_slots[i].Item)
            {
                VaultRegistry.ClearHeld(_slots[i].Key);
                _slots.RemoveAt(i);
            }
        }
    }

    // - Spilling -

    private void SpillAll(string reason)
    {
        try
        {
            PruneMissing();
            if (_slots.Count == 0)
            {
                return;
            }

            ResolveSpillOrigin(out Vector3 origin, out Quaternion facing);
            float now = Time.time;
            int spilled = 0;

            foreach (Slot slot in _slots)
            {
                VaultRegistry.ClearHeld(slot.Key);

                PhysGrabObject item = slot.Item;
                if (!item)
                {
                    continue;
                }

                VaultRegistry.LockIntake(item, now + ReintakeLockSeconds);

                ParkedBody.Free(item);
                ShrinkBridge.Restore(item);

                Vector3 center = origin + facing * SpillOffset(spilled);
                item.Teleport(PivotFor(item, center, facing), facing);
                Shield(item, SpillShieldSeconds, SpillImpactMuteSeconds);
                spilled++;
            }

            _slots.Clear();
            _settleSince.Clear();
            Plugin.Log.LogInfo($"Cart {ViewId}: spilled {spilled} stored item(s) ({reason}).");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Cart {ViewId}: failed to spill stored items ({reason}): {e.Message}");
        }
    }

    /// <summary>
    /// On the host, drops the stored items at the extraction point while the cart is in it.
    /// </summary>
    internal void LeaveContentsAtExtraction()
    {
        if (!_ready || !RunGate.IsHost || !_inExtraction)
        {
            return;
        }

        SpillAll("cart rescued from the extraction point");
        UncloakAll();
    }

    private void ResolveSpillOrigin(out Vector3 origin, out Quaternion facing)
    {
        if (_hasDockedPose)
        {
            origin = _dockedCenter;
            facing = YawOnly(_dockedRotation);
            return;
        }

        TruckSafetySpawnPoint truck = TruckSafetySpawnPoint.instance;
        if (truck)
        {
            origin = truck.transform.position;
            facing = YawOnly(truck.transform.rotation);
            return;
        }

        origin = transform.position;
        facing = Quaternion.identity;
    }

    private static void Shield(PhysGrabObject item, float indestructibleSeconds, float impactMuteSeconds)
    {
        item.OverrideIndestructible(indestructibleSeconds);
        var detector = item.GetComponent<PhysGrabObjectImpactDetector>();
        if (detector)
        {
            detector.ImpactDisable(impactMuteSeconds);
        }
    }

    private static Vector3 PivotFor(PhysGrabObject item, Vector3 center, Quaternion rotation)
    {
        Vector3 offset = Vector3.Scale(item.midPointOffset, item.transform.lossyScale);
        return center - rotation * offset;
    }

    private static Vector3 SpillOffset(int index)
    {
        int ring = index / SpillCellOrder.Length;
        int cell = SpillCellOrder[index % SpillCellOrder.Length];
        float x = ((cell % 3) - 1) * SpillSpacing;
        float z = ((cell / 3) - 1) * SpillSpacing;
        return new Vector3(x, SpillLift + ring * SpillSpacing, z);
    }

    private static Quaternion YawOnly(Quaternion rotation)
    {
        return Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
    }
}

internal sealed class Cloak : MonoBehaviour
{
    private const float RescanInterval = 2f;

    private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Renderer, bool>> _renderers = new();
    private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Light, bool>> _lights = new();
    private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Collider, bool>> _colliders = new();
    private readonly System.Collections.Generic.HashSet<int> _recorded = new();
    private float _nextRescan;

    internal bool On { get; private set; }

    /// <summary>
    /// Hides or shows an item's renderers, lights and colliders, restoring their
    /// recorded states when shown again.
    /// </summary>
    internal static void Set(PhysGrabObject item, bool hidden)
    {
        Cloak cloak = item.GetComponent<Cloak>();
        if (!cloak)
        {
            if (!hidden)
            {
                return;
            }
            cloak = item.gameObject.AddComponent<Cloak>();
        }
        if (hidden)
        {
            cloak.Hide();
        }
        else
        {
            cloak.Show();
        }
    }

    private void Hide()
    {
        if (!On)
        {
            On = true;
            Record();
            _nextRescan = Time.time + RescanInterval;
        }
        Enforce();
    }

    private void Show()
    {
        if (!On)
        {
            return;
        }

        On = false;
        foreach (var pair in _renderers)
        {
            if (pair.Key)
            {
                pair.Key.forceRenderingOff = pair.Value;
            }
        }
        foreach (var pair in _lights)
        {
            if (pair.Key)
            {
                pair.Key.enabled = pair.Value;
            }
        }
        foreach (var pair in _colliders)
        {
            if (pair.Key)
            {
                pair.Key.enabled = pair.Value;
            }
        }
        _renderers.Clear();
        _lights.Clear();
        _colliders.Clear();
        _recorded.Clear();
    }

    private void LateUpdate()
    {
        if (!On)
        {
            return;
        }
        if (Time.time >= _nextRescan)
        {
            _nextRescan = Time.time + RescanInterval;
            Record();
        }
        Enforce();
    }

    private void Record()
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            if (_recorded.Add(r.GetInstanceID()))
            {
                _renderers.Add(new System.Collections.Generic.KeyValuePair<Renderer, bool>(r, r.forceRenderingOff));
            }
        }
        foreach (Light l in GetComponentsInChildren<Light>(true))
        {
            if (_recorded.Add(l.GetInstanceID()))
            {
                _lights.Add(new System.Collections.Generic.KeyValuePair<Light, bool>(l, l.enabled));
            }
        }
        foreach (Collider c in GetComponentsInChildren<Collider>(true))
        {
            if (_recorded.Add(c.GetInstanceID()))
            {
                _colliders.Add(new System.Collections.Generic.KeyValuePair<Collider, bool>(c, c.enabled));
            }
        }
    }

    private void Enforce()
    {
        foreach (var pair in _renderers)
        {
            if (pair.Key && !pair.Key.forceRenderingOff)
            {
                pair.Key.forceRenderingOff = true;
            }
        }
        foreach (var pair in _lights)
        {
            if (pair.Key && pair.Key.enabled)
            {
                pair.Key.enabled = false;
            }
        }
        foreach (var pair in _colliders)
        {
            if (pair.Key && pair.Key.enabled)
            {
                pair.Key.enabled = false;
            }
        }
    }
}
