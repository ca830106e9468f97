using AILimitCoop.Util;
using Il2CppUnity = UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Stops the player from staying inside a teammate's body after a boss
/// cutscene.
///
/// The rule (CutsceneSpacingRule) acts only inside a window. The window
/// opens for a few seconds after a show state ends, or after the body jumps
/// while a boss cutscene is recent. Inside that window the rule acts only
/// while this player actually stands inside another player's body. Ghosts
/// that stand inside this body during a show state are hidden (SpacingHidden)
/// and shown again as soon as they no longer overlap.
///
/// Only the peer that yields (the higher id) steps aside, and only once the
/// overlap has lasted for the settle time. The step goes to the first offset
/// of its slot that is free of other bodies, not behind a wall, and on a
/// usable floor.
/// </summary>
public sealed class CutsceneSpacing
{
    private readonly CoopRuntime _rt;

    /// <summary>
    /// Position seen on the previous tick. Without a previous sample (_hasLast false), a placement
    /// jump cannot be measured, so the first tick after Reset never arms by jump.
    /// </summary>
    private float _lastX, _lastY, _lastZ;
    private bool _hasLast;
    private string _lastState = "";

    public int Armed;
    public int Steps;
    public int Blocked;
    public int HiddenNow;
    public int HiddenTotal;
    public string LastStep = "none";
    /// <summary>
    /// Time at which the arm window closes; -1 means no window is open.
    /// </summary>
    private float _armedUntil = -1f;
    /// <summary>When this client was first seen inside a teammate with
    /// the arm active; -1 = not overlapping. The overlap has to persist
    /// for the settle time before anything moves.</summary>
    private float _overlapSince = -1f;
    private string _armedBy = "";

    /// <summary>
    /// Reused by StepAside so collecting peer ids does not allocate a list on every step.
    /// </summary>
    private readonly System.Collections.Generic.List<byte> _here = new(4);
    private readonly System.Collections.Generic.HashSet<byte> _seen = new();

    public CutsceneSpacing(CoopRuntime rt) { _rt = rt; }

    public void Tick(float now)
    {
        var player = GameState.LocalPlayer;
        // Any of these conditions also shows every ghost the rule hid, so nothing stays hidden
        // after loading or after the option is turned off.
        if (player == null || _rt.Loading || !CoopConfig.CutsceneSpacing.Value
            || _rt.Ghosts.Count == 0)
        {
            Reset();
            return;
        }

        var stateName = GameState.SafeStateName(player);
        var pos = GameState.SafePosition(player);
        bool show = CutsceneSpacingRule.IsShowState(stateName);
        bool recent = _rt.Encounters.BossCutsceneRecent(
            CutsceneSpacingRule.BossCutsceneSeconds);

        // A show state that just ended can leave the player placed on a teammate.
        if (recent && !show && CutsceneSpacingRule.IsShowState(_lastState))
            Arm(now, $"{_lastState} ended");

        // A placement moves the body without a new cutscene starting.
        if (recent && _hasLast && !show)
        {
            // Compares squared lengths to avoid a square root. With PlacementJump 4 m, a move of
            // more than 16 squared metres in one tick arms.
            float dx = pos.x - _lastX, dy = pos.y - _lastY, dz = pos.z - _lastZ;
            if (dx * dx + dy * dy + dz * dz
                > CutsceneSpacingRule.PlacementJump * CutsceneSpacingRule.PlacementJump)
                Arm(now, "a placement");
        }

        // Stored only after both checks, so they compare against the previous tick rather than
        // this one.
        _lastState = stateName;
        _lastX = pos.x; _lastY = pos.y; _lastZ = pos.z;
        _hasLast = true;

        // Runs before the early returns so that hiding is updated on every tick, including during
        // a show state, when the step logic below does nothing.
        HideInside(show && recent, pos);

        // A new show state, an old cutscene or a closed window drops any overlap in progress, so
        // the settle time starts again from zero.
        if (show || !recent || now >= _armedUntil) { _overlapSince = -1f; return; }
        // A dead body is not moved.
        if (GameState.SafeHp(player) <= 0f) return;
        // Only the peer that yields moves, so two overlapping players never
        // both step aside.
        if (!InsideLowerPeer(pos)) { _overlapSince = -1f; return; }
        // One frame inside is not an overlap: it has to persist for the
        // settle time.
        if (_overlapSince < 0f) { _overlapSince = now; return; }
        if (now - _overlapSince < CutsceneSpacingRule.Settle) return;

        StepAside(player, pos);
        // One step per window. A further move needs a new Arm.
        _armedUntil = -1f;
        _overlapSince = -1f;
    }

