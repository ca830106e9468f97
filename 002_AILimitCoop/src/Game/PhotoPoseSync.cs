/*
 * Sends the photo mod's pose on this machine's own character to peers and holds each peer's ghost
 * in the pose that peer reports. Receive, driven by the session event, only stores the latest
 * message per sender. Tick then sends the local pose when it changes and, for each peer, applies
 * or releases the hold. A peer is dropped once its ghost is gone or its pose is older than the
 * lease. Tick does nothing unless the photo mod supports pose sharing.
 */
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Shares the pose the optional photo mod shows on this machine's own character with the other
/// players, and holds each teammate's character in the pose they share.
/// </summary>
public sealed partial class PhotoPoseSync
{
    private readonly CoopRuntime _rt;
    private readonly Dictionary<byte, Remote> _remote = new();
    private string _sentClip = "";
    private float _sentMoment;
    private bool _sentHidden;
    /// <summary>
    /// Starting at -10 lets the first send pass the gap and heartbeat checks at once.
    /// </summary>
    private float _lastSend = -10f;
    /// <summary>
    /// Reused each tick to collect peers for removal after the loop, since the dictionary cannot
    /// change while it is enumerated.
    /// </summary>
    private readonly List<byte> _drop = new();

    /// <summary>Counters for the debug line.</summary>
    public int Sent { get; private set; }

    public int Received { get; private set; }
    public int Held { get; private set; }
    public int Released { get; private set; }

    public PhotoPoseSync(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnPhotoPose += Receive;
    }

    public string Describe()
    {
        int holding = 0;
        string held = "";
        foreach (var (pid, r) in _remote)
        {
            // Counts only holds that are still applying a pose.
            if (r.Hold == null || r.HeldClip == null || !PhotoBridge.HoldHeld(r.Hold))
                continue;
            holding++;
            bool drawn = false;
            try { drawn = _rt.Ghosts.Get(pid)?.PlayerComp?.IsHoldWeapon() ?? false; } catch { }
            held += $" {pid}:{r.HeldClip}@{r.HeldMoment:0.00}/{(drawn ? "drawn" : "away")}{(r.Hidden ? "/noweapon" + PhotoBridge.HoldWeaponParts(r.Hold) : "")}";
        }

        return $"photoPoses(sync={PhotoBridge.PoseSync} sent={Sent} received={Received} held={Held} released={Released} holding={holding}{held} local=[{_sentClip}])";
    }

    /// <summary>
    /// Keeps only the newest pose per sender; it is applied on the next Tick, not here.
    /// </summary>
    private void Receive(PhotoPoseMsg msg)
    {
        if (!_remote.TryGetValue(msg.Sender, out var r))
            _remote[msg.Sender] = r = new Remote();
        r.Clip = msg.Clip ?? "";
        r.Moment = msg.Moment;
        r.Hidden = msg.WeaponsHidden;
        r.Level = msg.LevelId;
        r.At = UnityEngine.Time.realtimeSinceStartup;
        Received++;
    }

    /// <summary>Sends this side's pose on a change, and applies every peer's pose on every tick.</summary>
    public void Tick(float now)
    {
        if (!PhotoBridge.PoseSync)
            return;

        if (!_rt.Session.IsConnected || !_rt.GameActive || _rt.Loading)
        {
            if (_remote.Count > 0)
                Clear();
            _sentClip = "";
            return;
        }

        // Replaces the caller's time with the clock Receive stamps into At, so lease ages compare
        // like with like.
        now = UnityEngine.Time.realtimeSinceStartup;
        SendLocal(now);

        _drop.Clear();
        foreach (var (pid, r) in _remote)
        {
            var rp = _rt.Ghosts.Get(pid);
            bool want = r.Clip.Length > 0 && now - r.At < ReceiverLease &&
                        rp != null && rp.IsVisible && !rp.IsDead && r.Level == _rt.LevelId &&
                        rp.LevelId == _rt.LevelId && Il2CppUtil.Alive(rp.Anim);
            if (!want)
            {
                Release(r);
                // A peer still in the level with a stale or empty pose keeps its entry but loses
                // its hold; only a missing ghost or an expired lease drops it.
                if (rp == null || now - r.At >= ReceiverLease)
                    _drop.Add(pid);
                continue;
            }

            try { Apply(pid, r, rp!); }
            catch (Exception ex)
            {
                // Failed keeps a repeating error from logging more than once per peer.
                if (!r.Failed) { r.Failed = true; Log.Warn($"[Photo] pose of peer {pid}: {ex.Message}"); }
                Release(r);
            }
        }
        foreach (var pid in _drop)
            _remote.Remove(pid);
    }

    private void SendLocal(float now)
    {
        PhotoBridge.LocalPose(out var clip, out var moment, out var hidden);
        clip ??= "";
        // A clip name longer than 64 characters is sent as no pose.
        if (clip.Length > 64)
            clip = "";

        bool stateChanged = clip != _sentClip;
        // Example: a moment of 0.500 after sending 0.500 is not progress at 0.503 but is at 0.505,
        // and it is sent only once 0.10 s have passed since the last send.
        bool progress = clip.Length > 0 && (hidden != _sentHidden || Math.Abs(moment - _sentMoment) > MomentStep);
        bool refresh = clip.Length > 0 && now - _lastSend >= Heartbeat;
        // A change of clip, including to empty, is sent at once; an unchanged pose is resent every
        // 3 s.
        if (!(stateChanged | (progress && now - _lastSend >= MinSendGap) | refresh))
            return;

        _sentClip = clip;
        _sentMoment = moment;
        _sentHidden = hidden;
        _lastSend = now;
        // Only the sent moment is clamped to 0..1; _sentMoment keeps the raw value for the next
        // progress check.
        _rt.Session.SendPhotoPose(new PhotoPoseMsg
        {
            LevelId = _rt.LevelId,
            Clip = clip,
            Moment = Math.Clamp(moment, 0f, 1f),
            WeaponsHidden = hidden,
        });
        Sent++;
    }

    private void Release(Remote r)
    {
        // A null HeldClip means nothing is held, so a repeat release does nothing and is not
        // counted.
        if (r.Hold == null || r.HeldClip == null)
            return;
        PhotoBridge.HoldRelease(r.Hold);
        r.HeldClip = null;
        r.HeldAnim = IntPtr.Zero;
        Released++;
        Log.Info("[Photo] a pose shown on a teammate was released");
    }

    public void Clear()
    {
        foreach (var r in _remote.Values)
            Release(r);
        _remote.Clear();
    }

    private const float MinSendGap = 0.10f;       // shortest gap between sends while the pose progresses
    private const float MomentStep = 0.004f;      // smallest progress change worth sending
    private const float Heartbeat = 3.0f;         // resend of an unchanged pose
    private const float ReceiverLease = 10.0f;    // a received pose is dropped after this long without news

    /// <summary>
    /// Clip, Moment, Hidden, At and Level hold the last message; Hold and the Held fields hold what
    /// is being applied.
    /// </summary>
    private sealed class Remote
    {
        public string Clip = "";
        public float Moment;
        public bool Hidden;
        public float At;
        public int Level;
        public object Hold;
        public string HeldClip;
        public float HeldMoment;
        public IntPtr HeldAnim;
        public bool Failed;
    }
}
