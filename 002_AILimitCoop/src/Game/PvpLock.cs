/*
 * Holds one remote player as the local player's lock-on target, beside the game's own monster
 * lock. Lock-on presses reach AfterLockButton, which locks the nearest player, lets go, or swaps a
 * fresh enemy lock for a player closer to the view. Per-frame hooks (AfterLateUpdate, SteerCamera)
 * turn the character and the camera toward the held player and switch targets on a look-input
 * flick. Every read through Current re-runs Invalid, which releases the target with a reason as
 * soon as any condition fails. Spell, move and action code gets the target from ForSpell only
 * between matching Enter and Exit calls, counted in _spellScope.
 */
using System;
using AILimitCoop.Util;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// PvP targeting: lock-on can hold another player. The game's own lock
/// only takes monsters, so the held player is tracked here: the camera
/// and the character turn toward them, a flick of the look input
/// switches between players and enemies, and the lock lets go when the
/// target leaves range or sight, goes down, or the game is busy.
/// </summary>
public static partial class PvpLock
{
    public const float LockRange = 30f;
    /// <summary>
    /// A held target is kept out to 40 units (30 × 4/3) but only picked within 30, so a player
    /// standing near the edge does not lock and drop on alternate frames.
    /// </summary>
    public const float KeepRange = LockRange * 4f / 3f;

    /// <summary>
    /// These three values go to PvpLockRules.Follow in SteerCamera: YawFree for yaw, PitchFree for
    /// pitch, CameraPull for both.
    /// </summary>
    public const float YawFree = 4f;
    public const float PitchFree = 11f;
    public const float CameraPull = 9f;

    /// <summary>
    /// Cone angle passed with CameraForwardAtPress to PvpAim.Nearest on a lock press that recorded
    /// a camera direction.
    /// </summary>
    public const float LockCone = 40f;
    public static Vector3 CameraForwardAtPress;
    public static bool HasCameraForward;
    /// <summary>
    /// Reason given to the most recent Release, shown by Describe; empty until the first release.
    /// </summary>
    public static string LastRelease = "";

    // Reach of a lock-on press when no camera direction was recorded
    const float AutoRetargetRange = 60f;
    /// <summary>
    /// Lower bound for camera pitch in SteerCamera; pitch toward the sky is clamped at -30 instead.
    /// </summary>
    const float CameraDownLimit = 40f;
    /// <summary>
    /// Turned into a per-frame amount by Utility.UpdateLerpFix before each Rotate in FaceTarget.
    /// </summary>
    const float LockFaceRate = 0.2f;
    /// <summary>
    /// Checks only the field; use Current() to also validate and release a target that is no longer
    /// valid.
    /// </summary>
    public static bool HasTarget => _target != null;

    /// <summary>
    /// The held player, or null when there is no PvP lock; only Lock sets it, while Release and
    /// Clear null it.
    /// </summary>
    static RemotePlayer _target;
    public static bool InDot, InAction;
    /// <summary>
    /// Nesting depth of Enter/Exit spell scopes; ForSpell returns null while it is zero.
    /// </summary>
    static int _spellScope;
    public static int Locks, Releases, SpellAims;
    public static int ActionTurns, BeamTurns;
    public static int PreferredPlayer;
    public static int SwitchesToEnemy, SwitchesToPlayer;
    /// <summary>
    /// Time.time before which SwitchOnFlick does nothing: 0.1 s after a flick that found no
    /// candidate, 0.3 s after a switch, and back to 0 in InjectFlick and Clear.
    /// </summary>
    static float _nextSwitch;
    /// <summary>
    /// Injected flick direction, the time it expires (1 s after InjectFlick), and how many frames
    /// of it remain.
    /// </summary>
    static float _injectX, _injectY, _injectUntil;
    static int _injectFrames;
    static float _hiddenFor, _lastSightCheck;
    static IntPtr _sightTarget;
    public static int SightChecks, SightBlocked;

