using System.Collections.Generic;

namespace PocketCart.Core
{
    // Keeps the round's cosmetic list in its original order.
    internal sealed class CosmeticOrderState
    {
        private readonly List<CosmeticWorldObject> _list;
        private readonly List<CosmeticWorldObject> _before;

        internal CosmeticOrderState(List<CosmeticWorldObject> list)
        {
            _list = list;
            _before = new List<CosmeticWorldObject>(list);
        }

        /// <summary>
        /// Example: captured [A,B,C], now [C,D,A], restores to [A,C,D]. B was removed and stays
        /// gone.
        /// </summary>
        internal void Restore()
        {
            // Items still in the list keep their original order; newly added ones follow.
            var after = new List<CosmeticWorldObject>(_list);
            _list.Clear();
            foreach (var item in _before)
            {
                // Remove takes only the first match, so a duplicate is restored once per copy
                // captured.
                if (after.Remove(item)) _list.Add(item);
            }
            _list.AddRange(after);
        }
    }
}
