// Stand-in for PUN's PhotonNetwork and PhotonView: offline mode and the current room are state
// that the host sets (OfflineMode, JoinRoom, LeaveRoom); a PhotonView names the player who owns it.
using UnityEngine;

namespace Photon.Pun
{
    // Inside the namespace, so that Player is Photon's even beside the game's global Player.
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        public static bool OfflineMode { get; set; }

        public static Room CurrentRoom { get; private set; }

        public static bool InRoom => CurrentRoom != null;

        public static Player LocalPlayer { get; } = new Player(1, "", true);

        // Enters a new room of that name with the local player in it; false when already in one.
        public static bool JoinRoom(string roomName)
        {
            if (InRoom || string.IsNullOrEmpty(roomName))
            {
                return false;
            }

            CurrentRoom = new Room(roomName);
            CurrentRoom.AddPlayer(LocalPlayer);
            return true;
        }

        public static bool LeaveRoom()
        {
            if (!InRoom)
            {
                return false;
            }

            CurrentRoom = null;
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public Player Owner { get; set; }
    }
}
