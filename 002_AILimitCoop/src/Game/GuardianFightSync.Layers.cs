using AILimitCoop.Util;

namespace AILimitCoop.Game
{
    public sealed partial class GuardianFightSync
    {
        /// <summary>The level's live guardian group manager, or null when there is none.</summary>
        public static MonsterGroupManager.Boss1208GroupManager? Current
        {
            get
            {
                MonsterGroupManager.Boss1208GroupManager? g = MonsterGroupManager.Boss1208GroupManager.Instance;
                return Il2CppUtil.Alive(g) ? g : null;
            }
        }

        /// <summary>
        /// RemoteMonster.GuardianLayers: a guardian's copy shows its weapon while the guardian fights on
        /// its simulator and puts it away when that fight stands down. True when the weapon changed.
        /// </summary>
        private bool SetFightLayers(Monster m, int instanceId, bool fighting)
        {
            if (!Il2CppUtil.Alive(m)) return false;
            try
            {
                if (!SetWeapon(m, fighting)) return false;
                Log.Debug($"[Guardians] guardian {instanceId} copy {(fighting ? "armed" : "unarmed")} as on its simulator");
                return true;
            }
            catch (System.Exception e)
            {
                Log.Debug($"[Guardians] guardian {instanceId} weapon: {e.Message}");
                return false;
            }
        }
    }
}
