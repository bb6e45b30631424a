/*
 * Set adds the component the first time an item is hidden, and does nothing when asked to show an
 * item that has none. Hide records each child renderer's forceRenderingOff and each light's and
 * collider's enabled flag, and Show writes those values back and forgets them. While hidden,
 * LateUpdate forces everything off each frame and rescans the children every two seconds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PocketCart.Core
{
    // Hides a stored item: renderers forced off, lights off, colliders off.
    // Every original state is recorded and restored when the item is shown
    // again.
    internal sealed class Cloak : MonoBehaviour
    {
        private const float RescanInterval = 2f;

        /// <summary>
        /// Each pair holds a component and the value it had when it was first recorded.
        /// </summary>
        private readonly List<KeyValuePair<Renderer, bool>> _renderers = new List<KeyValuePair<Renderer, bool>>();
        private readonly List<KeyValuePair<Light, bool>> _lights = new List<KeyValuePair<Light, bool>>();
        private readonly List<KeyValuePair<Collider, bool>> _colliders = new List<KeyValuePair<Collider, bool>>();
        /// <summary>
        /// Instance ids already recorded, across all three lists. Rescans only add new children, so
        /// the first-seen original is kept.
        /// </summary>
        private readonly HashSet<int> _recorded = new HashSet<int>();
        private float _nextRescan;

        internal bool On { get; private set; }

        internal static void Set(PhysGrabObject item, bool hidden)
        {
            var cloak = item.GetComponent<Cloak>();
            if (!cloak)
            {
                // With no cloak there is nothing to restore.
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
            // Recording happens only on the first Hide. Repeated calls only enforce, so forced
            // values never overwrite the originals.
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
            // Originals are written back and then everything is forgotten, so the next Hide
            // records afresh.
            On = false;
            foreach (var kv in _renderers)
            {
                if (kv.Key)
                {
                    kv.Key.forceRenderingOff = kv.Value;
                }
            }
            foreach (var kv in _lights)
            {
                if (kv.Key)
                {
                    kv.Key.enabled = kv.Value;
                }
            }
            foreach (var kv in _colliders)
            {
                if (kv.Key)
                {
                    kv.Key.enabled = kv.Value;
                }
            }
            _renderers.Clear();
            _lights.Clear();
            _colliders.Clear();
            _recorded.Clear();
        }

        // Late children are picked up by the periodic rescan; the hidden state
        // is enforced every frame.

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
            // Includes inactive children.
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (_recorded.Add(r.GetInstanceID()))
                {
                    _renderers.Add(new KeyValuePair<Renderer, bool>(r, r.forceRenderingOff));
                }
            }
            foreach (var l in GetComponentsInChildren<Light>(true))
            {
                if (_recorded.Add(l.GetInstanceID()))
                {
                    _lights.Add(new KeyValuePair<Light, bool>(l, l.enabled));
                }
            }
            foreach (var c in GetComponentsInChildren<Collider>(true))
            {
                if (_recorded.Add(c.GetInstanceID()))
                {
                    _colliders.Add(new KeyValuePair<Collider, bool>(c, c.enabled));
                }
            }
        }

        private void Enforce()
        {
            // Values are written only when they differ from the hidden state.
            foreach (var kv in _renderers)
            {
                if (kv.Key && !kv.Key.forceRenderingOff)
                {
                    kv.Key.forceRenderingOff = true;
                }
            }
            foreach (var kv in _lights)
            {
                if (kv.Key && kv.Key.enabled)
                {
                    kv.Key.enabled = false;
                }
            }
            foreach (var kv in _colliders)
            {
                if (kv.Key && kv.Key.enabled)
                {
                    kv.Key.enabled = false;
                }
            }
        }
    }
}
