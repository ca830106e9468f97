namespace AILimitCoop.Net
{
    /// <summary>What is known about an attacker when a hit is reported.</summary>
    public struct AttackerFacts
    {
        public int LevelId;
        public bool Mine;
        public int OwnerEpoch;
        public ulong EncounterEpoch;
        public uint EncounterAttempt;
        public long Actor;
        public bool Alive;
    }

    /// <summary>Which path produced a hit.</summary>
    public enum AttackPath : byte
    {
        /// <summary>
        /// Stored in one byte. Unknown is 0, the value of an unset field.
        /// </summary>
        Unknown = 0,
        Melee = 1,
        BulletFactory = 2,
        FlyingObject = 3,
        OtherProjectile = 4,
        SpearThrust = 5,
    }
}
