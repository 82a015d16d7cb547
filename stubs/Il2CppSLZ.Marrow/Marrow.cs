// Stand-in for the game's Il2CppSLZ.Marrow assemblies: the player rig, health, hands, guns and
// ammo, the game's slow-mo switch, and the NPC brain and ragdoll. Plain holders of what the mod
// reads; the host sets them as the game would.
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public Health health;
        public RemapRig remapHeptaRig;
    }

    public class Health : MonoBehaviour
    {
    }

    public class Player_Health : Health
    {
        public float curr_Health, max_Health;
    }

    public class RemapRig : MonoBehaviour
    {
        public float maxVelocity, currentMaxVelocity;
    }

    public class Hand : MonoBehaviour
    {
        public GameObject attachedObject; // what the hand holds, or null
    }

    public class Gun : MonoBehaviour
    {
        public MagazineState MagazineState; // the inserted magazine, or null
        public CartridgeData defaultCartridge;

        public bool HasMagazine()
        {
            return MagazineState != null;
        }
    }

    public class MagazineState
    {
        public int AmmoCount;
        public CartridgeData cartridgeData;
    }

    public class AmmoInventory
    {
        private readonly Dictionary<CartridgeData, int> counts = new Dictionary<CartridgeData, int>(); // cartridges owned per type

        public static AmmoInventory Instance { get; set; }

        public void SetCartridgeCount(CartridgeData cartridge, int count)
        {
            counts[cartridge] = count;
        }

        public int GetCartridgeCount(CartridgeData cartridge)
        {
            counts.TryGetValue(cartridge, out int n);
            return n;
        }
    }

    // The game's slow-mo button and its reset.
    public static class TimeManager
    {
        private const float SlowScale = 0.5f; // the time scale while slowed

        public static bool slowMoEnabled;

        // Slows a game at real speed when slow-mo is enabled, and puts a slowed game back.
        public static void TOGGLE_TIMESCALE()
        {
            if (Time.timeScale < 0.95f) RESET_TIMESCALE();
            else if (slowMoEnabled) Time.timeScale = SlowScale;
        }

        public static void RESET_TIMESCALE()
        {
            Time.timeScale = 1f;
        }
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class CartridgeData
    {
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    // 3 and 4 are the hunting states.
    public enum MentalState { Idle = 0, Roaming = 1, Investigating = 2, Hunting = 3, Engaged = 4 }

    public class AIBrain : MonoBehaviour
    {
        public PuppetMaster puppetMaster;
        public bool isDead;
        public MentalState MentalState { get; set; }
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class PuppetMaster : MonoBehaviour
    {
        public Muscle[] muscles;
        public Transform targetRoot;
        public bool isDead;
    }

    public class Muscle
    {
        public Transform transform;
    }
}
