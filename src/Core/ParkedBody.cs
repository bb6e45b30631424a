using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PocketCart.Core
{
    // Holds a body kinematic and still until it is released.
    //
    // While held, the rigidbody's velocity is zeroed, it is made kinematic and interpolation is switched off;
    // on release the previous interpolation is restored and the body is woken at rest.
    /// <summary>
    /// Keeps an item's rigidbody frozen while it is parked, and restores its interpolation and
    /// physics on release. The component is added on the first Hold and reused after that.
    /// </summary>
    internal sealed class ParkedBody : MonoBehaviour
    {
        private PhysGrabObject _body;
        private RigidbodyInterpolation _interpolation;
        internal bool Holding { get; private set; }

        private Rigidbody Body
        {
            get
            {
                // Looked up lazily; Unity's bool check also refetches it after the component was
                // destroyed.
                if (!_body)
                {
                    _body = GetComponent<PhysGrabObject>();
                }

                return _body ? _body.rb : null;
            }
        }

        internal static void Hold(PhysGrabObject item)
        {
            // At most one ParkedBody is kept per object. Repeated Hold calls reuse it.
            ParkedBody parked = item.GetComponent<ParkedBody>();
            if (!parked)
            {
                parked = item.gameObject.AddComponent<ParkedBody>();
            }

            parked.Engage();
        }

        // Releases a held body so it moves freely again.
        internal static void Free(PhysGrabObject item)
        {
            ParkedBody parked = item.GetComponent<ParkedBody>();
            if (parked)
            {
                parked.Release();
            }
        }

        private void Engage()
        {
            // A second Hold must not run again. Otherwise the saved interpolation would become
            // None, and Release could not restore it.
            if (Holding)
            {
                return;
            }

            Rigidbody body = Body;
            if (!body)
            {
                return;
            }

            // Saved before it is overwritten below, so Release can put it back.
            // The previous interpolation is captured before freezing, so Release can restore it.
            _interpolation = body.interpolation;
            Freeze(body);

            // The body is moved a whole frame ahead of time; freezing is not
            // enough, because interpolation then blends from where it really
            // was and shows the object there for a frame every time it moves.
            body.interpolation = RigidbodyInterpolation.None;
            Holding = true;
        }

        private void Release()
        {
            if (!Holding)
            {
                return;
            }

            // Cleared first, so this component stops holding even when the body has vanished.
            // The flag is cleared even when the rigidbody is gone, so LateUpdate stops refreezing.
            Holding = false;
            Rigidbody body = Body;
            if (!body)
            {
                return;
            }

            body.interpolation = _interpolation;

            // Kinematic bodies ignore gravity, so switching back has to be paired
            // with an explicit wake-up or the object floats where it was parked.
            // The body is made dynamic again at rest. Any velocity from before the hold is discarded.
            body.isKinematic = false;
            // Zeroed so the freed body starts at rest.
            body.velocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.WakeUp();
        }

        // Re-freezes the body whenever something else made it dynamic while held.
        private void LateUpdate()
        {
            if (!Holding)
            {
                return;
            }

            // Something else re-enabled the body — an inherited impact response, or a re-grab.
            // Cancel that for this frame; the following render shows it solid again, so there
            // is no window in which it moves while visible.
            Rigidbody body = Body;
            if (body && !body.isKinematic)
            {
                Freeze(body);
            }
        }

        private static void Freeze(Rigidbody rb)
        {
            // Clear any motion first so none is left over when the body is freed.
            // Velocity is set only while the body is dynamic, because setting it on a kinematic body
            // has no effect.
            if (!rb.isKinematic)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }

            rb.isKinematic = true;
        }
    }
}
