/*
 * Picks where a small cart's stored items and money sit: at their local centres, or, while Remote,
 * in a far-off slot whose index comes from a static counter reset per scene. Place puts a body's
 * scaled midpoint on a centre by teleporting it or by setting its transform and rigidbody.
 */
using UnityEngine;

namespace PocketCart.Core
{
    // While a small cart's inventory item is equipped (or mid-equip), its contents
    // park at a far-off cell of their own; otherwise they keep their local position.
    internal sealed class PortableInventoryParking
    {
        private static readonly Vector3 Origin = new Vector3(-6000f, 2500f, -6000f);
        private static int _nextIndex;
        private int _index = -1;

        internal bool Remote { get; private set; }

        internal bool Select(PhysGrabCart cart, ItemEquippable equip, bool docked)
        {
            bool old = Remote;
            if (!cart || !cart.isSmallCart || !equip) Remote = false;
            else if (equip.IsEquipped() || GameAccess.InEquipTransition(equip)) Remote = true;
            // Docked and not equipped: back to the local position.
            else if (docked) Remote = false;
            // An index is taken the first time this goes remote and kept afterwards; slots are 80
            // units apart along x.
            if (Remote && _index < 0) _index = _nextIndex++;
            return old != Remote;
        }

        /// <summary>
        /// Cells run 16 per row, 4 units apart: cell 17 gives x = index*80 + 4 and z = 4.
        /// </summary>
        internal Vector3 ItemCenter(int cell, Vector3 localCenter) => !Remote ? localCenter :
            Origin + new Vector3(_index * 80f + (cell % 16) * 4f, 0.5f, (cell / 16) * 4f);
        internal Vector3 MoneyCenter(Vector3 localCenter) => !Remote ? localCenter :
            Origin + new Vector3(_index * 80f, 0.5f, -8f);
        internal void LeaveRemote() => Remote = false;
        internal static void ResetScene() => _nextIndex = 0;

        internal static void Place(PhysGrabObject body, Vector3 center,
            Quaternion facing, bool teleport)
        {
            if (!body) return;
            Vector3 mid = Vector3.Scale(body.midPointOffset,
                body.transform.lossyScale);
            // Subtracting the rotated midpoint offset puts the body's midpoint, not its pivot, on
            // center.
            Vector3 position = center - facing * mid;
            if (teleport)
            {
                body.Teleport(position, facing);
                var room = body.GetComponent<RoomVolumeCheck>();
                if (room) room.CheckSet();
                return;
            }
            body.transform.SetPositionAndRotation(position, facing);
            if (body.rb)
            {
                body.rb.position = position;
                body.rb.rotation = facing;
            }
        }
    }
}