    private void Arm(float now, string why)
    {
        _armedUntil = now + CutsceneSpacingRule.ArmSeconds;
        _armedBy = why;
        Armed++;
    }

    /// <summary>The windows are over: show whoever the rule hid and forget
    /// the body's track so a later cutscene starts from nothing.</summary>
    private void Reset()
    {
        _hasLast = false;
        _lastState = "";
        _armedUntil = -1f;
        _overlapSince = -1f;
        _seen.Clear();
        // Nothing is hidden, so the loop over ghosts can be skipped.
        if (HiddenNow == 0) return;
        foreach (var g in _rt.Ghosts.All)
            if (g != null) g.SpacingHidden = false;
        HiddenNow = 0;
    }

    private static bool Inside(RemotePlayer g, Il2CppUnity.Vector3 pos)
    {
        // Ghosts with no state yet, dead ones, or ones in another level never count as
        // overlapping.
        if (g == null || !g.HasState || g.IsDead
            || g.LevelId != GameState.CurrentLevelId) return false;
        var gp = g.Position;
        return CutsceneSpacingRule.Overlaps(gp.x - pos.x, gp.y - pos.y, gp.z - pos.z);
    }

    /// <summary>Sets each ghost's hidden flag: on while it stands in this
    /// body during a show state, off the moment the window closes or it
    /// steps clear.</summary>
    private void HideInside(bool showing, Il2CppUnity.Vector3 pos)
    {
        int hidden = 0;
        foreach (var g in _rt.Ghosts.All)
        {
            if (g == null) continue;
            bool want = showing && Inside(g, pos);
            // Counts a ghost each time it becomes hidden, not each frame it stays hidden.
            if (want && !g.SpacingHidden) HiddenTotal++;
            g.SpacingHidden = want;
            if (want) hidden++;
        }
        HiddenNow = hidden;
    }

    /// <summary>Whether this client stands in the body of a teammate that
    /// it has to yield to.</summary>
    private bool InsideLowerPeer(Il2CppUnity.Vector3 pos)
    {
        byte me = _rt.Session.LocalPeerId;
        foreach (var g in _rt.Ghosts.All)
            if (Inside(g, pos) && CutsceneSpacingRule.Yields(me, g.Peer.Id)) return true;
        return false;
    }

