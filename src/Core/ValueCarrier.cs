using Photon.Pun;
using UnityEngine;

namespace PocketCart.Core;

/// <summary>
/// Stands in for the cart's value inside the game's own systems: the success,
/// fail and shop screens read its dollar value.
///
/// The game reads a physical valuable, so one is kept in the vault yard: a small
/// surplus valuable, scaled down, carrying exactly the number the cart stores.
/// In multiplayer it is a networked room object, so every peer reads the same
/// value.
///
/// A carrier that is lost while there is a value to carry is respawned.
/// </summary>
internal sealed class ValueCarrier
{
    /// <summary>
    /// Multiplies the prefab's own scale, so a prefab scale of 1 spawns at 0.001.
    /// </summary>
    private const float Scale = 0.001f;
    private const float SettleSeconds = 1f;
    private const float SyncInterval = 0.25f;
    private const float ShieldInterval = 0.5f;
    private const float ShieldSeconds = 1.5f;

    private PhysGrabObject _body;
    private ValuableObject _valuable;
    private PhotonView _view;
    private float _spawnedAt;
    private float _nextSync;
    private float _nextShield;
    /// <summary>
    /// Once set, Tick never spawns again, so a missing or wrong prefab logs one error and not one
    /// each tick.
    /// </summary>
    private bool _spawnFailed;
    // Negative until a value has actually been delivered, so the value zero
    // reaches a carrier that has just been recreated.
    private int _sent = -1;

    /// <summary>
    /// Keeps the carrier alive, stationary and carrying <paramref name="value"/>.
    /// It is spawned only once there is a value to carry, so an empty vault
    /// spawns nothing.
    /// </summary>
    internal void Tick(PhysGrabCart cart, int value, Vector3 park, float now)
    {
        if (!_body)
        {
            if (value > 0 && !_spawnFailed)
            {
                Spawn(park, now);
            }
            return;
        }

        ParkedBody.Hold(_body);

        // Renew its indestructibility, impact immunity and cart hold.
        if (now >= _nextShield)
        {
            // Each renewal lasts 1.5 s but comes every 0.5 s, so protection overlaps and one late
            // tick leaves no gap.
            _nextShield = now + ShieldInterval;
            _body.OverrideIndestructible(ShieldSeconds);
            var detector = _body.GetComponent<PhysGrabObjectImpactDetector>();
            if (detector)
            {
                detector.ImpactDisable(ShieldSeconds);
            }
            GameAccess.HoldInCart(detector, cart, ShieldSeconds);
        }

        // The value is sent only after the 1 s settle, at most every 0.25 s, and only when it
        // differs from the last delivered value.
        if (now >= _nextSync && now - _spawnedAt >= SettleSeconds)
        {
            _nextSync = now + SyncInterval;
            if (value != _sent)
            {
                Send(value);
            }
        }
    }

    /// <summary>
    /// Whether the carrier is in place and its value has been delivered.
    /// </summary>
    internal bool IsReady(float now)
        => _body && now - _spawnedAt >= SettleSeconds && _sent >= 0;

    /// <summary>
    /// Holds the carrier at a fixed point, so it cannot be shoved away and
    /// cannot fall to the yard floor.
    ///
    /// Position alone is not enough: a valuable held at rest can still be
    /// rolled, so its rotation is pinned as well.
    /// </summary>
    internal void Place(Vector3 pivot, Quaternion rotation)
    {
        if (!_body)
        {
            return;
        }
        var self = _body.transform;
        // Skips the write when it is already within 1 mm (0.001 squared is 1e-6) and 0.05 degrees.
        if ((self.position - pivot).sqrMagnitude < 1e-6f
            && Quaternion.Angle(self.rotation, rotation) < 0.05f)
        {
            return;
        }
        // Transform, then body, so the two agree.
        self.SetPositionAndRotation(pivot, rotation);
        var body = _body.rb;
        if (!body)
        {
            return;
        }
        // The rigidbody is set too, so the next physics step does not carry it back to its old
        // pose.
        body.position = pivot;
        body.rotation = rotation;
    }

    internal PhysGrabObject Body => _body;

    /// <summary>The carrier is the vault's own; nothing outside may keep it.</summary>
    internal void Destroy()
    {
        if (_body)
        {
            _body.DestroyPhysGrabObject();
        }
        // Cleared even when already gone, so the next Tick with a positive value respawns it.
        _body = null;
    }

    private void Spawn(Vector3 park, float now)
    {
        var asset = AssetManager.instance ? AssetManager.instance.surplusValuableSmall : null;
        if (!asset)
        {
            _spawnFailed = true;
            Plugin.Log.LogError("Surplus valuable prefab not found - cart screens cannot show stored value.");
            return;
        }

        VaultYard.EnsureFloor();

        // The scale travels with the network spawn as instantiation data.
        var scale = asset.transform.localScale * Scale;
        // In multiplayer it spawns by resource path "Valuables/" plus the prefab name, as a room
        // object.
        var instance = SemiFunc.IsMultiplayer()
            ? PhotonNetwork.InstantiateRoomObject(
                "Valuables/" + asset.name, park, Quaternion.identity, 0, new object[] { scale.x, scale.y, scale.z })
            : Object.Instantiate(asset, park, Quaternion.identity);

        if (!instance)
        {
            _spawnFailed = true;
            Plugin.Log.LogError("Could not spawn the cart value carrier.");
            return;
        }

        instance.transform.localScale = scale;
        _body = instance.GetComponent<PhysGrabObject>();
        _valuable = instance.GetComponent<ValuableObject>();
        _view = instance.GetComponent<PhotonView>();
        _spawnedAt = now;
        // A new instance has received nothing yet, so whatever value is current, zero included,
        // must be sent again.
        _sent = -1;

        if (!_body || !_valuable)
        {
            _spawnFailed = true;
            Plugin.Log.LogError("The cart value carrier prefab is not a valuable.");
            // _spawnFailed stays set, so this prefab is not tried again.
            Destroy();
        }
    }

    private void Send(int value)
    {
        if (!GameAccess.DollarValueReady(_valuable))
        {
            // Not ready to take a value yet; try again on a later sync.
            return;
        }
        if (SemiFunc.IsMultiplayer())
        {
            if (!_view)
            {
                return;
            }
            // RpcTarget.All includes this peer, and the value travels as a float.
            _view.RPC(nameof(ValuableObject.DollarValueSetRPC), RpcTarget.All, (float)value);
        }
        else
        {
            _valuable.DollarValueSetRPC(value);
        }
        // Recorded only after a delivery, so an early return above leaves the value to be sent on
        // a later sync.
        _sent = value;
    }
}
