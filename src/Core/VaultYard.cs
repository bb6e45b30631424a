using UnityEngine;

namespace PocketCart.Core;

/// <summary>
/// Shared geometry for the vault yard and the one solid floor all vaults
/// store their items on.
/// </summary>
///
/// <remarks>
/// Each cart gets its own stretch of yard cells along +x. One collidable
/// floor serves every cell, on every cart.
/// </remarks>
internal static class VaultYard
{
    /// <summary>
    /// Sixteen 4-unit columns span 64 units, which leaves a 16-unit gap inside each 80-unit cart
    /// stride.
    /// </summary>
    private const float CellSize = 4f;
    private const int Columns = 16;
    private const float CartStride = 80f;
    private const float FloorSize = 2400f;
    private const float FloorThickness = 2f;

    private static readonly Vector3 Origin = new Vector3(-6000f, 2500f, -6000f);

    private static GameObject _floor;

    /// <summary>Creates the one collidable floor the whole yard stores on.</summary>
    internal static void EnsureFloor()
    {
        if (_floor)
        {
            return;
        }

        _floor = new GameObject("PocketCart Vault Floor");
        // The box is centred half its thickness down, so its top is at the origin's height. It
        // spans from -200 to 2200 on x and z relative to the origin.
        _floor.transform.position = Origin + new Vector3(1000f, -FloorThickness / 2f, 1000f);
        _floor.AddComponent<BoxCollider>().size = new Vector3(FloorSize, FloorThickness, FloorSize);
    }

    /// <summary>
    /// Yard 2, cell 17 lands at x = 160 + 1 * 4 = 164 and z = 1 * 4 = 4 from the origin.
    /// </summary>
    internal static Vector3 CellFloor(int yardIndex, int cell) =>
        Origin + new Vector3(
            yardIndex * CartStride + cell % Columns * CellSize,
            0f,
            cell / Columns * CellSize);

    /// <summary>
    /// Where a yard's valuable parks. Clear of its cells, which only ever
    /// grow along +x.
    /// </summary>
    internal static Vector3 CarrierPark(int yardIndex) =>
        Origin + new Vector3(yardIndex * CartStride, 0.5f, -CellSize * 2f);
}
