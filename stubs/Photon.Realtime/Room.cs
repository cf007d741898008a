// Stand-in for Photon Realtime's Player and Room: a player has an actor number, a nickname, a user
// id and custom properties, and knows whether it is the local one; a room has a name and its
// players by actor number. The host adds and removes players as they join and leave.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName, bool isLocal = false)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; }

        public bool IsLocal { get; }

        public string NickName { get; set; }

        public Hashtable CustomProperties { get; } = new Hashtable();
    }

    public class Room
    {
        public Room(string roomName)
        {
            Name = roomName;
        }

        public string Name { get; }

        private Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        // False when another player already has that actor number.
        public bool AddPlayer(Player player) => Players.TryAdd(player.ActorNumber, player);
    }
}
