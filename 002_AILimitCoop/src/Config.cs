using BepInEx.Configuration;

namespace AILimitCoop
{
    /// <summary>How the transport layer moves packets.</summary>
    public enum TransportKind
    {
        /// <summary>Plain UDP datagrams.</summary>
        UDP = 0,
        /// <summary>Datagrams carried over Steam's peer network.</summary>
        Steam = 1,
    }

    /// <summary>Where gameplay hits and damage are decided.</summary>
    public enum HitDetectionMode
    {
        /// <summary>
        /// Auto is 0, the value an unset field of this type holds.
        /// </summary>
        Auto = 0,
        /// <summary>Each player's hits are decided on that player's own machine.</summary>
        ClientSide = 1,
        /// <summary>Clients forward their requests and the host decides.</summary>
        HostForward = 2,
    }

    /// <summary>
    /// Explicit numbers fix each member's value. Auto is 0, the default.
    /// </summary>
    public enum PadButtons
    {
        Auto = 0,
        Xbox = 1,       // A B X Y
        PlayStation = 2,    // × ○ □ △
    }

    public enum MenuSize
    {
        Auto = 0,
        Normal = 1,
        Large = 2,
    }

    /// <summary>Corner of the screen the party HUD is pinned to.</summary>
    public enum PartyHudCorner
    {
        /// <summary>
        /// TopRight is 0, so an unset value pins the HUD to the top right.
        /// </summary>
        TopRight = 0,
        TopLeft = 1,
        BottomRight = 2,
        BottomLeft = 3,
    }
}
