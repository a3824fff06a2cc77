// Stand-in for the game's player rig (Il2CppSLZ.Marrow): RigManager, PhysicsRig, its limbs, the avatar,
// player health and seats. The game can't run here: these hold the state that the mod reads and sets,
// and do the plain bookkeeping that its calls stand for.
using System.Linq;
using BoneLib;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public ControllerRig controllerRig;
        public Seat activeSeat;
        public Health health;
        public Avatar avatar;

        public ControllerRig ControllerRig => controllerRig;

        // Moves the whole rig so that its feet stand on the point.
        public void Teleport(Vector3 point, bool zeroVelocity)
        {
            transform.position += point - physicsRig.feet.transform.position;
        }
    }

    public class Avatar
    {
        public float height;
    }

    // A driven body part: shut down it goes limp; _forceMultiplier scales the force that drives it.
    public class Limb : MonoBehaviour
    {
        public bool shutdown;
        public float _forceMultiplier = 1f;

        public void ShutdownLimb() => shutdown = true;
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Limb torso;
        public Limb legLf, legRt;
        public bool ballLocoEnabled = true;
        public Transform m_pelvis, m_chest, m_head, m_neck;
        public Hand leftHand, rightHand;
        public GameObject feet, knee;
        public bool ragdolled, physicalLegs;

        // The mean velocity of the rig's rigidbodies.
        public Vector3 wholeBodyVelocity
        {
            get
            {
                Rigidbody[] rbs = GetComponentsInChildren<Rigidbody>();
                return rbs.Length == 0 ? Vector3.zero : rbs.Aggregate(Vector3.zero, (sum, rb) => sum + rb.velocity) / rbs.Length;
            }
        }

        public void ShutdownRig() { foreach (Limb limb in GetComponentsInChildren<Limb>()) limb.shutdown = true; }
        public void TurnOnRig() { foreach (Limb limb in GetComponentsInChildren<Limb>()) limb.shutdown = false; }
        public void DisableBallLoco() => ballLocoEnabled = false;
        public void EnableBallLoco() => ballLocoEnabled = true;
        public void RagdollRig() => ragdolled = true;
        public void UnRagdollRig() { ragdolled = false; physicalLegs = false; }
        public void PhysicalLegs() => physicalLegs = true;
    }

    // The player's health, on the RigManager's game object.
    public class Health : MonoBehaviour
    {
        private float _health;
        private bool _deathRaised;

        public float max_Health;
        public bool lifeSavingDamageDealt;

        public float curr_Health
        {
            get => _health;
            set { _health = value; if (value > 0f) _deathRaised = false; }
        }

        // Lowers health, raises the player-damage hook, then the player-death hook once per death.
        public void TAKEDAMAGE(float damage)
        {
            curr_Health -= damage;
            RigManager rig = GetComponent<RigManager>();
            Hooking.OnPlayerDamageReceived?.Invoke(rig, damage);
            if (curr_Health <= 0f && !_deathRaised) Dying(0f);
        }

        public void Dying(float seconds)
        {
            _deathRaised = true;
            Hooking.OnPlayerDeath?.Invoke(GetComponent<RigManager>());
        }

        // Spelled as the mod calls it: the game should not kill the player this time.
        public void LifeSavingDamgeDealt() => lifeSavingDamageDealt = true;
    }

    public class Seat : MonoBehaviour
    {
        private RigManager _rig;

        public void IngressRig(RigManager rig)
        {
            _rig = rig;
            rig.activeSeat = this;
        }

        public void EgressRig(bool immediate)
        {
            if (_rig != null) _rig.activeSeat = null;
            _rig = null;
        }
    }
}
