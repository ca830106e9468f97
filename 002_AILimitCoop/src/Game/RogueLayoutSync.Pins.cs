namespace AILimitCoop.Game
{
    public sealed partial class RogueLayoutSync
    {
        // Whether this area's preset list is already narrowed by a pin; compared by native object.
        private bool IsPinned(SenseGame.AreaMonsterInfo info)
        {
            foreach (var p in _pins)
                if (p.info != null && p.info.Pointer == info.Pointer) return true;
            return false;
        }
    }
}
