/*
 * Keeps an object that was spawned at a tiny scale in that state. Setup unpacks the instantiation
 * data built by TinyFactory.Spawn and writes the stored dollar value, box state and health into
 * the game's components. Enforce runs again after every frame and reapplies the scale and the
 * room-check overrides. On the host, until Detach is called, it also calls ParkedBody.Hold and
 * OverrideIndestructible each frame.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PocketCart.Core;

internal sealed class TinyContent : MonoBehaviour
{
    /// <summary>
    /// Reflection handles onto private ValuableObject and ItemValuableBox fields, read and written
    /// as if they were plain fields.
    /// </summary>
    internal static readonly AccessTools.FieldRef<ValuableObject, float> Current = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    internal static readonly AccessTools.FieldRef<ValuableObject, float> Original = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");
    internal static readonly AccessTools.FieldRef<ValuableObject, bool> Ready = AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSet");
    internal static readonly AccessTools.FieldRef<ItemValuableBox, float> BoxValue = AccessTools.FieldRefAccess<ItemValuableBox, float>("currentValue");
    internal const string Marker = "PocketCart.Tiny.v2";
    /// <summary>
    /// Multiplier applied to the source's local scale; a scale of (2, 1, 1) becomes (0.0000002,
    /// 0.0000001, 0.0000001).
    /// </summary>
    internal const float Factor = 0.0000001f;
    internal bool IsMoney;
    private PhysGrabObject _body;
    private Vector3 _scale;
    private bool _detached;

    internal void Setup(object[] data)
    {
        _body = GetComponent<PhysGrabObject>();
        // Slot layout: 0-2 scale, 3 marker, 4 cart id, 5 display flag, 6 value, 7 box state, 8
        // health, so the array needs at least nine entries.
        _scale = new Vector3((float)data[0], (float)data[1], (float)data[2]);
        IsMoney = (bool)data[5];
        SetValue((float)data[6]);
        var box = GetComponent<ItemValuableBox>();
        if (box)
        {
            BoxValue(box) = (float)data[6];
            box.currentState = (ItemValuableBox.State)(int)data[7];
        }

        _healthSnapshot = (int)data[8];
        RestoreHealth();
        TinyMapVisibility.SuppressCustomMaps(_body);
        Enforce();
    }

    internal void SetValue(float value)
    {
        var item = GetComponent<ValuableObject>();
        if (!item)
        {
            return;
        }

        // Setting both current and original and marking the value as set lets the stored value
        // stand without the game's own initialisation.
        Current(item) = value;
        Original(item) = value;
        Ready(item) = true;
    }

    /// <summary>
    /// -1 means no health was captured, and RestoreHealth then leaves health alone.
    /// </summary>
    private int _healthSnapshot = -1;

    private void Start()
    {
        TinyMapVisibility.CleanupExisting(_body);
        Enforce();
    }

    internal void RestoreHealth()
    {
        var health = GetComponent<NotValuableObject>();
        if (health && _healthSnapshot >= 0)
        {
            AccessTools.Field(typeof(NotValuableObject), "healthCurrent").SetValue(health, _healthSnapshot);
        }
    }

    private void LateUpdate() => Enforce();

    private void Enforce()
    {
        transform.localScale = _scale;
        if (!_body)
        {
            return;
        }

        Cloak.Set(_body, true);
        var room = GetComponent<RoomVolumeCheck>();
        if (room)
        {
            room.CheckPosition = Vector3.zero;
            room.currentSize = Vector3.one * 0.01f;
        }

        if (RunGate.IsHost && !_detached)
        {
            ParkedBody.Hold(_body);
            _body.OverrideIndestructible(1.5f);
        }
    }

    internal void Detach()
    {
        _detached = true;
        if (_body)
        {
            ParkedBody.Free(_body);
        }
    }
}