    /// <summary>
    /// Calls Current, so asking for the status can itself release a target that has become invalid.
    /// </summary>
    public static string Describe()
    {
        RemotePlayer t = Current();
        return $"pvpLock(target={(t != null ? t.Peer.Id.ToString() : "none")} enemy={EnemyLocked()} locks={Locks} releases={Releases} " +
               $"switches enemy/player={SwitchesToEnemy}/{SwitchesToPlayer} preferredPlayer={PreferredPlayer} spellAims={SpellAims} sight checked/blocked={SightChecks}/{SightBlocked} " +
               $"actionTurns={ActionTurns} beamTurns={BeamTurns} last='{LastRelease}')";
    }

    /// <summary>
    /// Reads the game's own monster lock: "none" when empty, "?" when reading it throws.
    /// </summary>
    static string EnemyLocked()
    {
        try
        {
            Monster enemy = GameState.LocalPlayer?._LockTarget;
            return enemy != null ? GameState.MonsterInstanceId(enemy).ToString() : "none";
        }
        catch { return "?"; }
    }

    /// <summary>The current target, or null after releasing if they are gone.</summary>
    public static RemotePlayer Current()
    {
        // Callers never see a stale target: if Invalid names a reason, the lock is released with
        // it and null is returned.
        if (_target == null) return null;
        string gone = Invalid(_target);
        if (gone == null) return _target;
        Release(gone);
        return null;
    }

    /// <summary>
    /// Returns the first failing reason in a fixed order, or null when the lock may stay. Later
    /// checks dereference ghost.Tf and local, which earlier checks have already proved non-null.
    /// The registry comparison drops a ghost object whose peer now maps to a different one.
    /// </summary>
    static string Invalid(RemotePlayer ghost)
    {
        CoopRuntime rt = HitRelay.Runtime;
        if (rt == null || !rt.Session.IsConnected || !rt.GameActive || GameState.IsLoadingLevel) return "left the game";
        if (!rt.Session.LocalPvp) return "PvP off";
        if (ghost.PlayerComp == null || !ghost.PlayerComp.Alive() || ghost.Tf == null
            || rt.Ghosts.Get(ghost.Peer.Id) != ghost)
            return "player gone";
        if (!ghost.IsVisible || ghost.IsDead) return "player down";
        if (!rt.Session.CanFight(ghost.Peer, GameState.CurrentLevelId)) return "cannot fight them";
        Player local = GameState.LocalPlayer;
        if (local == null || GameState.SafeHp(local) <= 0f) return "this player down";
        // An enemy held by the game's own lock always wins over the player lock; if reading it
        // throws, this check is passed over.
        try
        {
            if (local._LockTarget != null) return "an enemy was locked";
        }
        catch { }
        string busy = Busy(local);
        if (busy != null) return busy;
        // Compares squared lengths: with KeepRange 40, anyone farther than sqrt(1600) units is let
        // go.
        if ((ghost.Tf.position - GameState.SafePosition(local)).sqrMagnitude > KeepRange * KeepRange) return "out of range";
        if (OutOfSight(ghost, local)) return "out of sight";
        return null;
    }

    /// <summary>
    /// Casts from the camera to the target's lock point, or to 1.2 units above their root when
    /// there is none; no camera counts as not blocked.
    /// </summary>
    static bool Blocked(RemotePlayer ghost, Player local)
    {
        Camera cam = GameCamera();
        if (cam == null) return false;
        LockPoint p = LockPointOf(ghost);
        Vector3 target = p != null ? p.transform.position : ghost.Tf.position + Vector3.up * 1.2f;
        Transform theirs = null;
        try { theirs = ghost.PlayerComp.transform; } catch { }
        return LineBlocked(cam.transform.position, target, local, theirs);
    }

