// Stand-in for the game's NPC brains and puppet masters, footstep sounds, and the multiplayer
// library's NetworkObject. The game can't run here: these hold the state that the mod reads and sets.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class PuppetMaster : MonoBehaviour
    {
        public float muscleWeight = 1f;
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour
    {
        public PuppetMasta.PuppetMaster puppetMaster;
    }
}

namespace Il2CppSLZ.Marrow.Audio
{
    public class FootstepSFX : MonoBehaviour
    {
        // How many steps this source has played; the host prints which played.
        public int stepsPlayed;

        // Not inlined, so that a Harmony patch on it takes hold.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayStep() => stepsPlayed++;
    }
}

namespace Fusion
{
    public class NetworkObject : MonoBehaviour
    {
        public bool IsProxy { get; set; }
    }
}
