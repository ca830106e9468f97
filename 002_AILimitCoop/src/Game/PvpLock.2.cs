using System;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// PvP lock-on. The game only locks onto monsters; this holds a remote player as the lock target,
/// turns the camera and the local player's facing toward them, aims lock spells at them, and lets a
/// stick flick while locked move the lock to the next player or enemy.
/// </summary>
public static class PvpLock
{
    /// <summary>
    /// Lock reaches this far when the button is pressed; a held player is kept out to KeepRange, so
    /// a lock does not flicker off at the edge.
    /// </summary>
    public const float LockRange = 30f;
    public const float KeepRange = 40f;
    public const float YawFree = 4f;
    public const float PitchFree = 11f;
    public const float CameraPull = 9f;
    /// <summary>
    /// Half-angle in degrees of the cone around the camera heading at press time in which a player
    /// can be locked.
    /// </summary>
    public const float LockCone = 40f;

    /// <summary>What the camera pointed at when the lock button was pressed — only valid while
    /// <see cref="HasCameraForward"/> is set</summary>
    public static Vector3 CameraForwardAtPress;
    public static bool HasCameraForward;

    private static RemotePlayer _target;

    /// <summary>Set by the move-dot patch for the whole lock-spell method</summary>
    public static bool InDot;
    /// <summary>Set by the attack and skill patches for the whole activation</summary>
    public static bool InAction;
    /// <summary>
    /// Counts nested spell scopes so that a move method running inside an action keeps ForSpell
    /// answering until the outer exit.
    /// </summary>
    private static int _spellScope;

    /// <summary>
    /// Counters exist only to be reported by Describe.
    /// </summary>
    public static int Locks, Releases, SpellAims, ActionTurns;
    public static int BeamTurns;
    public static int PreferredPlayer;
    public static int SwitchesToEnemy, SwitchesToPlayer;
    /// <summary>
    /// Time.time before which no flick switch is tried; zero means a switch may run at once.
    /// </summary>
    private static float _nextSwitch;

    /// <summary>Stick flick to run through the game's own lock-switching from the tests</summary>
    private static float _injectX, _injectY;
    private static float _injectUntil;
    private static int _injectFrames;
    /// <summary>
    /// Cached Busy result, valid only for the frame in _busyFrame.
    /// </summary>
    private static string _busy;

    /// <summary>A player is currently held — the spells aim at them and turns face them</summary>
    public static bool HasTarget => _target != null;

    public static string Describe() =>
        $"pvpLock(target={Current()?.Peer.Id.ToString() ?? "none"} enemy={EnemyLocked()} locks={Locks} releases={Releases} " +
        $"switches enemy/player={SwitchesToEnemy}/{SwitchesToPlayer} preferredPlayer={PreferredPlayer} spellAims={SpellAims} " +
        $"actionTurns={ActionTurns} beamTurns={BeamTurns} last='{LastRelease}')";

    private static string EnemyLocked()
    {
        try
        {
            var e = GameState.LocalPlayer?._LockTarget;
            return e == null ? "none" : GameState.MonsterInstanceId(e).ToString();
        }
        catch { return "?"; }
    }

    /// <summary>
    /// The held player, or null with the target cleared when lock can no longer hold them (left the
    /// game, PvP off, gone, down, busy, out of range).
    /// </summary>
    public static RemotePlayer Current()
    {
        // Each call re-checks the held player and clears the target as a side effect, so callers
        // that need a live target call this instead of reading _target.
        if (_target == null) return null;
        string reason = Invalid(_target);
        if (reason == null) return _target;
        Release(reason);
        return null;
    }

    private static string Invalid(RemotePlayer ghost)
    {
        var runtime = HitRelay.Runtime;
        if (runtime is not { Session.IsConnected: true, GameActive: true } || GameState.IsLoadingLevel)
            return "left the game";
        if (!runtime.Session.LocalPvp)
            return "PvP off";
        // The registry check catches a ghost object that was replaced for the same peer id, for
        // example after a reconnect.
        if (ghost.PlayerComp == null || !ghost.PlayerComp.Alive() || ghost.Tf == null ||
            !ReferenceEquals(runtime.Ghosts.Get(ghost.Peer.Id), ghost))
            return "player gone";
        if (!ghost.IsVisible || ghost.IsDead)
            return "player down";
        if (!runtime.Session.CanFight(ghost.Peer, GameState.CurrentLevelId))
            return "cannot fight them";
        var local = GameState.LocalPlayer;
        if (local == null || GameState.SafeHp(local) <= 0f) return "this player down";
        // A real enemy lock always wins; holding a player alongside it would give two aim sources.
        try { if (local._LockTarget != null) return "an enemy was locked"; } catch { }
        if (Busy(local) is { } busy) return busy;
        // Squared distances avoid a square root; KeepRange 40 compares against 1600.
        if ((ghost.Tf.position - GameState.SafePosition(local)).sqrMagnitude > KeepRange * KeepRange)
            return "out of range";
        return null;
    }