    /// <summary>Steps to the first offset of this client's slot that is
    /// free of other bodies, not across a wall, and on a usable floor.
    /// No clear offset means no move.</summary>
    private void StepAside(Player p, Il2CppUnity.Vector3 pos)
    {
        byte me = _rt.Session.LocalPeerId;
        _here.Clear();
        // Unlike Inside, this has no IsDead check, so dead ghosts in this level still count toward
        // the slot.
        foreach (var g in _rt.Ghosts.All)
            if (g != null && g.HasState && g.LevelId == GameState.CurrentLevelId)
                _here.Add(g.Peer.Id);

        // For example, me = 3 with ghosts {1, 2, 5} gives slot 2.
        int slot = CutsceneSpacingRule.Slot(me, _here);
        // Used when the root cannot be read, so the offsets still have a direction.
        var fwd = Il2CppUnity.Vector3.forward;
        try
        {
            var root = GameState.SafeRoot(p);
            if (root != null) fwd = root.forward;
        }
        catch { }

        // Everything but the player's own layer.
        int mask = -1;
        try
        {
            var cc = p.GetCharacterController();
            if (Il2CppUtil.Alive(cc))
                mask &= ~(1 << cc.gameObject.layer);
        }
        catch { }

        foreach (var (dx, dz) in CutsceneSpacingRule.Offsets(slot, fwd.x, fwd.z))
        {
            // Keeps the player's height. Floor replaces y with the surface found.
            var spot = new Il2CppUnity.Vector3(pos.x + dx, pos.y, pos.z + dz);
            // The overlap test is pure arithmetic and runs before the two physics casts.
            if (Taken(spot)) continue;
            if (!Clear(pos, spot, mask)) continue;
            if (!Floor(spot, pos.y, mask, out var y)) continue;
            spot.y = y;

            try
            {
                p.SetPosition(spot, true, new Il2CppSystem.Nullable<Il2CppUnity.Vector3>(), true);
            }
            catch (System.Exception e)
            {
                Log.Warn("[Spacing] step aside: " + e.Message);
                // A failed move is neither counted as a step nor as blocked. The caller still
                // closes the window.
                return;
            }
            Steps++;
            // For example, an offset of (1.2, 0) logs 1.2 m.
            float distance = UnityMath.Sqrt(dx * dx + dz * dz);
            LastStep = $"slot {slot}, {distance:F1} m after {_armedBy}";
            Log.Info($"[Spacing] stood inside a teammate after {_armedBy}; " +
                     $"stepped {distance:F1} m aside (slot {slot})");
            return;
        }
        // All eight offsets failed one of the three checks.
        Blocked++;
        LastStep = $"slot {slot} blocked after {_armedBy}";
        Log.Info($"[Spacing] stood inside a teammate after {_armedBy}; " +
                 $"no free spot around (slot {slot}), stayed");
    }

    /// <summary>Whether another body already stands around this spot.</summary>
    private bool Taken(Il2CppUnity.Vector3 spot)
    {
        foreach (var g in _rt.Ghosts.All)
            if (Inside(g, spot)) return true;
        return false;
    }

    /// <summary>Nothing solid between here and there at one metre above
    /// the feet, so a step never goes through a wall.</summary>
    private static bool Clear(Il2CppUnity.Vector3 from, Il2CppUnity.Vector3 to, int mask)
    {
        // Raised one metre so that low ground bumps and slopes between the two points do not count
        // as a wall.
        var a = new Il2CppUnity.Vector3(from.x, from.y + 1f, from.z);
        var b = new Il2CppUnity.Vector3(to.x, to.y + 1f, to.z);
        try
        {
            // Triggers are ignored. Any exception counts as blocked.
            return !Il2CppUnity.Physics.Linecast(a, b, mask, Il2CppUnity.QueryTriggerInteraction.Ignore);
        }
        catch { return false; }
    }

    /// <summary>Casts down from above the spot and accepts the first
    /// surface hit if it lies within the usable band around the player's
    /// height (CutsceneSpacingRule.FloorUsable).</summary>
    private static bool Floor(Il2CppUnity.Vector3 spot, float playerY, int mask, out float y)
    {
        // Holds the player's height on failure. The caller uses y only when this returns true.
        y = playerY;
        try
        {
            // Starts FloorAbove + 0.5 = 1.3 m above the feet. The range of 1.3 + 1.2 = 2.5 m
            // reaches FloorBelow under them.
            var start = new Il2CppUnity.Vector3(spot.x,
                playerY + CutsceneSpacingRule.FloorAbove + 0.5f, spot.z);
            float range = CutsceneSpacingRule.FloorAbove + 0.5f + CutsceneSpacingRule.FloorBelow;
            if (!Il2CppUnity.Physics.Raycast(start, Il2CppUnity.Vector3.down, out var hit, range,
                    mask, Il2CppUnity.QueryTriggerInteraction.Ignore))
                return false;
            y = hit.point.y;
            // A hit in the extra half metre above the band is rejected, so a low overhang fails
            // the spot instead of being cast through.
            return CutsceneSpacingRule.FloorUsable(playerY, y);
        }
        catch
        {
            return false;
        }
    }

    public string Describe() =>
        $"spacing(armed={Armed} steps={Steps} blocked={Blocked} hiddenNow={HiddenNow} " +
        $"hiddenTotal={HiddenTotal} last={LastStep})";
}
