using AILimitCoop.Net;
using AILimitCoop.UI;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace AILimitCoop.Game;

// Markers. Pressing the key (or pad chord) marks what the player is looking at:
// the locked-on enemy, the enemy nearest the crosshair, or else the point the
// view ray hits. Marks are shared with the other players, expire after a few
// seconds, and each player keeps at most three on screen.
public sealed class PingMarkers
{
    /// <summary>
    /// Ages use Time.realtimeSinceStartup, so the game's time scale does not stretch a mark's life.
    /// </summary>
    public const float Life       = 8f;
    public const float FadeTime   = 1.5f;
    private const  int PerPeer    = 3;
    private const  float Cooldown = 0.35f;
    private const  float Reach    = 80f;

    // Enemy pick: within EnemyReach along the view ray, and either within
    // EnemyAngle degrees of it or within EnemyNear units of it.
    private const  float EnemyReach = 70f;
    private const  float EnemyAngle = 6f;
    private const  float EnemyNear  = 1.2f;

    private readonly CoopRuntime _rt;
    private readonly List<Mark> _marks = new();
    private float _nextAllowed;

    /// <summary>
    /// Sent counts own marks, test marks included. Dropped counts received marks rejected for the
    /// level or for an inactive game.
    /// </summary>
    public int Sent, Received, Dropped;

    public PingMarkers(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnMarker += Receive;
    }

    public IReadOnlyList<Mark> Marks => _marks;

    // Until this time the pad chord reads as held.
    public static float TestChordUntil;

    // Pad chord modifiers:
    //   - GameModifier: the game's own CheckStatus + UseSpecialSkillModifier
    //                   actions, read on the current pad.
    //   - LT / LB / RB / L3: one physical Gamepad control.
    public const string PadModifierGame = "GameModifier";
    public const string PadModifierLT = "LT";
    public const string PadModifierLB = "LB";
    public const string PadModifierRB = "RB";
    public const string PadModifierL3 = "L3";
    public static readonly string[] PadModifiers = { PadModifierGame, PadModifierLT, PadModifierLB, PadModifierRB, PadModifierL3 };

    // The game actions behind the GameModifier chord, cached and re-resolved
    // when a cached action's asset is gone.
    private static readonly string[] ModifierActionNames = { "CheckStatus", "UseSpecialSkillModifier" };
    private static readonly List<InputAction> _modifierActions = new();

    public const uint EnemyColor = 0xFF5A3C;

    public sealed class Mark
    {
        public byte    Peer;
        public bool    Own;
        public MarkerKind Kind;
        public int     InstanceId;
        public Vector3 Position;      // world point: the spot, or the enemy's position
        public float   Born;
        public Vector3 Anchor;        // where the marker draws (enemy: above the head)
    }

    /// <summary>
    /// A press is ignored while cooling down, disconnected, outside gameplay or loading. Errors
    /// while aiming or sending are logged and swallowed, so a press never throws.
    /// </summary>
    public void Pressed()
    {
        float now = Time.realtimeSinceStartup;
        if (now < _nextAllowed || !_rt.Session.IsConnected || !_rt.GameActive || _rt.Loading) return;
        // The cooldown is taken before aiming, so a press that finds nothing still waits 0.35 s.
        _nextAllowed = now + Cooldown;
        try
        {
            MarkerMsg msg = Aim();
            if (msg == null) return;
            // Own marks are added here directly, not through Receive.
            Add(msg, own: true);
            _rt.Session.SendMarker(msg);
            Sent++;
            Log.Debug($"[Ping] marked {(msg.Kind == MarkerKind.Enemy ? "an enemy" : "a spot")}");
        }
        catch (Exception ex) { Log.Debug($"[Ping] {ex.Message}"); }
    }

    // Deterministic entry for the self-test: no aiming involved.
    public bool MarkForTest(int instanceId, Vector3 at)
    {
        // This skips the cooldown and the game-state checks of Pressed. A negative id marks the
        // spot at `at`. Otherwise the enemy is marked at its own position and `at` is replaced.
        if (!_rt.Session.IsConnected) return false;
        var msg = new MarkerMsg { LevelId = GameState.CurrentLevelId, X = at.x, Y = at.y, Z = at.z };
        if (instanceId >= 0)
        {
            Monster m = _rt.MonsterIndex.Find(instanceId);
            if (m == null) return false;
            Vector3 p = GameState.SafePosition(m);
            msg.Kind = MarkerKind.Enemy; msg.InstanceId = instanceId;
            msg.X = p.x; msg.Y = p.y; msg.Z = p.z;
        }
        else msg.Kind = MarkerKind.Spot;
        Add(msg, own: true);
        _rt.Session.SendMarker(msg);
        Sent++;
        return true;
    }