    /// <summary>Mirrors the game's own rules for dropping a lock — rest, cutscene, any open menu.
    /// Worked out once per frame.</summary>
    public static string Busy(Player local)
    {
        // Busy is called several times per frame from the validity, switch and button paths, so
        // its answer is cached per Time.frameCount.
        int frame = Time.frameCount;
        if (frame == _busyFrame) return _busy;
        _busyFrame = frame;
        _busy = null;

        if (PvpLockRules.DropsLock(GameState.SafeStateName(local))) _busy = "resting or in a cutscene";
        else if (CoopMenuPause.Suppressing || GameMenuOpen()) _busy = "a menu, dialogue or cutscene is open";
        return _busy;
    }

    /// <summary>The game's active input controls: one that blocks player movement and is of a kind
    /// that drops the lock means a menu is open</summary>
    private static bool GameMenuOpen()
    {
        try
        {
            var list = InputManager.Instance?._NowInputControlDefines;
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                var define = list[i];
                if (define != null && !define.PlayerMove && PvpLockRules.InputDropsLock(define.Type.ToString()))
                    return true;
            }
        }
        catch { }
        return false;
    }

    public static void Release(string reason)
    {
        if (_target == null) return;
        _target = null;
        Releases++;
        LastRelease = reason;
        Log.Info($"[PvP lock] let go: {reason}");
    }

    private static void Lock(RemotePlayer ghost, string how)
    {
        _target = ghost;
        Locks++;
        Log.Info($"[PvP lock] {how} peer {ghost.Peer.Id}");
    }

    /// <summary>
    /// Lock-on button pressed. With no enemy locked by the press, lock onto the nearest player in
    /// range (or let go of the held one); with an enemy just locked, prefer a player the camera is
    /// clearly on.
    /// </summary>
    public static void AfterLockButton(Player local, bool enemyBefore)
    {
        bool enemyNow;
        // If the lock target cannot be read, nothing is changed rather than guessing which lock
        // the press produced.
        try { enemyNow = local._LockTarget != null; }
        catch { return; }
        if (enemyNow)
        {
            // The press locked an enemy; a held player is dropped, otherwise a freshly locked
            // enemy may still yield to a player the camera is clearly on.
            if (_target != null) Release("an enemy was locked");
            else if (!enemyBefore) PreferLookedAtPlayer(local);
            return;
        }
        // The press released an enemy lock, so this press belongs to the game and no player is
        // locked.
        if (enemyBefore) return;
        if (Current() != null) { Release("lock-on pressed again"); return; }
        if (GameState.SafeHp(local) <= 0f || Busy(local) != null) return;

        var root = GameState.SafeRoot(local);
        if (root == null) return;
        // Without a camera heading captured at press time, the nearest player within a wider 60
        // degree cone around the player is used.
        RemotePlayer ghost = HasCameraForward
            ? PvpAim.Nearest(root.position, CameraForwardAtPress, LockRange, LockCone)
            : PvpAim.Nearest(local, LockRange, 60f);
        if (ghost == null) return;

        Lock(ghost, "locked onto");
        try
        {
            var cm = ProcedureMonoSingleton<CameraManager>.Instance;
            // Turned off so the game's fixed-camera mode does not stop SteerCamera, which returns
            // early while it runs.
            if (cm != null && cm._R3FixCameraRunning) cm._R3FixCameraRunning = false;
        }
        catch { }
    }

    /// <summary>
    /// With an enemy just locked, drop it and lock the player instead when the camera points at the
    /// player clearly more directly than at the enemy.
    /// </summary>
    private static void PreferLookedAtPlayer(Player local)
    {
        if (!HasCameraForward || GhostRegistry.Count == 0) return;
        try
        {
            var enemy = local._LockTarget;
            var root = GameState.SafeRoot(local);
            if (enemy == null || root == null) return;
            var at = root.position;
            var forward = CameraForwardAtPress;
            var ghost = PvpAim.Nearest(at, forward, LockRange, PvpLockRules.ClearLookAngle);
            if (ghost == null) return;

            var toPlayer = AimPoint(ghost) - at;
            var toEnemy = EnemyPoint(enemy, local._LockTargetIndex) - at;
            float playerAngle = PvpLockRules.HorizontalAngle(forward.x, forward.z, toPlayer.x, toPlayer.z);
            float enemyAngle = PvpLockRules.HorizontalAngle(forward.x, forward.z, toEnemy.x, toEnemy.z);
            if (!PvpLockRules.PreferPlayer(playerAngle, enemyAngle) || Busy(local) != null) return;

            // Drop the enemy lock; if the game keeps it, leave things as they are
            local.SetTarget(null, 0);
            // SetTarget(null, 0) may be refused by the game; locking a player then would break the
            // rule that an enemy lock excludes a player lock.
            if (local._LockTarget != null) return;

            PreferredPlayer++;
            Lock(ghost, $"looking at them ({playerAngle:0} degrees off, enemy {enemyAngle:0}), locked onto");
        }
        catch (Exception exc) { Log.Debug("[PvP lock] prefer player: " + exc.Message); }
    }

    /// <summary>
    /// Where a player is aimed at.
    /// </summary>
    public static Vector3 AimPoint(RemotePlayer ghost) => PvpAim.AimPointOf(ghost);

    /// <summary>
    /// Where the facing aim should point for an enemy: its lock point at the given index, else its
    /// centre, else its position.
    /// </summary>
    private static Vector3 EnemyPoint(Monster enemy, int index)
    {
        try
        {
            var point = enemy.GetLockPointByIndex(index);
            // Alive() is used because a destroyed Unity lock point can still be a non-null
            // reference.
            if (point.Alive()) return point.transform.position;
        }
        catch { }
        try { return enemy.GetCenterPosition(); }
        catch { return GameState.SafePosition(enemy); }
    }

    public static void EnterSpell() => _spellScope++;
    /// <summary>
    /// Never drops below zero, so an unmatched exit cannot make a later scope close early.
    /// </summary>
    public static void ExitSpell() { if (_spellScope > 0) _spellScope--; }

    /// <summary>
    /// Aim override for a lock spell, or null while the local player owns a lock of their own — then
    /// the game's own aim runs untouched.
    /// </summary>
    public static RemotePlayer ForSpell(Player player)
    {
        // Checks _target first so the common case of no held player costs nothing and does not run
        // the validity checks in Current.
        if (_spellScope == 0 || _target == null || player == null || !GameState.IsLocalPlayer(player)) return null;
        try { if (player._LockTarget != null) return null; }
        catch { return null; }
        return Current();
    }

    public static LockPoint LockPointOf(RemotePlayer ghost)
    {
        try
        {
            var point = ghost.PlayerComp.GetLockPointByIndex();
            return point.Alive() ? point : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Just before a beam goes out, turn the local player to the held player's aim point when the
    /// facing is too far off it.
    /// </summary>
    public static void FaceForBeam()
    {
        if (_target == null) return;
        var player = GameState.LocalPlayer;
        var ghost = ForSpell(player);
        if (ghost == null) return;
        try
        {
            var root = GameState.SafeRoot(player);
            if (root == null) return;
            var dir = AimPoint(ghost) - root.position;
            var f = root.forward;
            if (!PvpLockRules.BeamNeedsTurn(PvpLockRules.HorizontalAngle(f.x, f.z, dir.x, dir.z))) return;

            dir.y = 0f;
            // A target almost straight above or below gives a near-zero ground direction that
            // cannot be normalized.
            if (dir.sqrMagnitude < 1e-4f) return;
            player.Rotate(dir.normalized, 1f);
            BeamTurns++;
        }
        catch (Exception exc) { Log.Debug("[PvP lock] beam facing: " + exc.Message); }
    }

    public static void Clear()
    {
        _target = null;
        // Resets every scope and flag, so a patch interrupted by an exception cannot leave spell
        // aiming on after a session ends.
        _spellScope = 0;
        InDot = false;
        InAction = false;
        _nextSwitch = 0f;
        _injectFrames = 0;
        _busyFrame = -1;
        _busy = null;
    }

    /// <summary>
    /// Keep the camera on the held player: inside a yaw and pitch deadzone nothing moves, past it the
    /// camera look-at drifts toward the player's aim point.
    /// </summary>
    public static void SteerCamera(CameraManager cm)
    {
        if (_target == null || cm == null) return;
        try
        {
            if (!cm._Running || cm._DeadLook || cm._SpecialLock || cm._R3FixCameraRunning) return;
            var owner = cm._Owner;
            if (owner == null || !GameState.IsLocalPlayer(owner) || owner._LockTarget != null) return;
            var ghost = Current();
            if (ghost == null) return;
            var look = cm._CameraLookAtInfoTrans;
            if (!look.Alive()) return;
            var dir = AimPoint(ghost) - look.position;
            // Within half a unit the look direction swings wildly from frame to frame, so the
            // camera is left alone.
            if (dir.sqrMagnitude < 0.25f) return;

            var want = Quaternion.LookRotation(dir).eulerAngles;
            var have = look.rotation.eulerAngles;
            float dt = Time.deltaTime;
            float yaw = PvpLockRules.Follow(have.y, want.y, YawFree, CameraPull, dt);
            // Pitch has its own, wider deadzone and is held between 30 below and 40 above
            float pitchWant = Mathf.Clamp(Mathf.DeltaAngle(0f, want.x), -30f, 40f);
            // Euler x runs 0 to 360, so it is mapped into -180 to 180 before clamping; for example
            // 350 becomes -10.
            float pitch = PvpLockRules.Follow(Mathf.DeltaAngle(0f, have.x), pitchWant, PitchFree, CameraPull, dt);
            look.rotation = Quaternion.Euler(pitch, yaw, have.z);
        }
        catch (Exception exc) { Log.Debug("[PvP lock] camera: " + exc.Message); }
    }

    /// <summary>
    /// After the local player's machine has run: handle a lock-switch flick, then turn the player
    /// toward the held target.
    /// </summary>
    public static void AfterLateUpdate(PlayerMachine machine)
    {
        if (machine == null) return;
        // With nothing held, flick switching from an enemy to a player is still wanted, but only
        // while PvP is on.
        if (_target == null)
        {
            if (HitRelay.Runtime?.Session.LocalPvp != true) return;
        }
        Player p;
        // The owner is read through the generic StateMachine base
        try { p = ((StateMachine<Player, PlayerMachine>)machine).Owner; }
        catch { return; }
        if (p == null || !GameState.IsLocalPlayer(p)) return;
        SwitchOnFlick(machine, p);
        FaceTarget(machine, p);
    }

    private static void FaceTarget(PlayerMachine machine, Player p)
    {
        if (_target == null) return;
        try
        {
            if (machine._TargetRotate == ActorDefine.TargetRotateType.None) return;
            if (p._LockTarget != null) return;     // a real enemy lock owns the aim
            var ghost = Current();
            if (ghost == null) return;
            // While the animation plays faster than the run speed, the turn is deferred by setting
            // the game's own rotate delay to 1.
            if (p.GetRunSpeedRate() < machine._NowAnimatorSpeedRate)
            {
                machine._RotateDelay = 1f;
                return;
            }
            if (machine._TurnBackCannotMoveTimer > 0f) return;

            var dir = AimPoint(ghost) - GameState.SafePosition(p);
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-4f) return;
            // UpdateLerpFix scales 0.2 by frame time, so the turn rate does not depend on frame
            // rate.
            p.Rotate(dir, Utility.UpdateLerpFix(0.2f));
        }
        catch (Exception exc)
        {
            Log.Debug("[PvP lock] facing: " + exc.Message);
        }
    }

    public static void InjectFlick(float x, float y, int frames)
    {
        _injectX = x;
        _injectY = y;
        // At least one frame is injected, and the flick expires after one second even if frames
        // remain, so a stale test input is never read later.
        _injectFrames = Math.Max(1, frames);
        _injectUntil = Time.time + 1f;
        // Clears the cooldown so the injected flick is acted on next frame.
        _nextSwitch = 0f;
    }

    /// <summary>
    /// Stick flick while locked: past the flick threshold pick the next lockable around the current
    /// one on screen, player or enemy, and move the lock there.
    /// </summary>
    private static void SwitchOnFlick(PlayerMachine machine, Player p)
    {
        if (GhostRegistry.Count == 0 || Time.time < _nextSwitch) return;
        try
        {
            var enemy = p._LockTarget;
            bool onPlayer = _target != null && enemy == null;
            if (enemy == null && !onPlayer) return;
            // Wait out the game's own timer after an enemy lock change
            if (enemy != null && machine._ChangeTargetResetTimer > 0f) return;
            if (!ReadFlick(p, out float fx, out float fy)) return;
            // Checked after the flick is read so an invalid held player is released only when a
            // switch is actually attempted.
            if (onPlayer && Current() == null) return;
            if (GameState.SafeHp(p) <= 0f || Busy(p) != null) return;
            var cam = GameCamera();
            if (cam == null) return;
            float aspect = cam.aspect;

            // The screen point the flick is measured from — the held player's aim point or the
            // locked enemy's lock point
            var o = onPlayer ? AimPoint(_target) : EnemyPoint(enemy, p._LockTargetIndex);
            // An origin off screen falls back to screen centre, which is 0.5 times aspect in
            // height units.
            if (!OnScreen(cam, aspect, o, out float ox, out float oy)) { ox = 0.5f * aspect; oy = 0.5f; }

            var candidate = BestPlayer(cam, aspect, p, onPlayer ? _target : null, ox, oy, fx, fy, out float playerScore);

            Monster enemyOut = null;
            int enemyIndex = 0;
            float enemyScore = float.PositiveInfinity;
            if (onPlayer)
                enemyOut = BestEnemy(cam, aspect, p, ox, oy, fx, fy, out enemyIndex, out enemyScore);

            var pick = PvpLockRules.Pick(enemyOut != null, enemyScore, candidate != null, playerScore);
            if (pick == PvpLockRules.SwitchPick.None)
            {
                // With no candidate, the next search is after SearchInterval, shorter than the
                // post-switch cooldown, so holding the flick keeps looking.
                _nextSwitch = Time.time + PvpLockRules.SearchInterval;
                return;
            }

            _nextSwitch = Time.time + PvpLockRules.SwitchCooldown;
            // Stops a test flick still queued from triggering a second switch.
            _injectFrames = 0;
            if (pick == PvpLockRules.SwitchPick.Enemy)
            {
                // The held player is released before the enemy lock, since Invalid would otherwise
                // release it with a misleading reason.
                Release("switched to an enemy");
                p.SetTarget(enemyOut, enemyIndex);
                // Sets the game's own switch timer so the next flick waits the same as after a
                // native enemy switch.
                machine._ChangeTargetResetTimer = PvpLockRules.SwitchCooldown;
                SwitchesToEnemy++;
            }
            else
            {
                // An enemy lock must be dropped before a player is held, or Invalid would release
                // the player at once.
                if (enemy != null) p.SetTarget(null, 0);
                SwitchesToPlayer++;
                Lock(candidate, "switched to");
            }
        }
        catch (Exception exc)
        {
            Log.Debug("[PvP lock] switch: " + exc.Message);
        }
    }

    /// <summary>
    /// The flick's direction — `CameraOriginInputDir` with Y negated, or the injected vector while a
    /// test runs one.
    /// </summary>
    private static bool ReadFlick(Player p, out float x, out float y)
    {
        x = y = 0f;
        if (_injectFrames > 0 && Time.time <= _injectUntil)
        {
            _injectFrames--;
            x = _injectX;
            y = _injectY;
            return x * x + y * y > 1e-6f;
        }
        _injectFrames = 0;

        try
        {
            var dir = p._ActorModel?.CameraOriginInputDir;
            if (dir == null) return false;
            var value = dir.Value;
            bool mouse = false;
            try { mouse = InputManager.Instance?.MouseMoveCamera ?? false; }
            catch { }
            if (!PvpLockRules.IsFlick(value.x, value.y, mouse)) return false;
            x = value.x;
            // Y is negated so the flick matches viewport y, which grows upward.
            y = -value.y;
            return true;
        }
        catch { return false; }
    }

    /// <summary>The best living, fightable player on screen other than the one held — scored by
    /// distance from the origin and how far off the flick's direction they sit.</summary>
    private static RemotePlayer BestPlayer(Camera cam, float aspect, Player local, RemotePlayer locked,
        float ox, float oy, float fx, float fy, out float score)
    {
        score = float.PositiveInfinity;
        var runtime = HitRelay.Runtime;
        if (runtime == null || !runtime.Session.LocalPvp) return null;

        var lp = GameState.SafePosition(local);
        RemotePlayer best = null;
        foreach (var g in runtime.Ghosts.All)
        {
            // The held player is skipped, so a flick always moves to someone else.
            if (ReferenceEquals(g, locked)) continue;
            if (g?.PlayerComp == null || g.Tf == null || !g.IsVisible || g.IsDead) continue;
            if (!runtime.Session.CanFight(g.Peer, GameState.CurrentLevelId)) continue;
            var aim = AimPoint(g);
            if ((aim - lp).sqrMagnitude > LockRange * LockRange) continue;
            if (!OnScreen(cam, aspect, aim, out float cx, out float cy)) continue;
            float s = PvpLockRules.SwitchScore(ox, oy, cx, cy, fx, fy);
            if (s < score) { score = s; best = g; }
        }
        return best;
    }

    /// <summary>Same candidate pass for monsters, calling the game's own lock gates.</summary>
    private static Monster BestEnemy(Camera cam, float aspect, Player local,
        float ox, float oy, float fx, float fy, out int index, out float score)
    {
        index = 0;
        score = float.PositiveInfinity;
        Monster best = null;
        var lp = GameState.SafePosition(local);
        foreach (var m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
        {
            try
            {
                if (GameState.SafeHp(m) <= 0f || m.IsHide() || !m.CheckCanLock()) continue;
                // The game's own attack gate excludes monsters the player cannot hit.
                if (!local.CheckCanAttackAbility(m.Cast<IActor>())) continue;
            }
            catch { continue; }
            var center = EnemyPoint(m, 0);
            if ((center - lp).sqrMagnitude > LockRange * LockRange) continue;
            if (!OnScreen(cam, aspect, center, out float cx, out float cy)) continue;
            float s = PvpLockRules.SwitchScore(ox, oy, cx, cy, fx, fy);
            if (s < score) { score = s; best = m; }
        }
        return best;
    }

    /// <summary>World point → screen space with x in height units, so distances count the same
    /// across and up and down.</summary>
    private static bool OnScreen(Camera cam, float aspect, Vector3 world, out float x, out float y)
    {
        var vp = cam.WorldToViewportPoint(world);
        x = vp.x * aspect;
        y = vp.y;
        // A quarter-screen margin allows targets just past the edges; z above 0.1 rejects points
        // behind or at the camera.
        return vp.z > 0.1f && vp.x > -0.25f && vp.x < 1.25f && vp.y > -0.25f && vp.y < 1.25f;
    }

    private static Camera GameCamera()
    {
        try
        {
            // Read through the backing field, so the Instance getter is never called here.
            var cm = ProcedureMonoSingleton<CameraManager>._Instance_k__BackingField;
            var rig = cm.Alive() ? cm._RealCameraScript : null;
            if (rig.Alive() && rig.isActiveAndEnabled) return rig;
        }
        catch { }
        try { var main = Camera.main; return main.Alive() ? main : null; }
        catch { return null; }
    }

    /// <summary>
    /// Opens the spell scope around the lock-spell move method while a player is held, so
    /// `ForSpell` answers inside it.
    /// </summary>
    public static bool EnterMove()
    {
        // _target is tested first so Current's checks run only when a player may be held.
        if (_target == null || Current() == null) return false;
        InDot = true;
        EnterSpell();
        return true;
    }

    public static void ExitMove(bool entered)
    {
        // Only a scope that was actually opened is closed, keeping the spell scope count balanced.
        if (!entered) return;
        ExitSpell();
        InDot = false;
    }

    public static bool EnterAction()
    {
        if (_target == null || Current() == null) return false;
        InAction = true;
        EnterSpell();
        return true;
    }

    public static void ExitAction(bool entered)
    {
        if (!entered) return;
        ExitSpell();
        InAction = false;
    }

    public static string LastRelease = "";
    private static int _busyFrame = -1;
}
