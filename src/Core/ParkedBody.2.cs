using UnityEngine;

namespace PocketCart.Core;

// Holds a body kinematic and still until it is released.
//
// While held, the rigidbody's velocity is zeroed, it is made kinematic and interpolation is switched off;
// on release the previous interpolation is restored and the body is woken at rest.
internal sealed class ParkedBody : MonoBehaviour
{
    private PhysGrabObject _body;
    private RigidbodyInterpolation _interpolation;

    internal bool Holding { get; private set; }

    internal static void Hold(PhysGrabObject item)
    {
        // At most one ParkedBody is kept per object. Repeated Hold calls reuse it.
        ParkedBody parked = item.GetComponent<ParkedBody>();
        if (!parked)
            parked = item.gameObject.AddComponent<ParkedBody>();

        parked.Engage();
    }

    // Releases a held body so it moves freely again.
    internal static void Free(PhysGrabObject item)
    {
        ParkedBody parked = item.GetComponent<ParkedBody>();
        if (parked)
            parked.Release();
    }

    private Rigidbody Body
    {
        get
        {
            if (!_body)
                _body = GetComponent<PhysGrabObject>();
            return _body ? _body.rb : null;
        }
    }

    private void Engage()
    {
        if (Holding)
            return;

        Rigidbody body = Body;
        if (!body)
            return;

        // The previous interpolation is captured before freezing, so Release can restore it.
        _interpolation = body.interpolation;
        Freeze(body);
        body.interpolation = RigidbodyInterpolation.None;
        Holding = true;
    }

    private void Release()
    {
        if (!Holding)
            return;

        // The flag is cleared even when the rigidbody is gone, so LateUpdate stops refreezing.
        Holding = false;

        Rigidbody body = Body;
        if (!body)
            return;

        body.interpolation = _interpolation;
        // The body is made dynamic again at rest. Any velocity from before the hold is discarded.
        body.isKinematic = false;
        body.velocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.WakeUp();
    }

    // Re-freezes the body whenever something else made it dynamic while held.
    private void LateUpdate()
    {
        if (!Holding)
            return;

        Rigidbody body = Body;
        if (body && !body.isKinematic)
            Freeze(body);
    }

    private static void Freeze(Rigidbody rb)
    {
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
