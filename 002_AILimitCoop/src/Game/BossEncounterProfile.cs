namespace AILimitCoop.Game;

/// The identities one boss encounter must advance together. `Define` is the archive
/// monster identity; `Actor` is the live level instance. Keeping both lets us serialize actor
/// identity without accidentally applying phase progress to unrelated enemies sharing an archive
/// define ID.
public sealed class BossEncounterProfile
{
    public static readonly BossEncounterProfile[] All =
    {
        new("Lore", 10101, 1202, 91202, [1, 173], [1202, 120202], [0, 1], [360000, 360050], [1, 173], 173, true, false),
        new("Scavenger Patriarch", 10201, 1203, 91203, [3], [1203], [0], [360002, 360052], [3], 3, true, false),
        new("Eunomia", 10401, 1212, 91212, [116, 117, 215],
            [121201, 121202, 121204], [0, 0, 1], [360022, 360010, 360060],
            [116, 117, 215], 215, false, true)
    };

    private BossEncounterProfile(string name, int level, int boss, int intro,
                                 int[] actors, int[] defines, int[] phases, int[] progress, int[] deadActors,
                                 int completionActor, bool explicitPresentation, bool showInfoIntro)
    {
        Name = name;
        Level = level;
        Boss = boss;
        Intro = intro;
        Actors = actors;
        Defines = defines;
        Phases = phases;
        Progress = progress;
        DeadActors = deadActors;
        CompletionActor = completionActor;
        ExplicitPresentation = explicitPresentation;
        ShowInfoIntro = showInfoIntro;
        // FirstPhase is simply the first define, so profiles are expected to list the opening
        // phase first.
        FirstPhase = defines[0];
        // FinalPhase is the define whose phase index equals the last Phases entry; for Eunomia
        // that is phase 1, giving 121204.
        FinalPhase = PhaseId(phases[^1]);
    }

    public readonly int Level;

    /// Archive monster identity.
    public readonly int Boss;

    /// Live level instances, one per entry in `Defines`.
    public readonly int[] Actors;
    public readonly int[] Defines;
    public readonly int[] Phases;
    public readonly int[] Progress;
    public readonly int[] DeadActors;
    public readonly string Name;
    public readonly int Intro;
    public readonly int FirstPhase;
    public readonly int FinalPhase;
    public readonly bool ExplicitPresentation;
    public readonly bool ShowInfoIntro;
    public readonly int CompletionActor;

    public static BossEncounterProfile? Find(int level, int boss)
    {
        foreach (var encounter in All)
            if (encounter.Level == level && (encounter.Boss == boss || System.Array.IndexOf(encounter.Defines, boss) >= 0))
                return encounter;
        return null;
    }

    public static BossEncounterProfile? ForTimeline(int level, int timeline)
    {
        foreach (var encounter in All)
            if (encounter.Level == level && encounter.Intro == timeline)
                return encounter;
        return null;
    }

    /// The tracked encounter owning this monster instance in the current level. Archive
    /// define IDs are not globally unique, so both the define and the instance must match.
    public static BossEncounterProfile? For(Monster? m)
    {
        if (!Util.Il2CppUtil.Alive(m)) return null;
        var encounter = Find(GameState.CurrentLevelId, m!._Define?.ID ?? 0);
        // The first lookup can match by define alone, so the actor index check rejects an
        // unrelated monster that shares a tracked define in this level.
        return encounter != null && encounter.ActorIndex(GameState.MonsterInstanceId(m), m._Define.ID) >= 0
            ? encounter : null;
    }

    /// The encounter that tracks this live level instance.
    public static BossEncounterProfile? ForActor(int level, int instance)
    {
        foreach (var encounter in All)
            if (encounter.Level == level && System.Array.IndexOf(encounter.Actors, instance) >= 0)
                return encounter;
        return null;
    }

    public int ActorIndex(int instance, int define)
    {
        for (int a = 0; a < Actors.Length; a++)
            if (Actors[a] == instance && Defines[a] == define) return a;
        return -1;
    }

    public int PhaseIndex(int define)
    {
        int index = System.Array.IndexOf(Defines, define);
        return index >= 0 ? Phases[index] : -1;
    }

    /// Phase index by live instance.
    public int PhaseOfActor(int instance)
    {
        int index = System.Array.IndexOf(Actors, instance);
        return index >= 0 ? Phases[index] : -1;
    }

    /// Stable archive identity for one local phase index.
    public int PhaseId(int index)
    {
        // Several defines can share one phase index, as Lore's two entries could if listed with
        // equal phases; the first match wins. An unknown index yields 0 rather than -1.
        for (int a = 0; a < Phases.Length; a++)
            if (Phases[a] == index) return Defines[a];
        return 0;
    }

    /// <summary>
    /// This maps any define to the first define of its phase, giving a stable identity across
    /// bodies of the same phase.
    /// </summary>
    public int PhaseIdOf(int define) => PhaseId(PhaseIndex(define));

    public Monster? Actor(int define)
    {
        int index = System.Array.IndexOf(Defines, define);
        if (index < 0) return null;
        var monster = CoopRuntime.Instance.MonsterIndex.Find(Actors[index]);
        // The actor slot may now hold a different monster, so the live define must still equal the
        // requested one.
        return Util.Il2CppUtil.Alive(monster) && monster!._Define?.ID == define ? monster : null;
    }

    /// Requires the tracked actor to be dead when one is specified, and every progress state set.
    public bool CompletedLocally()
    {
        var manager = InteractiveManager.Instance;
        if (manager == null) return false;
        // A negative CompletionActor skips the death check; a missing state model counts as not
        // dead.
        if (CompletionActor >= 0 && manager.GetActorStateModelByID(Level, CompletionActor)?.IsDead != true) return false;
        foreach (int death in Progress)
            if ((manager.GetInteractiveStateModelByID(death)?.State ?? 0) < 1) return false;
        return true;
    }

    /// Marks every tracked actor dead, creating missing monster state models, sets every
    /// progress state, then saves the archive.
    public void ApplyProgress()
    {
        var manager = InteractiveManager.Instance ?? throw new System.InvalidOperationException("Progression manager unavailable");
        foreach (int actor in DeadActors)
        {
            var state = manager.GetActorStateModelByID(Level, actor);
            // Actors already dead are left untouched, so repeated calls do not rewrite their
            // state.
            if (state?.IsDead == true) continue;
            if (state == null)
            {
                // A monster with no state model yet gets a new one created as dead, so the death
                // is recorded even if the actor was never loaded.
                state = new ArchiveDef.MonsterStateModel { LevelID = Level, ID = actor, CanRelive = true, IsDead = true };
                manager.AddMonsterState(state);
            }
            else state.IsDead = true;
        }
        foreach (int interactive in Progress)
        {
            var state = manager.GetInteractiveStateModelByID(interactive);
            // Only states below 1 are raised, and the per-change save is skipped so that the
            // archive is written once below.
            if ((state?.State ?? 0) < 1) manager.ChangeInteractiveStateAndDontSaveArchive(interactive, 1);
        }
        // The save runs after all changes, so it records actor deaths and progress together; if no
        // player system exists, nothing is saved.
        PlayerSys.Instance?.SaveArchive();
    }
}