    /// <summary>
    /// True when anything along the segment is neither part of the local player, nor part of the
    /// target, nor belongs to any Monster or Player. Segments under 0.5 units count as clear, and
    /// the ray stops 0.3 short so the surface at the end point is not counted. From 10 units away,
    /// the ray covers 9.7.
    /// </summary>
    static bool LineBlocked(Vector3 from, Vector3 to, Player local, Transform theirs)
    {
        Vector3 dir = to - from;
        float dist = dir.magnitude;
        if (dist < 0.5f) return false;
        // RaycastAll returns every hit, so a skipped collider in front cannot hide a wall behind
        // it.
        Il2CppStructArray<RaycastHit> hits = Physics.RaycastAll(from, dir / dist, dist - 0.3f,
            -5, QueryTriggerInteraction.Ignore);
        if (hits == null) return false;
        Transform mine = null;
        try { mine = local.transform; } catch { }
        for (int i = 0; i < hits.Length; i++)
        {
            Collider c = hits[i].collider;
            if (c == null) continue;
            Transform t = c.transform;
            if (mine != null && t.IsChildOf(mine)) continue;
            if (theirs != null && t.IsChildOf(theirs)) continue;
            if (c.GetComponentInParent<Monster>() != null || c.GetComponentInParent<Player>() != null) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Busy result cached for the frame number in _busyFrame, so several calls per frame compute it
    /// once; -1 forces a fresh check.
    /// </summary>
    static int _busyFrame = -1;
    static string _busy;

    public static string Busy(Player local)
    {
        int frame = UnityEngine.Time.frameCount;
        if (frame == _busyFrame) return _busy;
        _busyFrame = frame;
        _busy = null;
        // A resting or cutscene state drops the lock unless a PvP finisher is playing; menus are
        // checked only when that state does not apply.
        if (PvpLockRules.DropsLock(GameState.SafeStateName(local)) && !PvpFinishers.Performing)
            _busy = "resting or in a cutscene";
        else if (CoopMenuPause.Suppressing || GameMenuOpen())
            _busy = "a menu, dialogue or cutscene is open";
        return _busy;
    }

    /// <summary>
    /// Skips input defines that still allow player movement; any other whose type name
    /// PvpLockRules.InputDropsLock accepts counts as an open menu. An exception counts as no menu.
    /// </summary>
    static bool GameMenuOpen()
    {
        try
        {
            var defines = InputManager.Instance?._NowInputControlDefines;
            if (defines == null) return false;
            for (int i = 0; i < defines.Count; i++)
            {
                GameDef.InputControlDefine d = defines[i];
                if (d == null || d.PlayerMove) continue;
                if (PvpLockRules.InputDropsLock(d.Type.ToString())) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Does nothing without a target, so Releases and LastRelease change only on a real release.
    /// </summary>
    public static void Release(string reason)
    {
        if (_target == null) return;
        _target = null;
        Releases++;
        LastRelease = reason;
        Log.Info("[PvP lock] let go: " + reason);
    }

    /// <summary>
    /// Diagnostic only: a raycast that throws is reported as not blocked.
    /// </summary>
    public static string SightNow()
    {
        RemotePlayer ghost = _target;
        Player local = GameState.LocalPlayer;
        if (ghost == null || local == null) return "no locked player";
        bool blocked = false;
        try { blocked = Blocked(ghost, local); } catch { }
        return $"blocked={blocked} hiddenFor={_hiddenFor:F2}";
    }

    /// <summary>
    /// A spot in a ring around the local player with floor under it,
    /// head room above it, and no clear line to it from the camera.
    /// </summary>
    public static Vector3? FindHiddenSpot(float min, float max)
    {
        Camera cam = GameCamera();
        Player local = GameState.LocalPlayer;
        if (cam == null || local == null) return null;
        Vector3 around = GameState.SafePosition(local);
        Vector3 eye = cam.transform.position;
        // Tries rings 2 units apart from min to max, 24 points each, 15° apart, covering the full
        // circle. For min 4 and max 9 that is radii 4, 6 and 8: 72 candidates at most. The first
        // candidate that passes every test is returned.
        for (float r = min; r <= max; r += 2f)
        {
            for (int i = 0; i < 24; i++)
            {
                float a = i * 15f * Mathf.Deg2Rad;
                Vector3 sky = new Vector3(around.x + Mathf.Sin(a) * r, around.y + 4f, around.z + Mathf.Cos(a) * r);
                // Drops a 10-unit ray from 4 units above the player's height to find the floor at
                // this point.
                if (!Physics.Raycast(sky, Vector3.down, out RaycastHit floor, 10f, -5, QueryTriggerInteraction.Ignore)) continue;
                Vector3 standing = floor.point;
                // Rejects floors more than 2.5 units above or below the player's own height.
                if (Mathf.Abs(standing.y - around.y) > 2.5f) continue;
                // Rejects the spot if anything sits within 2 units above a point 0.3 units over
                // the floor.
                if (Physics.Raycast(standing + Vector3.up * 0.3f, Vector3.up, 2f, -5, QueryTriggerInteraction.Ignore)) continue;
                // Keeps only spots the camera cannot see at 1.2 units up; null for the target side
                // means only the local player's own colliders are excluded.
                if (!LineBlocked(eye, standing + Vector3.up * 1.2f, local, null)) continue;
                return standing + Vector3.up * 0.1f;
            }
        }
        return null;
    }

    /// <summary>
    /// Replaces any current target without counting a release; resetting _sightTarget starts sight
    /// tracking fresh for the new target.
    /// </summary>
    static void Lock(RemotePlayer ghost, string how)
    {
        _target = ghost;
        _sightTarget = IntPtr.Zero;
        Locks++;
        Log.Info($"[PvP lock] {how} peer {ghost.Peer.Id}");
    }

    /// <summary>
    /// Runs after the game has handled a lock-on press; enemyBefore says whether the game held an
    /// enemy before it. A new enemy lock releases any player or may give way to a player in view.
    /// With no enemy before or after, a held player is released; otherwise the nearest valid player
    /// is locked.
    /// </summary>
    public static void AfterLockButton(Player local, bool enemyBefore)
    {
        bool enemyAfter;
        // If the game's lock field cannot be read, the press is left alone.
        try { enemyAfter = local._LockTarget != null; } catch { return; }
        if (enemyAfter)
        {
            if (_target != null) Release("an enemy was locked");
            else if (!enemyBefore) PreferLookedAtPlayer(local);
            return;
        }
        if (enemyBefore) return;
        // pressed lock-on again with nobody to lock: that is how you
        // let go (with the UI button enemy and player both look like this)
        if (Current() != null) { Release("lock-on pressed again"); return; }
        if (GameState.SafeHp(local) <= 0f || Busy(local) != null) return;
        Transform tf = GameState.SafeRoot(local);
        if (tf == null) return;
        // With a recorded camera direction, the pick is limited to LockRange and LockCone around
        // it; without one, the other overload is given LockRange and AutoRetargetRange.
        RemotePlayer nearest = HasCameraForward
            ? PvpAim.Nearest(tf.position, CameraForwardAtPress, LockRange, LockCone)
            : PvpAim.Nearest(local, LockRange, AutoRetargetRange);
        if (nearest == null) return;
        Lock(nearest, "locked onto");
        // R3Fix keeps the lens yawing with your facing once you move;
        // with a target held the look belongs to them instead
        try
        {
            CameraManager cm0 = CameraManager.Instance;
            if (cm0 != null && cm0._R3FixCameraRunning) cm0._R3FixCameraRunning = false;
        }
        catch { }
    }

    /// <summary>
    /// Lock-on caught an enemy while the view was on a player: when the
    /// player is closer to where the camera faced, drop the enemy and
    /// lock the player instead.
    /// </summary>
    static void PreferLookedAtPlayer(Player local)
    {
        // Only a player within the 10 passed to PvpAim.Nearest (where a lock press passes
        // LockCone) competes. Their horizontal angle from the camera direction is compared with
        // the enemy's, and PvpLockRules.PreferPlayer decides.
        if (!HasCameraForward || GhostRegistry.Count == 0) return;
        try
        {
            Monster enemy = local._LockTarget;
            Transform tf = GameState.SafeRoot(local);
            if (enemy == null || tf == null) return;
            Vector3 from = tf.position;
            Vector3 fwd = CameraForwardAtPress;
            RemotePlayer pick = PvpAim.Nearest(from, fwd, LockRange, 10f);
            if (pick == null) return;
            Vector3 toP = AimPoint(pick) - from;
            Vector3 toE = EnemyPoint(enemy, local._LockTargetIndex) - from;
            float byPlayer = PvpLockRules.HorizontalAngle(fwd.x, fwd.z, toP.x, toP.z);
            float byEnemy = PvpLockRules.HorizontalAngle(fwd.x, fwd.z, toE.x, toE.z);
            if (!PvpLockRules.PreferPlayer(byPlayer, byEnemy) || Busy(local) != null) return;
            local.SetTarget(null, 0);
            // If the game keeps its enemy lock after SetTarget(null, 0), no player is locked, so
            // the two locks never coexist.
            if (local._LockTarget != null) return;
            PreferredPlayer++;
            Lock(pick, $"looking at them ({byPlayer:0} degrees off, enemy {byEnemy:0}), locked onto");
        }
        catch (Exception e) { Log.Debug("[PvP lock] prefer player: " + e.Message); }
    }

    public static Vector3 AimPoint(RemotePlayer ghost) => PvpAim.AimPointOf(ghost);

    /// <summary>
    /// Falls back from the indexed lock point, to the monster's centre, to its position, each step
    /// catching exceptions.
    /// </summary>
    static Vector3 EnemyPoint(Monster enemy, int index)
    {
        try
        {
            LockPoint lp = enemy.GetLockPointByIndex(index);
            if (lp.Alive()) return lp.transform.position;
        }
        catch { }
        try { return enemy.GetCenterPosition(); }
        catch { return GameState.SafePosition(enemy); }
    }

    /// <summary>
    /// Enter and Exit must be paired; ExitSpell never drops the count below zero.
    /// </summary>
    public static void EnterSpell() { _spellScope++; }
    public static void ExitSpell() { if (_spellScope > 0) _spellScope--; }

    /// <summary>
    /// Gives the held player to spell code only for the local player, inside a spell scope, while
    /// no enemy is locked; Current still validates it.
    /// </summary>
    public static RemotePlayer ForSpell(Player player)
    {
        if (_spellScope == 0 || _target == null || player == null || !GameState.IsLocalPlayer(player)) return null;
        try { if (player._LockTarget != null) return null; }
        catch { return null; }
        return Current();
    }

    /// <summary>
    /// Null when the player has no live lock point or reading it throws.
    /// </summary>
    public static LockPoint LockPointOf(RemotePlayer ghost)
    {
        try
        {
            LockPoint p = ghost.PlayerComp.GetLockPointByIndex();
            return p.Alive() ? p : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Turns the local player fully toward the target (turn amount 1) when
    /// PvpLockRules.BeamNeedsTurn accepts the horizontal angle. Height is dropped so the turn is
    /// flat, and a target straight above or below is skipped.
    /// </summary>
    public static void FaceForBeam()
    {
        if (_target == null) return;
        Player local = GameState.LocalPlayer;
        RemotePlayer ghost = ForSpell(local);
        if (ghost == null) return;
        try
        {
            Transform tf = GameState.SafeRoot(local);
            if (tf == null) return;
            Vector3 to = AimPoint(ghost) - tf.position;
            Vector3 fwd = tf.forward;
            if (!PvpLockRules.BeamNeedsTurn(PvpLockRules.HorizontalAngle(fwd.x, fwd.z, to.x, to.z))) return;
            to.y = 0f;
            if (to.sqrMagnitude < 0.0001f) return;
            local.Rotate(to.normalized, 1f);
            BeamTurns++;
        }
        catch (Exception e) { Log.Debug("[PvP lock] beam facing: " + e.Message); }
    }

    /// <summary>
    /// Resets all state without counting a release or setting LastRelease; the diagnostic counters
    /// keep their values.
    /// </summary>
    public static void Clear()
    {
        _target = null;
        _spellScope = 0;
        InDot = InAction = false;
        _nextSwitch = 0f;
        _injectFrames = 0;
        _busyFrame = -1;
        _busy = null;
    }

    static float _nextSightCheck = -1f;

    /// <summary>
    /// Steers the camera's look transform toward the target each frame unless the game's camera is
    /// in dead-look, special-lock or R3Fix mode, or owned by someone else.
    /// </summary>
    public static void SteerCamera(CameraManager cm)
    {
        if (_target == null || cm == null) return;
        try
        {
            if (!cm._Running || cm._DeadLook || cm._SpecialLock || cm._R3FixCameraRunning) return;
            Player p = cm._Owner;
            if (p == null || !GameState.IsLocalPlayer(p) || p._LockTarget != null) return;
            RemotePlayer ghost = Current();
            if (ghost == null) return;
            Transform look = cm._CameraLookAtInfoTrans;
            if (!look.Alive()) return;
            Vector3 to = AimPoint(ghost) - look.position;
            // Within 0.5 units the direction is unstable, so the camera is left as it is.
            if (to.sqrMagnitude < 0.25f) return;

            Vector3 want = Quaternion.LookRotation(to).eulerAngles;
            Vector3 have = look.rotation.eulerAngles;
            float dt = Time.deltaTime;
            float yaw = PvpLockRules.Follow(have.y, want.y, YawFree, CameraPull, dt);
            // DeltaAngle turns Unity's 0-360 pitch into a signed angle (350 becomes -10), which is
            // then clamped to -30..CameraDownLimit; roll stays as it was.
            float pitch = Mathf.Clamp(Mathf.DeltaAngle(0f, want.x), -30f, CameraDownLimit);
            float nowPitch = PvpLockRules.Follow(Mathf.DeltaAngle(0f, have.x), pitch, PitchFree, CameraPull, dt);
            look.rotation = Quaternion.Euler(nowPitch, yaw, have.z);
        }
        catch (Exception e) { Log.Debug("[PvP lock] camera: " + e.Message); }
    }

    /// <summary>
    /// With no player held, this still runs when PvP is on, so a flick from an enemy lock can
    /// switch to a player.
    /// </summary>
    public static void AfterLateUpdate(PlayerMachine machine)
    {
        if (machine == null) return;
        if (_target == null)
        {
            CoopRuntime rt = HitRelay.Runtime;
            if (rt == null || !rt.Session.LocalPvp) return;
        }
        Player p;
        try { p = machine.Owner; }
        catch { return; }
        if (p == null || !GameState.IsLocalPlayer(p)) return;
        SwitchOnFlick(machine, p);
        FaceTarget(machine, p);
    }

    static void FaceTarget(PlayerMachine machine, Player p)
    {
        if (_target == null) return;
        try
        {
            // Facing is skipped while the machine is not rotating toward a target, or while the
            // game's enemy lock is active.
            if (machine._TargetRotate == ActorDefine.TargetRotateType.Idle) return;
            if (p._LockTarget != null) return;
            RemotePlayer ghost = Current();
            if (ghost == null) return;
            // When the run speed rate is below the animator speed rate, a rotate delay of 1 is set
            // and this frame's turn is skipped.
            if (p.GetRunSpeedRate() < machine._NowAnimatorSpeedRate) { machine._RotateDelay = 1f; return; }
            if (machine._TurnBackCannotMoveTimer > 0f) return;
            Vector3 to = AimPoint(ghost) - GameState.SafePosition(p);
            to.y = 0f;
            if (to.sqrMagnitude < 0.0001f) return;
            p.Rotate(to, Utility.UpdateLerpFix(LockFaceRate));
        }
        catch (Exception e) { Log.Debug("[PvP lock] facing: " + e.Message); }
    }

    /// <summary>
    /// Queues a synthetic flick for at least one frame, valid for 1 second, and clears the switch
    /// cooldown so it takes effect at once.
    /// </summary>
    public static void InjectFlick(float x, float y, int frames)
    {
        _injectX = x;
        _injectY = y;
        _injectFrames = Math.Max(1, frames);
        _injectUntil = Time.time + 1f;
        _nextSwitch = 0f;
    }

    /// <summary>
    /// Switches between targets on a flick measured on screen from the current target, or from
    /// screen centre when it is off screen. From a player lock, both enemies and other players
    /// compete; from an enemy lock, only players do. PvpLockRules.Pick chooses, and the cooldown
    /// then blocks repeat switches.
    /// </summary>
    static void SwitchOnFlick(PlayerMachine machine, Player p)
    {
        if (GhostRegistry.Count == 0 || Time.time < _nextSwitch) return;
        try
        {
            Monster enemy = p._LockTarget;
            bool onPlayer = _target != null && enemy == null;
            if (enemy == null && !onPlayer) return;
            // The game's own change-target timer keeps an enemy-to-player switch from following
            // right after an enemy switch.
            if (enemy != null && machine._ChangeTargetResetTimer > 0f) return;
            if (!ReadFlick(p, out float x, out float y)) return;
            if (onPlayer && Current() == null) return;
            if (GameState.SafeHp(p) <= 0f || Busy(p) != null) return;
            Camera cam = GameCamera();
            if (cam == null) return;
            float aspect = cam.aspect;
            Vector3 aimed = onPlayer ? AimPoint(_target) : EnemyPoint(enemy, p._LockTargetIndex);
            // Screen x is multiplied by aspect so horizontal and vertical offsets are in the same
            // units; the centre is therefore at 0.5 × aspect, not 0.5.
            if (!OnScreen(cam, aspect, aimed, out float ox, out float oy)) { ox = 0.5f * aspect; oy = 0.5f; }
            RemotePlayer player = BestPlayer(cam, aspect, p, onPlayer ? _target : null, ox, oy, x, y, out float toPlayer);
            Monster monster = null;
            int index = 0;
            float toEnemy = float.PositiveInfinity;
            if (onPlayer) monster = BestEnemy(cam, aspect, p, ox, oy, x, y, out index, out toEnemy);
            PvpLockRules.SwitchPick pick = PvpLockRules.Pick(monster != null, toEnemy, player != null, toPlayer);
            if (pick == PvpLockRules.SwitchPick.None)
            {
                _nextSwitch = Time.time + 0.1f;
                return;
            }
            _nextSwitch = Time.time + 0.3f;
            _injectFrames = 0;
            if (pick == PvpLockRules.SwitchPick.Enemy)
            {
                Release("switched to an enemy");
                p.SetTarget(monster, index);
                machine._ChangeTargetResetTimer = 0.3f;
                SwitchesToEnemy++;
            }
            else
            {
                // The enemy lock is cleared before Lock, because Invalid would otherwise release
                // the new player at once.
                if (enemy != null) p.SetTarget(null, 0);
                SwitchesToPlayer++;
                Lock(player, "switched to");
            }
        }
        catch (Exception e) { Log.Debug("[PvP lock] switch: " + e.Message); }
    }

    /// <summary>
    /// Injected input wins while it has frames left and has not expired; otherwise it is discarded
    /// and the game's camera input is read. Vertical input is inverted before use.
    /// </summary>
    static bool ReadFlick(Player p, out float x, out float y)
    {
        x = y = 0f;
        if (_injectFrames > 0 && Time.time <= _injectUntil)
        {
            _injectFrames--;
            x = _injectX;
            y = _injectY;
            return x * x + y * y > 0.000001f;
        }
        _injectFrames = 0;
        try
        {
            SyncValue<Vector2> sv = p._ActorModel?.CameraOriginInputDir;
            if (sv == null) return false;
            Vector2 dir = sv.Value;
            bool mouse = false;
            try { mouse = InputManager.Instance?.MouseMoveCamera ?? false; }
            catch { }
            if (!PvpLockRules.IsFlick(dir.x, dir.y, mouse)) return false;
            x = dir.x;
            y = -dir.y;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Picks the lowest SwitchScore among fightable, visible players within LockRange and near the
    /// screen, skipping the one already locked; on a tie the earlier player is kept.
    /// </summary>
    static RemotePlayer BestPlayer(Camera cam, float aspect, Player local, RemotePlayer locked,
        float ox, float oy, float fx, float fy, out float score)
    {
        score = float.PositiveInfinity;
        CoopRuntime rt = HitRelay.Runtime;
        if (rt == null || !rt.Session.LocalPvp) return null;
        Vector3 you = GameState.SafePosition(local);
        RemotePlayer best = null;
        foreach (RemotePlayer g in rt.Ghosts.All)
        {
            if (ReferenceEquals(g, locked)) continue;
            if (g?.PlayerComp == null || g.Tf == null || !g.IsVisible || g.IsDead) continue;
            if (!rt.Session.CanFight(g.Peer, GameState.CurrentLevelId)) continue;
            Vector3 p = AimPoint(g);
            if ((p - you).sqrMagnitude > LockRange * LockRange) continue;
            if (!OnScreen(cam, aspect, p, out float x, out float y)) continue;
            float s = PvpLockRules.SwitchScore(ox, oy, x, y, fx, fy);
            if (s >= score) continue;
            score = s;
            best = g;
        }
        return best;
    }

    /// <summary>
    /// Like BestPlayer for living, lockable, attackable monsters, aimed at lock point 0; a monster
    /// whose checks throw is skipped.
    /// </summary>
    static Monster BestEnemy(Camera cam, float aspect, Player local,
        float ox, float oy, float fx, float fy, out int index, out float score)
    {
        index = 0;
        score = float.PositiveInfinity;
        Monster best = null;
        Vector3 you = GameState.SafePosition(local);
        foreach (Monster m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
        {
            try
            {
                if (GameState.SafeHp(m) <= 0f || m.IsHide() || !m.CheckCanLock()) continue;
                if (!local.CheckCanAttackAbility(m.Cast<IActor>())) continue;
            }
            catch { continue; }
            Vector3 p = EnemyPoint(m, 0);
            if ((p - you).sqrMagnitude > LockRange * LockRange) continue;
            if (!OnScreen(cam, aspect, p, out float x, out float y)) continue;
            float s = PvpLockRules.SwitchScore(ox, oy, x, y, fx, fy);
            if (s >= score) continue;
            score = s;
            best = m;
        }
        return best;
    }

    /// <summary>
    /// Accepts points at least 0.1 in front of the camera and up to a quarter of the viewport
    /// beyond any edge; x is returned scaled by aspect.
    /// </summary>
    static bool OnScreen(Camera cam, float aspect, Vector3 world, out float x, out float y)
    {
        Vector3 v = cam.WorldToViewportPoint(world);
        x = v.x * aspect;
        y = v.y;
        return v.z > 0.1f && v.x > -0.25f && v.x < 1.25f && v.y > -0.25f && v.y < 1.25f;
    }

    /// <summary>
    /// Prefers the game camera manager's real camera while it is alive and enabled, then
    /// Camera.main, else null.
    /// </summary>
    internal static Camera GameCamera()
    {
        try
        {
            CameraManager cm = CameraManager._Instance_k__BackingField;
            Camera mine = cm.Alive() ? cm._RealCameraScript : null;
            if (mine.Alive() && mine.isActiveAndEnabled) return mine;
        }
        catch { }
        try
        {
            var c = Camera.main;
            return c.Alive() ? c : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns whether a scope was entered; pass that value to ExitMove so the scope is undone only
    /// when it was entered.
    /// </summary>
    public static bool EnterMove()
    {
        if (_target == null || Current() == null) return false;
        InDot = true;
        EnterSpell();
        return true;
    }

    public static void ExitMove(bool entered)
    {
        if (!entered) return;
        ExitSpell();
        InDot = false;
    }

    /// <summary>
    /// Same pairing as EnterMove/ExitMove, but it marks InAction instead of InDot.
    /// </summary>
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
}
