// The host's lines for the local player's attack on another player's body and for the game's transfer to a rest
// point, each as the game does it.
using System.Linq;
using UnityEngine;

namespace Host;

public sealed partial class GameHost
{
    /// <summary>A light attack's damage and the sync it drains.</summary>
    const float StrikeDamage = 100f, StrikeSync = 50f;

    /// <summary>The local player's strike reaches the body of the other player named <paramref name="name"/>: the attack
    /// check hurts that body's first hurtbox.</summary>
    string PvpHit(string name)
    {
        var me = Me();
        if (!me) return "no player";
        var body = Object.FindObjectsOfType<Player>().FirstOrDefault(p => p != me && p.gameObject.activeInHierarchy && p.name.EndsWith(name));
        var hurtbox = body ? body.GetComponentInChildren<BaseGetHit>() : null;
        if (!hurtbox) return $"no body named {name} with a hurtbox";
        var check = new AttackCheckUtility
        {
            _Owner = me, Attack = new AttackInfo { PhysicsDamage = StrikeDamage, ConfidenceDamage = StrikeSync },
            Param = new GameDef.DamageParamDefine { ID = 3, CanParry = true, AttackLevel = 1, ParryCheckLevel = 1 },
        };
        check.Reached.Add(hurtbox);
        check.OnLateFixedUpdate();
        return $"struck {body.name}";
    }

    /// <summary>The player picks rest point <paramref name="id"/> in the game's rest point menu (the save's unlocked rest
    /// points) and the game transfers the player there: it loads the rest point's level when another is loaded, then
    /// the rest point takes the player.</summary>
    string Transfer(int id)
    {
        var archive = PlayerSys.Instance?.Archive;
        if (archive == null) return "no save loaded";
        archive._TransferList ??= new(Transfers.Rows.Select(t => t.ID));
        (_managers.GetComponent<TransferView>() ?? _managers.AddComponent<TransferView>()).LoadLevelItems();
        var define = GlobalConfig.ConfigData.GetTransferByID(id, null);
        if (define == null || !archive._TransferList.Contains(id)) return $"no rest point {id} in the menu";
        if (LevelLoadManager.Instance.CurLevelRoot?.LevelModel?.ID != define.LevelID) Level(define.LevelID);
        var done = false;
        BranchView.TransferByModel(define, (System.Action)(() => done = true));
        return done ? $"at rest point {id} of level {define.LevelID}, {Me().transform.position}" : $"rest point {id} not reached";
    }
}
