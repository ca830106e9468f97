/*
 * Holds a Steam id and a display name; ToString shows the name followed by the id in brackets.
 */
using AILimitCoop.Util;
using Steamworks;

namespace AILimitCoop.Net
{
    public sealed class SteamFriendGame
    {
        public ulong SteamId;
        public string Name;

        public override string ToString()
            => $"{Name} [{SteamId}]";
    }
}
