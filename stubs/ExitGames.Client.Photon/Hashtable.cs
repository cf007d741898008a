// Stand-in for Photon's ExitGames.Client.Photon.Hashtable, the table that holds a player's custom
// properties: reading a key that is missing gives null instead of throwing.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }
}
