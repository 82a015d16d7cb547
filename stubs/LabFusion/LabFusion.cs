// Stand-in for LabFusion: the lobby's players with their ids and rig heads, and the bit count
// (money). The host sets them as a lobby would.
using System.Collections.Generic;
using LabFusion.Player;
using UnityEngine;

namespace LabFusion.Entities
{
    public class NetworkPlayer
    {
        public static List<NetworkPlayer> Players { get; } = new List<NetworkPlayer>();

        public PlayerID PlayerID { get; set; }
        public RigRefs RigRefs { get; set; }
        public bool HasRig => RigRefs != null;
    }

    public class RigRefs
    {
        public Transform Head { get; set; }
        public bool IsValid => Head != null;
    }
}

namespace LabFusion.Player
{
    public class PlayerID
    {
        public bool IsMe { get; set; }
        public byte SmallID { get; set; }
    }

    public static class PlayerIDManager
    {
        public static bool HasOtherPlayers => LabFusion.Entities.NetworkPlayer.Players.Exists(p => p.PlayerID != null && !p.PlayerID.IsMe);
    }
}

namespace LabFusion.SDK.Points
{
    public static class PointItemManager
    {
        private static int bits; // the player's balance

        public static int GetBitCount() => bits;

        public static void SetBitCount(int count) => bits = count;
    }
}
