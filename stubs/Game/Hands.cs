// Stand-in for the game's hands, controllers and grips (Il2CppSLZ.Marrow). The game can't run here:
// a hand holds at most one grip; controllers report what the host sets for the current frame.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class PhysHand : MonoBehaviour
    {
        public bool _colliding;
        public float _forceMultiplier = 1f;
    }

    public class Hand : MonoBehaviour
    {
        public PhysHand physHand;
        public GameObject m_CurrentAttachedGO;
        public MonoBehaviour AttachedReceiver;

        public bool HasAttachedObject() => m_CurrentAttachedGO != null;

        public void AttachObject(Grip grip)
        {
            DetachObject();
            grip._hand = this;
            AttachedReceiver = grip;
            m_CurrentAttachedGO = grip.gameObject;
        }

        public void DetachObject()
        {
            if (AttachedReceiver is Grip grip) grip._hand = null;
            AttachedReceiver = null;
            m_CurrentAttachedGO = null;
        }
    }

    public class Grip : MonoBehaviour
    {
        internal Hand _hand;

        // Lets go of the hand that holds it.
        public void ForceDetach(bool instant)
        {
            if (_hand != null) _hand.DetachObject();
        }
    }

    public class BaseController : MonoBehaviour
    {
        // Presses last one frame; the thumbstick stays where it was moved.
        public bool aPressed, bPressed, thumbStickPressed;
        public Vector2 thumbStickAxis;

        public bool GetAButtonDown() => aPressed;
        public bool GetBButtonDown() => bPressed;
        public bool GetThumbStickDown() => thumbStickPressed;
        public Vector2 GetThumbStickAxis() => thumbStickAxis;
    }

    public class ControllerRig : MonoBehaviour
    {
        public Transform m_head;
        public BaseController leftController, rightController;
    }

    public class OpenControllerRig : ControllerRig { }
}