    private MarkerMsg Aim()
    {
        Camera cam = GameCamera();
        if (cam == null) return null;

        Player me   = GameState.LocalPlayer;
        int    level = GameState.CurrentLevelId;

        // The enemy the player is locked on to wins outright.
        try
        {
            // Any failure reading the lock-on falls through to the crosshair pick below.
            Monster locked = me?._LockTarget;
            if (Il2CppUtil.Alive(locked) && !GameState.IsNpc(locked) && GameState.SafeHp(locked) > 0)
            {
                int id = GameState.MonsterInstanceId(locked);
                // A locked enemy without an id cannot be shared, so it falls through to the
                // crosshair pick.
                if (id >= 0)
                {
                    Vector3 pos = GameState.SafePosition(locked);
                    return new MarkerMsg { LevelId = level, Kind = MarkerKind.Enemy, InstanceId = id, X = pos.x, Y = pos.y, Z = pos.z };
                }
            }
        }
        catch { }

        Vector3 origin  = cam.transform.position;
        Vector3 forward = cam.transform.forward;

        // The world first: a wall in front limits how far an enemy may be marked,
        // and the nearest hit is the spot.
        float    wallDist  = Reach;
        Vector3? spot      = null;

        // The player's own colliders are skipped: the ray starts inside them.
        Transform self = null;
        try { self = me?.transform; } catch { }
        // RaycastAll returns hits in no set order.
        Il2CppStructArray<RaycastHit> hits = Physics.RaycastAll(origin, forward, Reach, -5, QueryTriggerInteraction.Ignore);
        if (hits != null)
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i].collider;
                // Shrinking wallDist keeps the nearest hit, and hits at or past it are skipped.
                if (col == null || hits[i].distance >= wallDist) continue;
                try { if (self != null && col.transform.IsChildOf(self)) continue; } catch { }
                if (IsGhost(col)) continue;      // another player's body is not a wall
                wallDist = hits[i].distance;
                spot = hits[i].point;
            }

        // The enemy under the crosshair: smallest angle off the view ray, within a
        // 6-degree cone or close to the ray, with a small penalty for distance.
        Monster best = null;
        float bestScore = float.MaxValue;
        foreach (Monster m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
        {
            if (!Il2CppUtil.Alive(m) || GameState.IsNpc(m) || GameState.SafeHp(m) <= 0) continue;
            // A hidden monster is not there to look at.
            try { if (m.IsHide()) continue; } catch { }
            Vector3 center = Center(m);
            Vector3 to     = center - origin;
            float   along  = Vector3.Dot(to, forward);
            // This skips what is behind or within 0.5 units of the camera, beyond EnemyReach, or
            // more than 3 units past the nearest hit. The slack keeps an enemy whose own collider
            // is that hit pickable.
            if (along <= 0.5f || along > EnemyReach || along > wallDist + 3f) continue;

            float perp  = (to - forward * along).magnitude;
            // At along 20, perp 1.2 gives about 3.4 degrees. At along 5 it gives about 13.5
            // degrees, which is rejected by angle but kept by EnemyNear.
            float angle = Mathf.Atan2(perp, along) * Mathf.Rad2Deg;
            // perp <= EnemyNear keeps a large target filling the screen centre pickable.
            if (angle > EnemyAngle && perp > EnemyNear) continue;

            // Each unit of distance costs 0.02 degrees. 2 degrees at 50 units scores 3.0 and beats
            // 3 degrees at 5 units, which scores 3.1.
            float score = angle + along * 0.02f;
            if (score < bestScore) { bestScore = score; best = m; }
        }

        if (best != null)
        {
            int id = GameState.MonsterInstanceId(best);
            // A best enemy without an id falls back to the spot.
            if (id >= 0)
            {
                Vector3 p = GameState.SafePosition(best);
                return new MarkerMsg { LevelId = level, Kind = MarkerKind.Enemy, InstanceId = id,
                    X = p.x, Y = p.y, Z = p.z };
            }
        }

        // With no hit and no enemy, the press marks nothing.
        if (spot == null) return null;
        Vector3 pt = spot.Value;
        return new MarkerMsg { LevelId = level, Kind = MarkerKind.Spot, X = pt.x, Y = pt.y, Z = pt.z };
    }

    // A ray hit on another player's body is not "a spot you are looking at".
    private bool IsGhost(Collider col)
    {
        try
        {
            IReadOnlyList<RemotePlayer> all = _rt.Ghosts.All;
            for (int i = 0; i < all.Count; i++)
            {
                Player gp = all[i]?.PlayerComp;
                if (gp != null && Il2CppUtil.Alive(gp) && col.transform.IsChildOf(gp.transform)) return true;
            }
        }
        catch { }
        return false;
    }

    private void Receive(MarkerMsg msg)
    {
        // A marker is only true in the level it was made in.
        if (msg.LevelId != GameState.CurrentLevelId || !_rt.GameActive) { Dropped++; return; }
        Received++;
        Add(msg, own: false);
    }

    // Three on screen per player; a fourth mark takes that player's oldest.
    private void Add(MarkerMsg msg, bool own)
    {
        // A locally built message has not set Sender, so own marks are filed under the local peer
        // id.
        byte peer = own ? _rt.Session.LocalPeerId : msg.Sender;

        int count = 0, oldest = -1;
        for (int i = 0; i < _marks.Count; i++)
            if (_marks[i].Peer == peer)
            {
                count++;
                if (oldest < 0 || _marks[i].Born < _marks[oldest].Born) oldest = i;
            }
        // Only one mark is removed. That holds the cap because every mark enters through here.
        if (count >= PerPeer && oldest >= 0) _marks.RemoveAt(oldest);

        // Anchor starts at the raw point until the next Refresh lifts it.
        Vector3 at = Il2CppUtil.MakeVec3(msg.X, msg.Y, msg.Z);
        _marks.Add(new Mark
        {
            Peer = peer, Own = own, Kind = msg.Kind, InstanceId = msg.InstanceId,
            Position = at, Anchor = at, Born = Time.realtimeSinceStartup,
        });
    }

    // Called every frame: an enemy that moved is marked where it is, one that
    // died frees its slot.
    public void Refresh()
    {
        float now = Time.realtimeSinceStartup;
        // The loop runs backwards so RemoveAt does not skip the following mark.
        for (int i = _marks.Count - 1; i >= 0; i--)
        {
            Mark mk = _marks[i];
            // Expiry is checked first, for every kind.
            if (now - mk.Born > Life) { _marks.RemoveAt(i); continue; }
            if (mk.Kind != MarkerKind.Enemy) { mk.Anchor = mk.Position; continue; }

            // An enemy that can no longer be found keeps its mark 2 units above its last position
            // until Life runs out.
            Monster m = null;
            try { m = _rt.MonsterIndex.Find(mk.InstanceId); } catch { }
            if (m != null && Il2CppUtil.Alive(m))
            {
                // A dead enemy's mark goes before its Life is up.
                if (GameState.SafeHp(m) <= 0) { _marks.RemoveAt(i); continue; }
                Vector3 p = GameState.SafePosition(m);
                mk.Position = p;
                float  h  = Height(m);
                // Short enemies get the marker just above the head, tall ones at half height
                // capped at 6. Height 2 gives 2.4, height 8 gives 4, height 20 gives 6.
                mk.Anchor = Il2CppUtil.MakeVec3(p.x, p.y + (h <= 3f ? h + 0.4f : Mathf.Min(h * 0.5f, 6f)), p.z);
            }
            else
                mk.Anchor = Il2CppUtil.MakeVec3(mk.Position.x, mk.Position.y + 2f, mk.Position.z);
        }
    }

    public void Clear() => _marks.Clear();

    // ── Supporting ──────────────────────────────────────────────────────

    private static Vector3 Center(Monster m)
    {
        Vector3 p = GameState.SafePosition(m);
        return Il2CppUtil.MakeVec3(p.x, p.y + Height(m) * 0.5f, p.z);
    }

    private static float Height(Monster m)
    {
        try
        {
            float h = m.GetCharactorHeight();
            // NaN, infinite or out-of-range heights fall back to 2 units.
            if (float.IsFinite(h) && h > 0.3f && h < 30f) return h;
        }
        catch { }
        return 2f;
    }

    // The modifier half of the pad chord, or false when pad pings are off.
    // GameModifier counts a press of any control of the game's modifier actions
    // on the current pad; without such controls it falls back to LT.
    public static bool PadChordHeld(CoopRuntime rt)
    {
        if (!CoopConfig.PadPing.Value || !rt.Session.IsConnected) return false;
        // The test window only applies once pad pings are on and the session is connected.
        if (Time.realtimeSinceStartup < TestChordUntil) return true;
        try
        {
            Gamepad pad = Gamepad.current;
            if (pad == null) return false;
            switch (CoopConfig.PadPingModifier.Value)
            {
                case PadModifierLT: return pad.leftTrigger.ReadValue() >= 0.5f;
                case PadModifierLB: return pad.leftShoulder.isPressed;
                case PadModifierRB: return pad.rightShoulder.isPressed;
                case PadModifierL3: return pad.leftStickButton.isPressed;
                default:
                {
                    bool anyRead = false;
                    // anyRead is set by any control on this pad, pressed or not. LT only stands in
                    // when the game's actions have nothing on this pad.
                    foreach (InputAction action in ModifierActions())
                    {
                        ReadOnlyArray<InputControl> controls = action.controls;
                        for (int i = 0; i < controls.Count; i++)
                        {
                            InputControl c = controls[i];
                            // The actions may be bound to other pads or devices, so only controls
                            // on the current pad count.
                            if (c == null || c.device == null || c.device.deviceId != pad.deviceId) continue;
                            anyRead = true;
                            if (c.EvaluateMagnitude() >= 0.5f) return true;
                        }
                    }
                    // No game modifier control on this pad: LT keeps the chord usable.
                    return !anyRead && pad.leftTrigger.ReadValue() >= 0.5f;
                }
            }
        }
        catch { return false; }
    }

    public static string PadChordText() =>
        !CoopConfig.PadPing.Value ? "OFF"
        : CoopConfig.PadPingModifier.Value == PadModifierGame ? "MODIFIER + R3"
        : CoopConfig.PadPingModifier.Value + " + R3";

    // OFF → GAME → LT → LB → RB → L3 → OFF.
    public static void CyclePadChord()
    {
        if (!CoopConfig.PadPing.Value)
        {
            CoopConfig.PadPing.Value = true;
            CoopConfig.PadPingModifier.Value = PadModifierGame;
            return;
        }
        // An unknown stored modifier turns pad pings off, the same as stepping past L3.
        int at = System.Array.IndexOf(PadModifiers, CoopConfig.PadPingModifier.Value);
        if (at < 0 || at + 1 >= PadModifiers.Length) CoopConfig.PadPing.Value = false;
        else CoopConfig.PadPingModifier.Value = PadModifiers[at + 1];
    }

    // The game's modifier actions from the first input asset that has them,
    // cached until a cached action or its asset is gone.
    private static List<InputAction> ModifierActions()
    {
        // The cache counts as valid only when it is non-empty, so an empty lookup is repeated on
        // every call.
        if (_modifierActions.Count > 0 && _modifierActions.TrueForAll(a => a != null && Il2CppUtil.Alive(a.actionMap?.asset)))
            return _modifierActions;
        _modifierActions.Clear();
        try
        {
            foreach (UnityEngine.Object o in Il2CppUtil.Each(Resources.FindObjectsOfTypeAll(Il2CppType.Of<InputActionAsset>())))
            {
                // Assets without the GamePadPlayerInput map are skipped. The first asset giving at
                // least one action ends the search.
                InputActionMap map = o?.TryCast<InputActionAsset>()?.FindActionMap("GamePadPlayerInput");
                if (map == null) continue;
                foreach (string name in ModifierActionNames)
                {
                    InputAction a = map.FindAction(name);
                    if (a != null) _modifierActions.Add(a);
                }
                if (_modifierActions.Count > 0) break;
            }
        }
        catch (Exception ex) { Log.Debug("[Ping] pad modifier lookup: " + ex.Message); }
        return _modifierActions;
    }

    // One entry per game modifier action, with the paths of its controls.
    public static string DescribePadModifier()
    {
        List<string> parts = new();
        try
        {
            foreach (InputAction a in ModifierActions())
            {
                ReadOnlyArray<InputControl> cs = a.controls;
                List<string> paths = new();
                for (int i = 0; i < cs.Count; i++) if (cs[i] != null) paths.Add(cs[i].path);
                parts.Add(a.name + "=[" + string.Join(", ", paths) + "]");
            }
        }
        catch (Exception ex) { parts.Add("error " + ex.Message); }
        return parts.Count == 0 ? "no game modifier action found (LT fallback)" : string.Join(" ", parts);
    }

    // The game's own camera, or Camera.main when it is not available.
    internal static Camera GameCamera()
    {
        try
        {
            CameraManager manager = ProcedureMonoSingleton<CameraManager>._Instance_k__BackingField;
            Camera cam = Il2CppUtil.Alive(manager) ? manager._RealCameraScript : null;
            // The game's camera is used only while it is active and enabled.
            if (Il2CppUtil.Alive(cam) && cam.isActiveAndEnabled) return cam;
        }
        catch { }
        try
        {
            Camera cam = Camera.main;
            return Il2CppUtil.Alive(cam) ? cam : null;
        }
        catch { return null; }
    }

    // Enemies draw in the enemy color, spots in the marking player's color.
    public static uint ColorOf(Mark m) =>
        m.Kind == MarkerKind.Enemy ? EnemyColor : PlayerColors.Bright(CoopRuntime.Instance?.Session, m.Peer);

    public string Describe() => $"pings(shown={_marks.Count} sent={Sent} received={Received} dropped={Dropped})";
}
