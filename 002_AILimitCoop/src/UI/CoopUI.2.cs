/*
 * Draws the co-op overlay each IMGUI pass: the compact party HUD, health bars over allies, the
 * chat feed and input line, toasts, a spectator banner and the full party menu with its session,
 * roster, moderation and rules panels. Draw is the entry point. It builds a display model at most
 * every 0.1 s in RefreshParty and keeps per-peer views keyed by peer id. It then paints through a
 * UnityPartyCanvas that EnsureStyles creates, and restores Unity's GUI state afterwards. Menu
 * clicks change CoopConfig values or call into CoopRuntime and its Session. Chat opening is gated
 * so that the key press that opens the line cannot submit it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using AILimitCoop.Game;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace AILimitCoop.UI;

/// <summary>
/// The co-op interface: a compact session HUD, the party menu, ally health bars, chat,
/// toasts and a spectator banner. Every control routes back into CoopRuntime, so the
/// UI layer stays thin.
/// </summary>
public sealed class CoopUI
{
    /// <summary>
    /// Fallback anchor height for ally bars, used until CharacterHeight has a plausible measured
    /// sample.
    /// </summary>
    private const float DefaultCharacterHeight = 1.7f;
    // Clear space above a character's measured height.
    private const float AllyBarClearance = 0.2f;

    // Text sits just right of the action-hint column and above the
    // mouse/keyboard hint glyphs at the very bottom of the screen.
    private const float ChatLeft = 28f;
    /// <summary>
    /// Distance in scaled units from the screen bottom to the bottom of the chat input row;
    /// ChatInputTop subtracts a further 30 for the row itself.
    /// </summary>
    private const float ChatBottomMargin = 180f;
    /// <summary>
    /// Name given to the IMGUI text field so GUI.FocusControl can keep keyboard focus on it each
    /// pass.
    /// </summary>
    private const string ChatControlName = "AILimitCoopChat";

    /// <summary>
    /// Used here both as the text size of headings and the encounter line and as the cut length for
    /// names in the PvP status text.
    /// </summary>
    public const int StatusNameLength = 16;

    /// <summary>
    /// Packed colour values passed to UnityPartyCanvas.ColorOf and to the canvas drawing calls.
    /// </summary>
    private const uint TextColor = 15262937u;
    private const uint MutedColor = 11184543u;
    private const uint WarningColor = 12954232u;
    private const uint HealthyColor = 13225156u;
    private const uint DangerColor = 13994619u;
    private const uint BackdropColor = 395016u;
    private const uint SurfaceColor = 1645083u;
    private const uint BorderColor = 4539971u;
    private const uint FieldColor = 2434599u;

    /// <summary>
    /// The runtime that owns the session, ghosts, level state and menu visibility; every control
    /// reads or acts through it.
    /// </summary>
    private readonly CoopRuntime _rt;
    /// <summary>
    /// Created by EnsureStyles; while it is null no drawing happens and HasStyles reports false.
    /// </summary>
    private UnityPartyCanvas _canvas;
    /// <summary>
    /// Realtime before which EnsureStyles will not retry after a failure.
    /// </summary>
    private float _styleRetryAt;
    /// <summary>
    /// _menuPainted resets whenever the menu is hidden; _menuPaintLogged stays set so the
    /// first-repaint log lines appear once per run.
    /// </summary>
    private bool _menuPainted, _menuPaintLogged;
    private GUIStyle _buttonStyle, _fieldStyle, _chatFieldStyle;
    /// <summary>
    /// Join address shown in the direct-connection field; loaded lazily from config and written
    /// back to config on every edit.
    /// </summary>
    private string _address;
    // Notices (value, expiry-seconds) newest last - bounded so a spammy event
    // can't grow the list or its screen space.
    private readonly List<(string Text, float Until)> _notices = new(4);
    /// <summary>
    /// _nextViewRefresh throttles RefreshParty; _lastViewRefresh supplies the elapsed time that
    /// drives the health trail animation.
    /// </summary>
    private float _nextViewRefresh, _lastViewRefresh;
    // Refresh the local name at human speed (a renamed player still appears
    // within ~2s) instead of every pass.
    private float _nextNameRefresh;
    private string _localName = "Player";
    /// <summary>
    /// All party rows, the local player first; the menu roster pages through this list.
    /// </summary>
    private readonly List<PartyMemberView> _members = new(16);
    /// <summary>
    /// Remote members only, in Session.Peers order; the HUD draws these.
    /// </summary>
    private readonly List<PartyMemberView> _allies = new(15);
    // A peer's view is removed only when Session has really released that peer object.
    private sealed class PeerView
    {
        /// <summary>
        /// The exact peer object this view was built for; a different object under the same id
        /// makes the view stale.
        /// </summary>
        public Peer Peer;
        public readonly PartyMemberView View = new();
        /// <summary>
        /// Last detail inputs, kept so the detail string is rebuilt only when one of them changes;
        /// -1 starts them as never set.
        /// </summary>
        public int DetailKind = -1, DetailDistance = -1, DetailPing = -1;
        /// <summary>
        /// Last hp and max used for the health label; NaN forces the first SetHealth call to build
        /// the text.
        /// </summary>
        public float HealthHp = float.NaN, HealthMax = float.NaN;
    }
    /// <summary>
    /// Per-peer view state keyed by peer id, so health trails and cached labels survive between
    /// refreshes.
    /// </summary>
    private readonly Dictionary<byte, PeerView> _peerViews = new();
    /// <summary>
    /// Scratch list of ids to drop, so the dictionary is not changed while it is being enumerated.
    /// </summary>
    private readonly List<byte> _departed = new();
    private readonly PartyMemberView _local = new();
    /// <summary>
    /// The local player's equivalent of PeerView.HealthHp and HealthMax.
    /// </summary>
    private float _localHealthHp = float.NaN, _localHealthMax = float.NaN;
    private bool _details;
    private int _partyPage;
    private bool _managePlayers;
    private bool _showBans;
    private bool _showRules;
    private float _nextRulesRefresh;
    private int _moderationPage;
    /// <summary>
    /// Mouse position captured by DrawMenu after the menu scale is applied; Button uses it for
    /// hover so both share one coordinate space.
    /// </summary>
    private Vector2 _mouse;
    /// <summary>
    /// Set once the IMGUI address field throws; from then on the address is only displayed and must
    /// be set in config.
    /// </summary>
    private bool _fieldUnavailable;
    /// <summary>
    /// Set once the IMGUI chat field throws; chat typing then goes through TypeBasic.
    /// </summary>
    private bool _chatFieldUnavailable;
    private readonly List<AllyBarPlacement> _allyBars = new(15);
    /// <summary>
    /// Tallest plausible local character height seen so far; zero until the first good sample.
    /// </summary>
    private float _measuredHeight;
    private float _nextHeightSample;
    private bool _allyBarErrorLogged;
    /// <summary>
    /// _spectatorFor caches the name instance the banner text was built from; _status caches the
    /// unsplit session status message.
    /// </summary>
    private string _spectatorFor, _status;
    private (string First, string Remainder) _statusLines;
    /// <summary>
    /// Inputs the connection label was last built from; the int.MinValue ping makes the first
    /// comparison miss.
    /// </summary>
    private (bool Active, bool Host, bool Connected, bool Steam, int HostPing, bool Pvp) _connectionKey = (false, false, false, false, int.MinValue, false);
    private string _connectionText = "OFFLINE";
    /// <summary>
    /// int.MinValue cannot match a key value on the first call, so the label text is built the
    /// first time.
    /// </summary>
    private int _menuKeyValue = int.MinValue;
    private string _menuKeyText = "", _spectatorText = "";

    // Chat: a bounded feed plus a one-line input that opens on the native chat key.
    private readonly ChatLog _chat = new();
    /// <summary>
    /// Reused buffer that ChatLog.Visible fills with the lines to draw this pass.
    /// </summary>
    private readonly List<ChatLine> _chatLines = new(8);
    /// <summary>
    /// True while the input line is shown; only OpenChat sets it and CloseChat clears it.
    /// </summary>
    public bool ChatOpen { get; private set; }
    // Opening requires one observed release because Unity's input and IMGUI can lag.
    private readonly ChatKeyGate _chatGate = new();
    /// <summary>
    /// Consulted by SubmitChat; a refused send leaves the line open with its draft intact.
    /// </summary>
    private readonly ChatSendLimiter _chatLimiter = new();
    /// <summary>
    /// The text being typed, capped at 96 characters both as it grows and at send time.
    /// </summary>
    private string _chatDraft = "";
    /// <summary>
    /// Keeps a repeating input failure to a single warning.
    /// </summary>
    private bool _chatErrorLogged;

    public CoopUI(CoopRuntime rt) => _rt = rt;

    public bool HasStyles => _canvas != null;

    /// <summary>Bare-name convenience: the UI text and the global log share one string.</summary>
    public void Notify(string text) => Notify(text, text);

    /// <summary>Show <paramref name="text"/> as a toast and log <paramref name="logText"/>. For
    /// messages whose toast is player-facing but whose log line carries more detail.</summary>
    public void Notify(string text, string logText)
    {
        // The log gets the detailed text even when the toast shows a shorter one.
        Log.Msg("[UI] " + logText);
        // Same text again refreshes its expiry instead of taking another slot.
        var clean = PartyPresentation.Clean(text, 180);
        // Only the first exact match is removed, so each text holds at most one slot and moves to
        // the newest position.
        for (var i = 0; i < _notices.Count; i++)
            if (_notices[i].Text == clean) { _notices.RemoveAt(i); break; }
        // Each toast lasts six seconds of real time, measured independently of the game's
        // timeScale.
        _notices.Add((clean, Time.realtimeSinceStartup + 6f));
        // At most three toasts are kept; a fourth drops the oldest. Example: A, B, C on screen,
        // then D arrives, leaving B, C, D.
        if (_notices.Count > 3) _notices.RemoveAt(0);
    }

    /// <summary>
    /// Builds the GUIStyles and the canvas once. GUIStyle creation can fail before IMGUI is ready,
    /// so failures back off for ten seconds.
    /// </summary>
    private bool EnsureStyles()
    {
        // The canvas is assigned last, so a non-null canvas means every style above was built.
        if (_canvas != null) return true;
        // A failure here tends to repeat; retrying it every OnGUI would flood the log.
        // Try again rarely.
        if (Time.realtimeSinceStartup < _styleRetryAt) return false;
        try
        {
            var white = UnityPartyCanvas.ColorOf(TextColor, 1f);
            // Buttons render no text of their own; Button draws the visible surface through the
            // canvas and uses this style only for the invisible click area.
            _buttonStyle = new GUIStyle { richText = false };
            _fieldStyle = new GUIStyle
            {
                fontSize = 13, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip,
                richText = false, padding = new RectOffset(10, 10, 0, 0)
            };
            // The same colour is set for the normal and focused states so the text does not change
            // colour when the field gains focus.
            _fieldStyle.normal.textColor = white;
            _fieldStyle.focused.textColor = white;

            _chatFieldStyle = new GUIStyle
            {
                fontSize = 12, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip,
                richText = false
            };
            // All four states share the colour so hovering or clicking the chat field keeps its
            // text the same shade.
            _chatFieldStyle.normal.textColor = white;
            _chatFieldStyle.focused.textColor = white;
            _chatFieldStyle.hover.textColor = white;
            _chatFieldStyle.active.textColor = white;

            _canvas = new UnityPartyCanvas();
            return true;
        }
        catch (Exception ex)
        {
            // The next attempt waits ten seconds; until then Draw returns immediately.
            _styleRetryAt = Time.realtimeSinceStartup + 10f;
            Log.Warn("[UI] styles: " + ex.Message);
            return false;
        }
    }

    // Tie the visual size to the display: 2x at 4K, 0.8x floor on small windows.
    private static float BaseScale => UnityMath.Clamp(Screen.height / 1080f, 0.8f, 3f);

    /// <summary>Call once per UnityPartyCanvas pass, only while it may paint.</summary>
    public void Draw(bool trace = false)
    {
        // Trace lines let a diagnostic run see how far a pass got.
        if (trace) Log.Trace("UI: party styles");
        if (!EnsureStyles()) return;
        // Refreshes before drawing so the HUD, bars and roster all read the same model in one
        // pass.
        RefreshParty();
        // Every GUI global changed below is restored in the finally block, so other IMGUI code
        // that draws after this sees its own settings.
        var savedMatrix = GUI.matrix;
        var savedColor = GUI.color;
        var savedContentColor = GUI.contentColor;
        var savedBackground = GUI.backgroundColor;
        var savedEnabled = GUI.enabled;
        try
        {
            // Reset inherited tinting that can turn backgrounds black.
            var white = White;
            // Colours and enabled state inherited from earlier GUI code are reset before anything
            // is drawn.
            GUI.backgroundColor = white;
            GUI.contentColor = white;
            GUI.color = white;
            GUI.enabled = true;
            // BeginPass must run before any canvas call in the pass; Repaint then tells whether
            // this event is the one that actually paints.
            _canvas.BeginPass();
            var repaint = _canvas.Repaint;
            // Clearing this while the menu is hidden makes the next opening count as a first
            // repaint again.
            if (!_rt.MenuVisible) _menuPainted = false;

            // Passive layers draw only on the repaint event, since they handle no input and
            // drawing them on other events would be wasted work.
            if (repaint)
            {
                DrawAllyBars();
                if (CoopConfig.ShowHud.Value && !_rt.MenuVisible) DrawHud();
                // The feed stays under the menu so it can never cover its tab row; the
                // input line owns the bottom of the screen and so never conflicts.
                if (!_rt.MenuVisible) DrawChatFeed();
            }
            // The menu runs on every event type because its buttons and text field must see
            // layout, mouse and key events as well as repaint.
            if (_rt.MenuVisible)
            {
                // firstPaint is true only on the first repaint after the menu became visible; the
                // log lines around it bracket that pass.
                bool firstPaint = !_menuPainted && repaint;
                if (firstPaint && !_menuPaintLogged) Log.Info("[UI] party menu first repaint starting");
                DrawMenu();
                if (firstPaint)
                {
                    _menuPainted = true;
                    if (!_menuPaintLogged) Log.Info("[UI] party menu first repaint complete");
                    _menuPaintLogged = true;
                }
            }
            // The chat input also runs on every event so DrawChatInput can consume Enter and
            // Escape key events.
            if (ChatOpen) DrawChatInput();
            if (repaint)
            {
                // Notices are drawn after the menu so toasts sit above it.
                if (_rt.Life.IsSpectating && !_rt.MenuVisible) DrawSpectator();
                DrawNotices();
                if (!string.IsNullOrEmpty(_rt.Encounters.StatusText))
                {
                    // Resets to unscaled coordinates; the encounter line uses raw screen pixels,
                    // centred 420 wide and 105 up from the bottom.
                    Scale(1f);
                    Text((Screen.width - 420) / 2, Screen.height - 105, 420f, 28f,
                        _rt.Encounters.StatusText, StatusNameLength, TextColor);
                }
            }
        }
        finally
        {
            // Restores the matrix that Scale overwrote and the colour and enabled state changed
            // above, even after an exception.
            GUI.matrix = savedMatrix; GUI.color = savedColor;
            GUI.contentColor = savedContentColor; GUI.backgroundColor = savedBackground;
            GUI.enabled = savedEnabled;
        }
    }

    /// <summary>Rebuilds display-ready member state.</summary>
    private void RefreshParty()
    {
        // Draw and DescribeAllyBars may read this model between refreshes; a refresh runs at most
        // every 0.1 s of real time.
        float now = Time.realtimeSinceStartup;
        if (now < _nextViewRefresh) return;  // Immediate repaints share this throttled model.
        // The elapsed time is capped at 0.3 s so a long gap, such as the first call, cannot jump a
        // health trail straight to its target.
        float dt = UnityMath.Clamp(now - _lastViewRefresh, 0f, 0.3f);
        _lastViewRefresh = now;
        _nextViewRefresh = now + 0.1f;
        Session session = _rt.Session;
        _members.Clear();
        _allies.Clear();
        // No local player while the game is inactive or a level is loading; health then becomes
        // unknown and distances are skipped.
        var local = _rt.GameActive && !GameState.IsLoadingLevel ? GameState.LocalPlayer : null;
        bool localKnown = local != null;
        var farFrom = localKnown ? GameState.SafePosition(local) : new Vector3();
        // The configured name is read at most every two seconds.
        if (now >= _nextNameRefresh)
        {
            _nextNameRefresh = now + 2f;
            _localName = CoopConfig.EffectivePlayerName;
        }
        _local.Name = _localName;
        _local.Role = session.IsHost ? "YOU / HOST" : "YOU";
        // Accent colour is keyed by peer id; offline the local player uses the id 0 colour.
        _local.Accent = PartyTheme.Accent(session.IsActive ? session.LocalPeerId : 0);
        _local.Status = !localKnown ? "NOT IN WORLD" : session.LocalPvp ? "PVP ON" : "READY";
        _local.StatusColor = !localKnown ? MutedColor : session.LocalPvp ? WarningColor : HealthyColor;
        _local.Detail = session.IsHost ? "Leading the party" : session.IsConnected ? "Connected to the host" : "Your character";
        // With no local player both values are zero and known is false, so SetHealth shows "--".
        SetHealth(_local, localKnown ? GameState.SafeHp(local) : 0f, localKnown ? GameState.SafeHpMax(local) : 0f,
            localKnown, dt, ref _localHealthHp, ref _localHealthMax);
        // Death overrides the PvP or ready status, and spectating overrides both.
        if (_local.HealthKnown && _local.Health <= 0f)
        {
            _local.Status = "DEAD";
            _local.StatusColor = DangerColor;
        }
        if (_rt.Life.IsSpectating)
        {
            _local.Status = "SPECTATING";
        }
        _members.Add(_local);
        // Drop only views whose peer object Session no longer holds under that id.
        _departed.Clear();
        // A view is stale when Session no longer returns that same peer object for the id, which
        // covers a peer who left and one who reconnected under a reused id.
        foreach (var entry in _peerViews)
            if (session.GetPeer(entry.Key) != entry.Value.Peer) _departed.Add(entry.Key);
        foreach (var id in _departed) _peerViews.Remove(id);
        var remotePeers = session.Peers;
        for (int i = 0; i < remotePeers.Count; i++)
        {
            var peer = remotePeers[i];
            // New peers get a fresh view, so trails and cached labels never carry over from an
            // earlier occupant of the id.
            if (!_peerViews.TryGetValue(peer.Id, out var entry)) entry = _peerViews[peer.Id] = new PeerView { Peer = peer };
            var view = entry.View;
            var state = peer.LastState;
            // A peer whose last state arrived more than three session seconds ago counts as
            // overdue; a negative timestamp means none was recorded and does not count.
            bool overdue = peer.LastStateReceivedAt >= 0f && session.Now - peer.LastStateReceivedAt > 3f;
            // A missing state counts as loading, so branches below that read state.Flags are
            // reached only with a state.
            bool loading = state == null || (state.Flags & PlayerFlags.Loading) != 0;
            bool same = localKnown && state != null && state.LevelId == _rt.LevelId;
            // A ride in progress reports the transition's own level id (-2) beside its
            // destination.
            bool landing = localKnown && state != null && state.LevelId == -2
                           && state.ReportedLevelId == _rt.LevelId;
            // The status below is chosen by first match: slow connection, loading, dead or
            // spectating, able to fight, PvP on, in combat, else exploring.
            bool dead = state != null && (state.Flags & PlayerFlags.Dead) != 0;
            view.Name = peer.Name;
            view.Role = peer.Id == 0 ? "HOST" : "ALLY";
            view.Accent = PartyTheme.Accent(peer.Id);
            view.StatusColor = HealthyColor;
            if (overdue) { view.Status = "CONNECTION SLOW"; view.StatusColor = WarningColor; }
            else if (loading) { view.Status = "LOADING"; view.StatusColor = MutedColor; }
            else if (dead)
            {
                view.Status = (state.Flags & PlayerFlags.Spectating) != 0 ? "SPECTATING" : "DEAD";
                view.StatusColor = DangerColor;
            }
            else if (session.CanFight(peer, _rt.LevelId))
            {
                view.Status = "CAN FIGHT YOU";
                view.StatusColor = DangerColor;
            }
            else if (session!.PeerWantsPvp(peer))
            {
                view.Status = "PVP ON";
                view.StatusColor = WarningColor;
            }
            else if ((state.Flags & PlayerFlags.InCombat) != 0)
            {
                view.Status = "IN COMBAT";
                view.StatusColor = WarningColor;
            }
            else view.Status = "EXPLORING";

            // Detail kinds: 0 joining, 1 local position unknown, 5 arriving from a transition into
            // this level, 2 another level, 3 same level without a usable distance, 4 same level
            // with a distance.
            int detailKind = loading ? 0 : !localKnown ? 1 : landing ? 5 : !same ? 2 : 3;
            int detailDistance = -1;
            // Distance is only measured in the same level with fresh state; a non-finite result
            // keeps kind 3. Example: 42.7 m becomes kind 4 with 42, shown as "42 m away".
            if (same && !loading && !overdue)
            {
                float meters = UnityMath.Sqrt(Il2CppUtil.SqrDistance(farFrom, Il2CppUtil.MakeVec3(state.X, state.Y, state.Z)));
                if (float.IsFinite(meters))
                {
                    detailKind = 4;
                    detailDistance = (int)UnityMath.Clamp(meters, 0f, 9999f);
                }
            }
            // The host sees each peer's round trip; a client knows only the host's round trip,
            // shown on peer id 0. Zero or negative values mean no reading and are hidden.
            int detailPing = session.IsHost ? peer.RttMs : peer.Id == 0 ? session.HostRttMs : -1;
            if (detailPing <= 0) detailPing = -1;
            // The string concatenation runs only when the kind, distance or ping changes, not on
            // every refresh.
            if (detailKind != entry.DetailKind || detailDistance != entry.DetailDistance || detailPing != entry.DetailPing)
            {
                entry.DetailKind = detailKind; entry.DetailDistance = detailDistance; entry.DetailPing = detailPing;
                string area = detailKind switch
                {
                    0 => "Joining...",
                    1 => "In the world",
                    2 => "In another area",
                    4 => detailDistance + " m away",
                    5 => "Same stage, other rooms",
                    _ => "In your area"
                };
                view.Detail = detailPing > 0 ? area + "  /  " + detailPing + " ms" : area;
            }

            // Both values already arrived with the state broadcast - no extra network path.
            SetHealth(view, state != null ? state.Hp : 0f, state != null ? state.HpMax : 0f,
                !loading && !overdue, dt, ref entry.HealthHp, ref entry.HealthMax);
            // The sync bar is a fraction clamped to 0..1; -1 tells the bar to hide it when the
            // option is off, the state is stale or SyncMax is not positive.
            view.Sync = CoopConfig.ShowAllySync.Value && state != null && !loading && !overdue
                        && state.SyncMax > 0f
                ? UnityMath.Clamp(state.Sync / state.SyncMax, 0f, 1f) : -1f;
            // At or below a quarter of health, a living peer with fresh data is flagged as low
            // health, overriding the status chosen above.
            if (view.HealthKnown && view.Health <= 0.25f && !dead && !overdue)
            {
                view.Status = "LOW HEALTH";
                view.StatusColor = DangerColor;
            }
            _allies.Add(view);
            _members.Add(view);
        }
    }

    /// <summary>
    /// Fills health, the damage trail and the label for one row. textHp and textMax are the
    /// caller's cache of the last label inputs.
    /// </summary>
    private static void SetHealth(PartyMemberView view, float hp, float max, bool known, float dt,
        ref float textHp, ref float textMax)
    {
        // Health counts as known only when the caller allows it and both values are finite with a
        // positive max.
        bool wasKnown = view.HealthKnown;
        view.HealthKnown = known && float.IsFinite(hp) && float.IsFinite(max) && max > 0f;
        view.Health = view.HealthKnown ? PartyPresentation.Fraction(hp, max) : 0f;
        // A fresh character starts level; damage eases down, healing stays
        // immediate, and a reconnect never animates stale memory from before.
        view.Trail = !wasKnown || !view.HealthKnown ? view.Health
            : UnityMath.MoveTowards(view.Trail, view.Health, dt * 0.55f);
        // Clamping the trail to at least the current health makes healing show at once. Example:
        // health falls from 1.0 to 0.5 at 0.55 per second, so the trail catches up in about 0.9 s.
        view.Trail = UnityMath.Max(view.Trail, view.Health);
        // Rebuild the label only when the shown values change.
        float shownHp = view.HealthKnown ? Math.Clamp(hp, 0f, max) : float.NaN;
        // NaN never equals itself, so unknown health keeps rebuilding the "--" label; every known
        // value is compared exactly.
        float shownMax = view.HealthKnown ? max : float.NaN;
        if (shownHp.Equals(textHp) && shownMax.Equals(textMax)) return;
        textHp = shownHp; textMax = shownMax;
        view.HealthText = view.HealthKnown ? shownHp.ToString("N0") + " / " + max.ToString("N0") : "--";
    }

    /// <summary>
    /// Builds the connection label shown in the HUD and the menu frame, cached on a tuple of the
    /// inputs that can change it.
    /// </summary>
    private string ConnectionText()
    {
        Session session = _rt.Session;
        // The host's own round trip is keyed as 0, so ping changes do not rebuild the host's
        // label.
        var key = (session.IsActive, session.IsHost, session.IsConnected,
            session.Transport is SteamP2PTransport, session.IsHost ? 0 : session.HostRttMs,
            session.LocalPvp);
        if (key == _connectionKey) return _connectionText;
        _connectionKey = key;
        string route = key.Item4 ? "STEAM" : "DIRECT";
        // Examples: host over Steam gives "HOSTING  /  STEAM"; a direct client with 35 ms gives
        // "DIRECT  /  35 ms"; a client with no ping reading shows "CONNECTED".
        _connectionText = !session.IsActive ? "OFFLINE"
            : !session.IsHost && !session.IsConnected ? "CONNECTING"
            : session.IsHost ? "HOSTING  /  " + route
            : route + "  /  " + (session.HostRttMs > 0 ? session.HostRttMs + " ms" : "CONNECTED");
        if (session.IsConnected && session.LocalPvp) _connectionText += "  /  PVP ON";
        return _connectionText;
    }

    /// <summary>
    /// Returns the menu key's name, calling ToString only when the configured key changes.
    /// </summary>
    private string MenuKeyText()
    {
        int value = (int)CoopConfig.ToggleMenuKey.Value;
        if (value == _menuKeyValue) return _menuKeyText;
        _menuKeyText = CoopConfig.ToggleMenuKey.Value.ToString();
        _menuKeyValue = value;
        return _menuKeyText;
    }

    /// <summary>
    /// Replaces the GUI matrix with a uniform 2D scale and no translation, so every later
    /// coordinate is in scaled units from the top-left corner.
    /// </summary>
    private static void Scale(float scale) =>
        GUI.matrix = new Matrix4x4 { m00 = scale, m11 = scale, m22 = 1f, m33 = 1f };

    /// <summary>
    /// Draws the party HUD in the configured corner at a size PartyPresentation derives from the
    /// screen, config scale and ally count.
    /// </summary>
    private void DrawHud()
    {
        if (!_rt.Session.IsActive) return;
        float hudHeight = PartyPresentation.HudHeight(_allies.Count);
        float scale = PartyPresentation.HudScale(Screen.width, Screen.height, CoopConfig.HudScale.Value, _allies.Count);
        Scale(scale);
        // Layout is done in scaled units, so the screen size is divided by the scale.
        float width = Screen.width / scale, height = Screen.height / scale;
        const float margin = 20f;
        var corner = CoopConfig.HudCorner.Value;
        // The corner enum is read as two flags for side and edge; any value outside the four
        // listed places the HUD top-left.
        bool right = corner is PartyHudCorner.TopRight or PartyHudCorner.BottomRight;
        bool bottom = corner is PartyHudCorner.BottomRight or PartyHudCorner.BottomLeft;
        PartyPresentation.Hud(_canvas, right ? width - 292f - margin : margin,
            bottom ? height - hudHeight - margin : margin, _allies, ConnectionText(), MenuKeyText(),
            CoopConfig.HudOpacity.Value);
    }

    /// <summary>
    /// Lays out the 860 by 682 menu centred on screen, scaled to fit with 16 pixels of margin on
    /// each side.
    /// </summary>
    private void DrawMenu()
    {
        const float width = 860f, height = 682f;
        // Example: at 1280 by 720, BaseScale is clamped up to 0.8, the width fit is about 1.45 and
        // the height fit about 1.01, so the menu draws at 0.8. The 0.25 floor below keeps tiny
        // windows drawable.
        float scale = UnityMath.Min(BaseScale, UnityMath.Min((Screen.width - 32f) / width, (Screen.height - 32f) / height));
        scale = UnityMath.Max(.25f, scale);
        Scale(scale); _mouse = Event.current.mousePosition;
        float screenWidth = Screen.width / scale;
        float screenHeight = Screen.height / scale;
        var x = (screenWidth - width) / 2f;
        var y = (screenHeight - height) / 2f;

        _canvas.Fill(0, 0, screenWidth, screenHeight, BackdropColor, 0.58f);
        var session = _rt.Session;
        var status = _details
            ? $"Build 0.3.10 (protocol 37)  /  Hooks {Hooks.Applied}/{Hooks.Applied + Hooks.Failed}  /  Enemies {_rt.MonsterClient.ControlledCount}  /  {session.StatusText}"
            : session.IsActive
                ? $"{CoopConfig.ToggleMenuKey.Value}  close menu    /    {CoopConfig.LeaveKey.Value}" + (session.IsHost ? "  end session" : "  leave session")
                : $"{CoopConfig.ToggleMenuKey.Value}  close menu    /    {CoopConfig.HostKey.Value}  host    /    {CoopConfig.JoinKey.Value}  join";
        // The world-ready flag passed here matches the one that enables the host and join buttons.
        PartyPresentation.MenuFrame(_canvas, x, y, ConnectionText(), _rt.Session.IsActive, status,
            _rt.LastError, _rt.GameActive && !GameState.IsLoadingLevel);
        if (Button(x + 758, y + 24, 78, 42, "CLOSE")) _rt.MenuVisible = false;
        DrawConnections(x + 24, y + 110);
        // Clients cannot moderate, so the players panel is forced closed for them.
        if (_rt.Session.IsClient) _managePlayers = false;
        // Rules, moderation and the roster share one slot to the right of the session column, with
        // rules taking precedence.
        if (_showRules) DrawRules(x + 304, y + 110);
        else if (_managePlayers) DrawModeration(x + 304, y + 110);
        else DrawPartyRoster(x, y);
        DrawHudSettings(x + 24, y + 575);
        // RULES and PLAYERS are mutually exclusive: opening either closes the other, and PLAYERS
        // is disabled for clients.
        if (Button(x + 622, y + 575, 56, 30, "RULES", _showRules)) { _showRules = !_showRules; if (_showRules) _managePlayers = false; }
        if (Button(x + 684, y + 575, 72, 30, "PLAYERS", _managePlayers, enabled: !_rt.Session.IsClient)) { _managePlayers = !_managePlayers; if (_managePlayers) _showRules = false; }
        if (Button(x + 762, y + 575, 74, 30, "DETAILS", _details)) _details = !_details;
    }

    /// <summary>
    /// Paints the bars gathered by CollectAllyBars; any exception is swallowed after one warning so
    /// a failing bar cannot end the whole GUI pass.
    /// </summary>
    private void DrawAllyBars()
    {
        try
        {
            string hidden = CollectAllyBars(out var barScale);
            // A non-null reason means the bars are hidden, and nothing is drawn this pass.
            if (hidden != null) return;
            Scale(barScale);
            float screenWidth = Screen.width / barScale;
            for (int i = 0; i < _allyBars.Count; i++)
            {
                var bar = _allyBars[i];
                PartyPresentation.AllyBar(_canvas, bar.X, bar.Y, bar.Width,
                    bar.Health, bar.Trail, bar.Opacity, bar.Hostile, bar.Sync);
                PartyPresentation.AllyName(_canvas, bar.X, bar.Y, screenWidth,
                    bar.Name, bar.NameOpacity, bar.Hostile);
            }
        }
        catch (Exception ex)
        {
            if (_allyBarErrorLogged) return;
            _allyBarErrorLogged = true;
            Log.Warn("[UI] ally health bars unavailable: " + ex.Message);
        }
    }

    /// <summary>Places the ally bars; returns why they are hidden, or null when they show.</summary>
    private string CollectAllyBars(out float scale)
    {
        // The list is cleared and the scale reset before any early return, so callers never see
        // placements or a scale left from a previous call.
        _allyBars.Clear();
        scale = 1f;
        if (!CoopConfig.AllyHealthBars.Value) return "disabled";
        if (_rt.MenuVisible) return "co-op menu open";
        if (!_rt.Session.IsActive || !_rt.GameActive || _rt.Loading) return "not in a session world";
        if (_rt.Ghosts.Count == 0) return "no allies";
        // The bars follow the game's own health bar root, hiding when it hides.
        if (!GameShowsHealthBars()) return "game hid its health bars";
        Camera camera = GameCamera();
        if (camera == null) return "no camera";

        // The bar scale combines the screen-based scale with the user HUD size, like the chat.
        scale = BaseScale * CoopConfig.HudScale.Value;
        Vector3 eye = camera.transform.position;
        // The anchor sits above the feet at the tallest measured character height plus 0.2
        // clearance.
        float height = CharacterHeight() + AllyBarClearance;
        float hideDistance = CoopConfig.AllyHealthBarDistance.Value;
        bool names = CoopConfig.AllyHealthBarNames.Value;
        float screenW = Screen.width, screenH = Screen.height;

        var ghosts = _rt.Ghosts.All;
        for (int i = 0; i < ghosts.Count; i++)
        {
            var ghost = ghosts[i];
            if (!ghost.IsVisible || ghost.IsDead || ghost.IsHiddenLocally) continue;
            // A ghost gets a bar only when its peer view belongs to the same peer object and has
            // known, positive health, so stale or dead data is skipped.
            if (!_peerViews.TryGetValue(ghost.Peer.Id, out var peerView)
                || peerView.Peer != ghost.Peer
                || !peerView.View.HealthKnown || peerView.View.Health <= 0f) continue;
            var foot = ghost.Position;
            var headAnchor = Il2CppUtil.MakeVec3(foot.x, foot.y + height, foot.z);
            var viewport = camera.WorldToViewportPoint(headAnchor);
            float distance = UnityMath.Sqrt(Il2CppUtil.SqrDistance(eye, headAnchor));
            // PlaceAllyBar decides from viewport position, depth and distance whether the bar
            // shows and where; a false return skips the ghost.
            if (!PartyPresentation.PlaceAllyBar(viewport.x, viewport.y, viewport.z, distance,
                    hideDistance, screenW, screenH, scale, out var x, out var y, out var width,
                    out var opacity, out var nameOpacity)) continue;
            var view = peerView.View;
            // Farthest first, so the nearest bar is drawn on top.
            int at = _allyBars.Count;
            while (at > 0 && _allyBars[at - 1].Distance < distance) at--;
            // Sorted insert, farthest first. Example: bars at 10 m then 30 m; for 30 m the scan
            // passes the 10 m entry, giving [30, 10], so the 10 m bar draws last and on top.
            _allyBars.Insert(at, new AllyBarPlacement
            {
                Distance = distance,
                X = x, Y = y, Width = width,
                Opacity = opacity, NameOpacity = names ? nameOpacity : 0f,
                Health = view.Health, Trail = view.Trail,
                Name = view.Name,
                Hostile = _rt.Session.CanFight(ghost.Peer, _rt.LevelId),
                Sync = view.Sync,
            });
        }
        return null;
    }

    /// <summary>
    /// One placed bar with everything needed to paint it, copied out of the peer view at placement
    /// time.
    /// </summary>
    private struct AllyBarPlacement
    {
        public float Distance, X, Y, Width, Opacity, NameOpacity, Health, Trail, Sync;
        public string Name;
        public bool Hostile;
    }

    /// <summary>The game hides its own bars when there is nothing to fight;
    /// ours follow the same switch so the HUD choice stays theirs.</summary>
    private static bool GameShowsHealthBars()
    {
        // A missing pool or missing root counts as showing, and any exception also counts as
        // showing, so failures never hide the bars.
        try
        {
            var pool = UiHPPool._Instance_k__BackingField;
            var root = Il2CppUtil.Alive(pool) ? pool.HpUIRoot : null;
            return root is null || root.IsShow;
        }
        catch { return true; }
    }

    /// <summary>The camera that renders the world.</summary>
    private static Camera GameCamera()
    {
        // Prefers the game's own rendering camera when it is alive and active, then falls back to
        // Camera.main, and returns null when neither is usable.
        try
        {
            var cameras = CameraManager._Instance_k__BackingField;
            var real = Il2CppUtil.Alive(cameras) ? cameras._RealCameraScript : null;
            if (Il2CppUtil.Alive(real) && real.isActiveAndEnabled) return real;
        }
        catch { }
        try
        {
            var main = Camera.main;
            return Il2CppUtil.Alive(main) ? main : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The local character's measured height, sampled every few seconds. Only plausible
    /// samples count, and the tallest one seen is kept.
    /// </summary>
    private float CharacterHeight()
    {
        // A sample is taken at most every five seconds. Readings outside 1 to 3 or not finite are
        // ignored, and the stored height only grows.
        float now = Time.realtimeSinceStartup;
        if (now >= _nextHeightSample)
        {
            _nextHeightSample = now + 5f;
            try
            {
                var player = GameState.LocalPlayer;
                float measured = player != null ? player.GetCharactorHeight() : 0f;
                if (float.IsFinite(measured) && measured >= 1f && measured <= 3f)
                    _measuredHeight = UnityMath.Max(_measuredHeight, measured);
            }
            catch { }
        }
        return _measuredHeight > 0f ? _measuredHeight : DefaultCharacterHeight;
    }

    /// <summary>Diagnostic summary of the ally health bars.</summary>
    public string DescribeAllyBars()
    {
        // Runs the real placement code so the report matches what would be drawn; this also
        // refills the bar list used by DrawAllyBars.
        string hidden = CollectAllyBars(out var barScale);
        var camera = GameCamera();
        var b = new StringBuilder();
        b.Append("allybars: shown=").Append(_allyBars.Count)
            .Append(" hidden=").Append(hidden ?? "no")
            .Append(" gameBars=").Append(GameShowsHealthBars())
            .Append(" camera=").Append(camera != null ? camera.name : "none")
            .Append(" scale=").Append(barScale.ToString("F2"))
            .Append(" height=").Append(CharacterHeight().ToString("F2"))
            .Append(" names=").Append(CoopConfig.AllyHealthBarNames.Value);
        // The report lists every ghost, including ones that placement skipped, with the viewport
        // point of the same head anchor that placement uses.
        float height = CharacterHeight() + AllyBarClearance;
        foreach (var ghost in _rt.Ghosts.All)
        {
            var foot = ghost.Position;
            b.Append("\n  ").Append(ghost.Peer)
                .Append(": visible=").Append(ghost.IsVisible)
                .Append(" dead=").Append(ghost.IsDead)
                .Append(" hiddenLocally=").Append(ghost.IsHiddenLocally)
                .Append(" pos=").Append(Il2CppUtil.Vec(foot));
            if (camera != null) b.Append(" viewport=")
                .Append(Il2CppUtil.Vec(camera.WorldToViewportPoint(
                    Il2CppUtil.MakeVec3(foot.x, foot.y + height, foot.z))));
        }
        foreach (var bar in _allyBars)
            b.Append("\n  bar x=").Append(bar.X.ToString("F0")).Append(" y=").Append(bar.Y.ToString("F0"))
                .Append(" width=").Append(bar.Width.ToString("F0")).Append(" opacity=").Append(bar.Opacity.ToString("F2"))
                .Append(" nameOpacity=").Append(bar.NameOpacity.ToString("F2"))
                .Append(" health=").Append(bar.Health.ToString("F2"));
        return b.ToString();
    }

    /// <summary>
    /// Chat needs every condition at once: chat and overlay enabled, styles built, a live overlay
    /// host, a connected session in a loaded world, and neither menu open.
    /// </summary>
    public bool CanChat => CoopConfig.ShowChat.Value && CoopConfig.EnableOverlay.Value
        && HasStyles && OverlayHost.IsAlive && _rt.Session.IsConnected
        && _rt.GameActive && !_rt.Loading && !_rt.MenuVisible && !NativeMenuOpen();

    /// <summary>
    /// True while the co-op menu pause is still suppressing input, or while the game's own
    /// pause menu is open (audio paused and time stopped). Any failure reads as not open.
    /// </summary>
    private static bool NativeMenuOpen()
    {
        // Any exception reads as not open, so a failed read never blocks chat.
        try
        {
            if (CoopMenuPause.Suppressing) return true;
            var manager = AILimitGameManager.Instance;
            return manager is not null && manager._AuidoPause && Time.timeScale == 0f;
        }
        catch { return false; }
    }

    /// <summary>
    /// The game's pause, input-lock and cursor state for the UI diagnostic line. Any read
    /// failure reports its exception type into the line.
    /// </summary>
    private static string DescribeNativeUi()
    {
        // Each group is read in its own try block, so one failing read reports its exception type
        // and the later groups still appear.
        var b = new StringBuilder(" native:");
        try
        {
            var manager = AILimitGameManager.Instance;
            b.Append(" menuOpen=").Append(NativeMenuOpen())
                .Append(" audioPause=").Append(manager is not null && manager._AuidoPause)
                .Append(" coopResumed=").Append(CoopMenuPause.Suppressing)
                .Append(" timeScale=").Append(Time.timeScale.ToString("F2"));
        }
        catch (Exception ex) { b.Append(" pause=").Append(ex.GetType().Name); }
        try
        {
            var input = InputManager.Instance;
            if (input is null) b.Append(" input=none");
            else
            {
                b.Append(" compositeControl=").Append(input.IsCompositeCanControlOpen)
                    .Append(" canNotControl=");
                // Each entry of the input-lock array is printed as one digit, 1 for set and 0 for
                // clear.
                var flags = input._CanNotControlInputSetting;
                if (flags is null) b.Append("none");
                else for (int i = 0; i < flags.Length; i++) b.Append(flags[i] ? '1' : '0');
            }
        }
        catch (Exception ex) { b.Append(" input=").Append(ex.GetType().Name); }
        try
        {
            b.Append(" cursor=").Append(Cursor.lockState.ToString())
                .Append(Cursor.visible ? "/visible" : "/hidden");
        }
        catch { }
        return b.ToString();
    }

    /// <summary>Open the chat line. False while unavailable; only ever from a still key sample,
    /// so the confirming keystroke can never leak into the draft.</summary>
    public bool OpenChat()
    {
        // Reopening is a no-op. Opening needs the gate armed and CanChat; Opened then tells the
        // gate, which DrawChatInput checks before it accepts keys.
        if (ChatOpen) return true;
        if (!_chatGate.Armed || !CanChat) return false;
        ChatOpen = true;
        _chatGate.Opened();
        return true;
    }

    /// <summary>Close the chat line, keeping the draft unless dismissal discards it.</summary>
    public void CloseChat(bool clearDraft)
    {
        // The gate is told only when the line was actually open.
        if (ChatOpen) _chatGate.Closed();
        ChatOpen = false;
        if (clearDraft) _chatDraft = "";
    }

    /// <summary>Empty the feed and close the input.</summary>
    public void ClearChat() { _chat.Clear(); CloseChat(true); }

    /// <summary>Game-thread tick: re-arms the submit gate from the poller's key-state snapshot
    /// and closes chat out from under itself once the overlay stops being usable.</summary>
    public void TickChat(bool chatKeyHeld)
    {
        // Feeds the held state every tick, then closes the line without clearing the draft when
        // chat becomes unavailable, for example when a menu opens.
        _chatGate.Observe(chatKeyHeld);
        if (ChatOpen && !CanChat) CloseChat(false);
    }

    /// <summary>Send <paramref name="text"/> to the session and echo it locally (the host
    /// relays; nobody sees their own message over the wire). False if there was nothing
    /// to send or the session is gone.</summary>
    public bool SendChat(string text)
    {
        // Stray control characters (and an injected line-break) are dropped HERE so the
        // local echo stays one feed line.
        string message = ChatLog.CleanMessage(text, 96);
        // An empty message after cleaning, or no connection, sends nothing and returns false,
        // leaving the caller to keep the line open.
        if (message.Length == 0 || !_rt.Session.IsConnected) return false;
        _rt.Session.SendChat(message);
        // The local echo uses the sender's own name cut to 48 characters and their peer-id accent,
        // matching how others' messages are shown.
        _chat.Add(PartyPresentation.Clean(CoopConfig.EffectivePlayerName, 48),
            PartyTheme.Accent(_rt.Session.LocalPeerId), message, Time.realtimeSinceStartup);
        return true;
    }

    /// <summary>One received chat message: unknown senders are named plainly and drawn in
    /// the neutral tone.</summary>
    public void ReceiveChat(Peer peer, string text)
    {
        // Only the sender is logged, not the message text.
        Log.Msg("[UI] chat message from " + (peer == null ? "an unknown peer" : peer.ToString()));
        // The text is added as received; any cleaning is left to ChatLog.
        _chat.Add(peer?.Name ?? "?", peer == null ? MutedColor : PartyTheme.Accent(peer.Id),
            text, Time.realtimeSinceStartup);
    }

    /// <summary>Chat and overlay state for diagnostics.</summary>
    public string DescribeUi() =>
        $"ui: chatOpen={ChatOpen} canChat={CanChat} draftLength={_chatDraft.Length} chatLines={_chat.Count} " +
        $"keyReleased={_chatGate.Armed} chatField={(_chatFieldUnavailable ? "basic" : "unity")} menu={_rt.MenuVisible} " +
        $"hud={CoopConfig.ShowHud.Value} bars={CoopConfig.AllyHealthBars.Value} names={CoopConfig.AllyHealthBarNames.Value}" + DescribeNativeUi();

    // Text grows with the display so lines stay readable on 4K.
    private static float ChatScale => BaseScale * CoopConfig.HudScale.Value;

    /// <summary>
    /// Example: 1080 pixels high at scale 1 puts the input top at 1080 - 180 - 30 = 870.
    /// </summary>
    private static float ChatInputTop(float scale) => Screen.height / scale - ChatBottomMargin - 30f;

    /// <summary>
    /// The feed is drawn only while the menu is hidden; its bottom edge sits 6 units above the
    /// input row.
    /// </summary>
    private void DrawChatFeed()
    {
        if (!CoopConfig.ShowChat.Value || _chat.Count == 0) return;
        // Visible fills _chatLines with the lines to show at this time, given whether the input is
        // open.
        _chat.Visible(_chatLines, Time.realtimeSinceStartup, ChatOpen);
        if (_chatLines.Count == 0) return;
        float scale = ChatScale;
        Scale(scale);
        PartyPresentation.ChatFeed(_canvas, ChatLeft, ChatInputTop(scale) - 6f, _chatLines, ChatOpen);
    }

    /// <summary>
    /// Suppresses the broad-catch warning for the outer handler below.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "An exception escaping an IMGUI callback kills its whole GUI pass; " +
                        "this HUD line must never do that.")]
    private void DrawChatInput()
    {
        // Anything unexpected (a freed widget id, an input-plugin edge case) closes the box
        // rather than letting an exception near an OnGUI callback.
        try
        {
            // Runs on every event; key handling comes before the field so Enter and Escape never
            // reach the text field.
            float scale = ChatScale;
            Scale(scale);
            float left = ChatLeft;
            float top = ChatInputTop(scale);
            var e = Event.current;
            if (e.type == EventType.KeyDown)
            {
                // This pass may be the confirming key's own first delivery (a quick tap): it
                // must NOT submit what it just opened and typed. Discard it; release re-arms.
                if (!_chatGate.Armed) { e.Use(); return; }
                // Escape closes and discards the draft; Enter, keypad Enter or a raw newline
                // character submits.
                var key = e.keyCode;
                if (key == KeyCode.Escape) { e.Use(); CloseChat(true); return; }
                if (key == KeyCode.Return || key == KeyCode.KeypadEnter
                    || e.character == '\n' || e.character == '\r')
                {
                    e.Use(); SubmitChat(); return;
                }
            }
            // Whether the draft is empty decides the field width, through ChatInput and
            // ChatFieldWidth.
            bool empty = _chatDraft.Length == 0;
            PartyPresentation.ChatInput(_canvas, left, top, empty);
            // In basic mode the draft is typed by hand and then drawn as plain text in the same
            // rectangle the field would use.
            if (_chatFieldUnavailable) { TypeBasic(e); _canvas.Text(left + 60f, top, PartyPresentation.ChatFieldWidth(empty), 30f, _chatDraft, 12, TextColor, false, false, false, 1f, false); return; }
            try
            {
                _canvas.ResetColor();
                GUI.SetNextControlName(ChatControlName);
                // The draft is replaced only when the field returns a different non-null value,
                // and it is cut to 96 characters at that point.
                var draft = GUI.TextField(new Rect(left + 60f, top, PartyPresentation.ChatFieldWidth(empty), 30f), _chatDraft, _chatFieldStyle);
                // Bound the draft as it grows, not just at submit: an IME burst or a long
                // paste must not balloon a buffer only to be truncated afterward.
                if (draft != null && draft != _chatDraft)
                    _chatDraft = draft.Length > 96 ? draft[..96] : draft;
                // Focus is asked for every pass, so the field keeps the caret for as long as the
                // line is open.
                GUI.FocusControl(ChatControlName);  // keep the caret in step with ChatOpen
            }
            catch (Exception ex)
            {
                // The failure is recorded so later passes use basic typing; this pass draws no
                // field text.
                _chatFieldUnavailable = true;
                Log.Warn("[UI] chat text field unavailable; using basic typing. " + ex.Message);
            }
        }
        catch (Exception ex)
        {
            // Any other failure closes the line and keeps the draft, warning only once.
            CloseChat(false);
            if (_chatErrorLogged) return;
            _chatErrorLogged = true;
            Log.Warn("[UI] chat input closed after an error: " + ex.Message);
        }
    }

    /// <summary>
    /// Empty text after cleaning closes and clears the line. A rate-limited send returns with the
    /// line still open. A failed send keeps the line open too.
    /// </summary>
    private void SubmitChat()
    {
        if (ChatLog.CleanMessage(_chatDraft, 96).Length == 0) { CloseChat(true); return; }
        if (!_chatLimiter.TryAcquire(Time.realtimeSinceStartup)) return;
        if (SendChat(_chatDraft)) CloseChat(true);
    }

    // Fallback entry only, used once the native text field has failed.
    private void TypeBasic(Event e)
    {
        // Handles key-down events only. Backspace removes the last character and is consumed even
        // on an empty draft.
        if (e.type != EventType.KeyDown) return;
        if (e.keyCode == KeyCode.Backspace)
        {
            if (_chatDraft.Length > 0) _chatDraft = _chatDraft[..^1];
            e.Use(); return;
        }
        char c = e.character;
        // Printable characters only: CR/LF, escapes and other control characters are dropped.
        if (c == 0 || char.IsControl(c)) return;
        // Characters beyond 96 are dropped, yet the event is still consumed, so the key does not
        // reach anything else.
        if (_chatDraft.Length < 96) _chatDraft += c;
        e.Use();
    }

    /// <summary>
    /// Pages the member list and draws the roster with the friends list below it.
    /// </summary>
    private void DrawPartyRoster(float x, float y)
    {
        int pages = PartyPresentation.RosterPages(_members.Count);
        // The page is clamped every pass, so a roster that shrinks while on a later page falls
        // back to the last page that exists.
        _partyPage = Math.Clamp(_partyPage, 0, pages - 1);
        if (pages > 1)
        {
            if (Button(x + 524, y + 114, 30, 22, "<", enabled: _partyPage > 0)) _partyPage--;
            Text(x + 564, y + 114, 48, 22, (_partyPage + 1) + " / " + pages, 10, MutedColor);
            if (Button(x + 622, y + 114, 30, 22, ">", enabled: _partyPage < pages - 1)) _partyPage++;
        }
        PartyPresentation.Roster(_canvas, x + 304, y + 114, 532, _members, _partyPage);
        DrawFriends(x + 304, y + 284, 532);
    }

    /// <summary>
    /// Rows and the two parallel lists are rebuilt every pass; a result index points into
    /// _moderationPeers in players view and into _moderationIds in bans view.
    /// </summary>
    private readonly List<PartyModerationRow> _moderationRows = new();
    private readonly List<Peer> _moderationPeers = new();
    private readonly List<ulong> _moderationIds = new();
    /// <summary>
    /// Shows either the saved Steam bans or, for the host, the connected peers, and carries out the
    /// selected action.
    /// </summary>
    private void DrawModeration(float x, float y)
    {
        var session = _rt.Session;
        _moderationRows.Clear(); _moderationPeers.Clear(); _moderationIds.Clear();
        if (_showBans)
        {
            foreach (var entry in session.SteamBans.Entries)
            {
                _moderationIds.Add(entry.Key);
                _moderationRows.Add(new PartyModerationRow
                {
                    Name = entry.Value, Detail = "Steam " + entry.Key
                });
            }
        }
        else if (session.IsHost)
        {
            foreach (var peer in session.Peers)
            {
                bool canBan = session.CanBan(peer);
                _moderationPeers.Add(peer);
                _moderationRows.Add(new PartyModerationRow
                {
                    Name = peer.Name, CanBan = canBan,
                    Detail = canBan ? "Steam " + peer.SteamId : "Direct connection  /  kick only"
                });
            }
        }
        // Six rows per page, never fewer than one page. Example: 7 rows gives (7 + 5) / 6 = 2
        // pages; no rows gives 1.
        int total = Math.Max(1, (_moderationRows.Count + 6 - 1) / 6);
        _moderationPage = Math.Clamp(_moderationPage, 0, total - 1);
        // The delegate lets the presentation code draw its buttons through this class's Button,
        // sharing its hover and enabled handling.
        var result = PartyPresentation.Moderation(_canvas, x, y, 532, _moderationRows, _showBans,
            session.SteamBans.Entries.Count, _moderationPage,
            (bx, by, bw, bh, label, enabled) => Button(bx, by, bw, bh, label, enabled: enabled));
        try
        {
            switch (result.Action)
            {
                case PartyModerationAction.Back: _managePlayers = false; break;
                case PartyModerationAction.Players: _showBans = false; _moderationPage = 0; break;
                case PartyModerationAction.Bans: _showBans = true; _moderationPage = 0; break;
                case PartyModerationAction.Previous: _moderationPage--; break;
                case PartyModerationAction.Next: _moderationPage++; break;
                case PartyModerationAction.Kick:
                case PartyModerationAction.Ban:
                {
                    // A false return from Kick is reported as the player having already left.
                    var peer = _moderationPeers[result.Index];
                    bool ban = result.Action == PartyModerationAction.Ban;
                    if (session.Kick(peer, ban)) Notify((ban ? "Banned " : "Kicked ") + peer.Name, (ban ? "Banned " : "Kicked ") + peer);
                    else Notify("That player has already left.");
                    // Forces RefreshParty to run on the next pass so the roster drops a kicked
                    // peer at once.
                    _nextViewRefresh = 0f;
                    break;
                }
                case PartyModerationAction.Unban:
                    if (session.Unban(_moderationIds[result.Index])) Notify("Unbanned. They can join again.");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Errors from applying or saving a ban are logged, and the player is told where the
            // bans file lives.
            Log.Error("[Moderation] Could not save or apply player action", ex);
            Notify("Couldn't do that. Check that the bans file in BepInEx/config can be saved.");
        }
    }

    /// <summary>
    /// Draws the session column: Steam hosting and invites, a direct address with host and join,
    /// leave, and a two-line status.
    /// </summary>
    private void DrawConnections(float x, float y)
    {
        var session = _rt.Session;
        bool steam = SteamPresence.IsAvailable;
        bool worldReady = _rt.GameActive;
        _canvas.Fill(x, y, 256, 436, SurfaceColor, 1f);
        PartyPresentation.Frame(_canvas, x, y, 256, 436, BorderColor, 1f);
        Text(x + 14, y + 10, 228, 22, "SESSION", StatusNameLength, TextColor, serif: true);

        Text(x + 14, y + 45, 228, 20, "STEAM FRIENDS", 10, MutedColor, bold: true);
        // Steam hosting needs Steam, no active session and a loaded world; the transport is set in
        // config before hosting.
        if (Button(x + 14, y + 76, 228, 36, "HOST OVER STEAM", steam && !session.IsActive, enabled: steam && !session.IsActive && worldReady))
        { CoopConfig.Transport.Value = TransportKind.Steam; _rt.HostSession(); }
        // Invites are only offered to a host whose session actually runs over Steam.
        bool invite = steam && session.IsHost && session.Transport is SteamP2PTransport;
        if (Button(x + 14, y + 122, 228, 34, "INVITE FRIENDS", invite, enabled: invite)) _rt.InviteOverSteam();
        Text(x + 14, y + 164, 228, 20, steam ? "Invite through your Steam friends list." : "Steam isn't running.", 10, MutedColor);

        _canvas.Fill(x + 14, y + 198, 228, 1, BorderColor, 1f);
        Text(x + 14, y + 212, 228, 20, "DIRECT CONNECTION", 10, MutedColor, bold: true);
        // Config is read only the first time; after that the field edits this copy and mirrors it
        // to config.
        _address ??= CoopConfig.JoinAddress.Value;
        bool native = GUI.enabled;
        var backdrop = GUI.backgroundColor;
        string message;
        try
        {
        // While a session is active the field is disabled; the saved enabled state and background
        // colour are restored in the finally block.
        GUI.enabled = !session.IsActive;
        // A white texture lets backgroundColor tint the field to the field colour.
        _fieldStyle.normal.background = Texture2D.whiteTexture;
        _fieldStyle.focused.background = Texture2D.whiteTexture;
        // The field colour is set as the GUI background tint for the text field drawn below.
        GUI.backgroundColor = UnityPartyCanvas.ColorOf(FieldColor, 1f);
        if (!_fieldUnavailable && !session.IsActive)
        {
            try
            {
                _canvas.ResetColor();
                var value = GUI.TextField(new Rect(x + 14, y + 242, 228, 32), _address, _fieldStyle);
                if (value != _address) { _address = value; CoopConfig.JoinAddress.Value = value; }
            }
            catch (Exception ex)
            {
                _fieldUnavailable = true;
                Log.Warn("[UI] Address entry unavailable; use JoinAddress in the config. " + ex.Message);
            }
        }
        // When the field is unavailable or locked by a session, the address is drawn as plain text
        // on a filled box instead.
        if (_fieldUnavailable || session.IsActive)
        {
            _canvas.Fill(x + 14, y + 242, 228, 32, FieldColor, 1f);
            Text(x + 24, y + 242, 208, 32, _address, 13, TextColor);
        }
        }
        finally
        {
            GUI.enabled = native;
            GUI.backgroundColor = backdrop;
        }

        // Both direct buttons switch the transport to UDP before acting; JOIN uses the address
        // currently in the field.
        if (Button(x + 14, y + 284, 109, 34, "HOST", enabled: worldReady && !session.IsActive))
        { CoopConfig.Transport.Value = TransportKind.UDP; _rt.HostSession(); }
        if (Button(x + 133, y + 284, 109, 34, "JOIN", enabled: worldReady && !session.IsActive))
        { CoopConfig.Transport.Value = TransportKind.UDP; _rt.JoinSession(_address); }
        if (Button(x + 14, y + 334, 228, 34, session.IsHost ? "END SESSION" : "LEAVE SESSION", enabled: session.IsActive))
            _rt.LeaveSession();

        // Split the status line only when its text changes.
        message = _fieldUnavailable ? "Set JoinAddress in the mod config."
            : worldReady ? session.StatusText : "Load a save before hosting or joining.";
        // SplitLine measures text, so it runs only when the message changes; the second line is
        // drawn only if the split produced a remainder.
        if (message != _status)
        {
            _status = message;
            _statusLines = PartyPresentation.SplitLine(_canvas, message, 228f, 10);
        }
        Text(x + 14, y + 382, 228, 20, _statusLines.First, 10, MutedColor);
        if (_statusLines.Remainder != null)
            Text(x + 14, y + 400, 228, 20, _statusLines.Remainder, 10, MutedColor);
    }

    /// <summary>Shows or hides the rules panel in the menu.</summary>
    public void ShowRules(bool rules)
    {
        // Opening rules closes the players panel, matching the RULES button.
        _showRules = rules;
        if (rules) _managePlayers = false;
    }

    /// <summary>
    /// Reused buffers for RefreshRules: peers who can fight the local player now, and peers with
    /// PvP on who cannot.
    /// </summary>
    private readonly List<string> _pvpFight = new(), _pvpOthers = new();
    /// <summary>
    /// Button labels are built once, in the same order as the menu arrays, so a selected index
    /// lines up with its label.
    /// </summary>
    private readonly PartyRulesView _rulesView = new()
    {
        DifficultyLabels = Array.ConvertAll(CoopDifficulty.MenuOrder, PresetLabel),
        DamageLabels = Array.ConvertAll(PvpRules.DamageMenuOrder, DamageLabel)
    };
    /// <summary>
    /// Draws the rules panel from a view refreshed at most every 0.25 s and applies the clicked
    /// action.
    /// </summary>
    private void DrawRules(float x, float y)
    {
        float now = Time.realtimeSinceStartup;
        if (now >= _nextRulesRefresh) { _nextRulesRefresh = now + 0.25f; RefreshRules(); }
        var result = PartyPresentation.Rules(_canvas, x, y, _rulesView, (bx, by, bw, bh, label, selected, enabled) => Button(bx, by, bw, bh, label, selected, enabled));
        var action = result.Action; int index = result.Index;
        if (action == PartyRulesAction.None) return;
        // Any action zeroes the refresh time, so the next pass shows the change immediately.
        _nextRulesRefresh = 0f;
        var session = _rt.Session;
        switch (action)
        {
            case PartyRulesAction.Difficulty:
                // Difficulty, PvP damage and the PvP switch change config only with no session
                // active, and indexes outside the menu arrays are ignored.
                if (!session.IsActive && index >= 0 && index < CoopDifficulty.MenuOrder.Length) CoopConfig.Difficulty.Value = CoopDifficulty.MenuOrder[index];
                break;
            case PartyRulesAction.PvpDamage:
                if (!session.IsActive && index >= 0 && index < PvpRules.DamageMenuOrder.Length) CoopConfig.PvpDamage.Value = PvpRules.DamageMenuOrder[index];
                break;
            case PartyRulesAction.PvpAllowed:
                if (!session.IsActive) CoopConfig.AllowPvp.Value = !CoopConfig.AllowPvp.Value;
                break;
            case PartyRulesAction.Pvp:
                {
                    // The PvP toggle notifies only when SetLocalPvp accepts the change.
                    bool nextPvp = !session.LocalPvp;
                    if (session.SetLocalPvp(nextPvp))
                        Notify(nextPvp ? "PvP on" : "PvP off");
                }
                break;
        }
    }

    /// <summary>
    /// Example: 0.25 becomes "25%".
    /// </summary>
    private static string Percent(float share) => (share * 100f).ToString("0") + "%";
    /// <summary>
    /// Examples: one name gives "Ann"; three names give "Ann and 2 others".
    /// </summary>
    private static string Names(List<string> names) => names.Count switch
    { 0 => "", 1 => names[0], 2 => names[0] + " and " + names[1], _ => names[0] + " and " + (names.Count - 1) + " others" };

    // Runs on the scheduled 250 ms rules refresh.
    private void RefreshRules()
    {
        // Fills _rulesView from the live session when one is active, otherwise from config.
        var session = _rt.Session;
        var view = _rulesView;
        string locked = session.IsHost ? "Locked while you host" : "Set by the host";

        // Active sessions show the live host settings.
        var settings = session.IsActive
            ? new DifficultySettings(session.EnemyHpPerExtraPlayer, session.BossHpPerExtraPlayer, session.BreakResistPerExtraPlayer)
            : CoopConfig.EffectiveDifficulty;
        // A live session's values are matched back to a preset; offline, the configured preset is
        // shown as chosen.
        var preset = session.IsActive ? PresetOf(in settings) : CoopConfig.Difficulty.Value;
        view.DifficultySelected = Array.IndexOf(CoopDifficulty.MenuOrder, preset);
        view.DifficultyEditable = !session.IsActive;
        view.DifficultyNote = session.IsActive ? locked
            : (preset == DifficultyPreset.Custom ? "Custom values come from the mod config" : "Takes effect when you host");
        view.DifficultyLine = "For each extra player in the area: enemies +" + Percent(settings.EnemyHp) + " health, bosses +" + Percent(settings.BossHp) + ".";
        view.DifficultyDetail = settings.BreakResist > 0f ? "Staggering and breaking enemies also takes " + Percent(settings.BreakResist) + " more hits per extra player."
            : "Enemies stagger and break as quickly as in the base game.";

        // Reuse two name buffers: this path runs several times a second.
        _pvpFight.Clear();
        // Peers are sorted into the two buffers only when connected and the host allows PvP;
        // otherwise both stay empty.
        _pvpOthers.Clear();
        if (session.IsConnected && session.PvpAllowed)
            foreach (var peer in session.Peers)
                if (session.PeerWantsPvp(peer))
                    (session.CanFight(peer, _rt.LevelId) ? _pvpFight : _pvpOthers)
                        .Add(PartyPresentation.Clean(peer.Name, StatusNameLength));
        bool spectating = _rt.Life.IsSpectating;
        view.PvpOn = session.LocalPvp;
        // The toggle stays enabled while PvP is on so it can always be switched off, even while
        // spectating or with PvP disallowed.
        view.PvpToggleEnabled = session.LocalPvp || (session.IsConnected && session.PvpAllowed && !spectating);
        view.PvpStatusColor = MutedColor;
        // First match wins: offline, connecting, disallowed, down, has targets, PvP on without
        // targets, then PvP off with a note on who has it on.
        if (!session.IsActive) view.PvpStatus = "Host or join a session to use PvP.";
        else if (!session.IsConnected) view.PvpStatus = "Connecting...";
        else if (!session.PvpAllowed) view.PvpStatus = "The host has turned PvP off for this session.";
        else if (spectating && !session.LocalPvp) view.PvpStatus = "Not available while you are down.";
        else if (session.LocalPvp && _pvpFight.Count > 0) { view.PvpStatus = "You can fight " + Names(_pvpFight) + "."; view.PvpStatusColor = DangerColor; }
        else if (session.LocalPvp) { view.PvpStatus = _pvpOthers.Count > 0 ? "No one with PvP on is in your area." : "No one else has PvP on yet."; view.PvpStatusColor = WarningColor; }
        else view.PvpStatus = _pvpOthers.Count > 0 ? Names(_pvpOthers) + (_pvpOthers.Count == 1 ? " has" : " have") + " PvP on." : "Other players can't hurt you.";

        // Offline, the damage comes from the configured preset, which always has a preset to
        // select. Live damage that matches no preset leaves DamageSelected at -1.
        var damage = session.IsActive ? session.PvpDamage : PvpRules.DamageFor(CoopConfig.PvpDamage.Value);
        var damagePreset = session.IsActive ? PvpRules.PresetOf(in damage) : (PvpDamagePreset?)CoopConfig.PvpDamage.Value;
        view.DamageSelected = damagePreset.HasValue ? Array.IndexOf(PvpRules.DamageMenuOrder, damagePreset.Value) : -1;
        view.DamageEditable = !session.IsActive;
        view.DamageNote = session.IsActive ? locked : "Takes effect when you host";
        view.DamageLine = "Players take " + Percent(damage.Weapons) + " of weapon damage and " + Percent(damage.Spells) + " of spell and item damage.";
        view.PvpAllowed = session.IsActive ? session.PvpAllowed : CoopConfig.AllowPvp.Value;
        view.PvpAllowedEditable = !session.IsActive;
        view.PvpAllowedNote = session.IsActive
            ? locked + "."
            : view.PvpAllowed ? "Players in your sessions can turn PvP on." : "No one in your sessions can turn PvP on.";
        // The arena note is shown only when the arena option is enabled.
        view.ArenaNote = CoopConfig.PvpArena.Value ? ArenaNote : "";
    }

    private const string ArenaNote = "Duel in the PvP Arena: rest at any rest point and teleport to PvP.";
    /// <summary>
    /// Any preset not listed, including the default, is labelled BALANCED.
    /// </summary>
    private static string PresetLabel(DifficultyPreset preset) => preset switch
    {
        DifficultyPreset.Hard => "HARD",
        DifficultyPreset.Challenge => "CHALLENGE",
        DifficultyPreset.Custom => "CUSTOM",
        _ => "BALANCED"
    };

    /// <summary>The preset this exact tuning belongs to; anything else reads as Custom.</summary>
    private static DifficultyPreset PresetOf(in DifficultySettings settings)
    {
        // Each preset except Custom is built with zero arguments and compared exactly on all three
        // values; the first full match wins, and none gives Custom.
        foreach (var candidate in CoopDifficulty.MenuOrder)
        {
            if (candidate == DifficultyPreset.Custom) continue;
            var known = CoopDifficulty.For(candidate, 0f, 0f, 0f);
            if (known.EnemyHp == settings.EnemyHp && known.BossHp == settings.BossHp
                && known.BreakResist == settings.BreakResist) return candidate;
        }
        return DifficultyPreset.Custom;
    }
    /// <summary>
    /// Any preset not listed is labelled STANDARD.
    /// </summary>
    private static string DamageLabel(PvpDamagePreset preset) => preset switch
    {
        PvpDamagePreset.Low => "LOW",
        PvpDamagePreset.High => "HIGH",
        PvpDamagePreset.Full => "FULL",
        _ => "STANDARD"
    };



    /// <summary>
    /// Lists up to four Steam friends who are hosting, hidden during a session. JOIN needs a loaded
    /// world.
    /// </summary>
    private void DrawFriends(float x, float y, float width)
    {
        if (_rt.Session.IsActive) return;
        Text(x, y, width, 22, "FRIENDS HOSTING", StatusNameLength, TextColor, serif: true);
        if (!SteamPresence.IsAvailable)
        {
            Text(x, y + 32, width, 22, "Steam friends appear here when Steam is available.", 12, MutedColor);
            return;
        }
        var friends = SteamPresence.JoinableFriends(Time.realtimeSinceStartup);
        if (friends.Count == 0)
        {
            Text(x, y + 32, width, 22, "No friends are hosting right now.", 12, MutedColor);
            return;
        }
        // Rows are 40 high on a 46-unit pitch below the heading; friends after the fourth are not
        // shown.
        for (int i = 0; i < friends.Count && i < 4; i++)
        {
            var friend = friends[i];
            float rowY = y + 32f + i * 46;
            _canvas.Fill(x, rowY, width, 40f, SurfaceColor, 1f);
            Text(x + 12f, rowY + 8f, width - 112f, 24f, PartyPresentation.Clean(friend.Name, 48), 13, TextColor);
            if (Button(x + width - 86f, rowY + 5f, 80f, 30f, "JOIN", enabled: _rt.GameActive)) _rt.JoinSteamFriend(friend.SteamId);
        }
    }


    /// <summary>
    /// Each button flips or steps a config value directly, and the new values apply on the next
    /// pass.
    /// </summary>
    private void DrawHudSettings(float x, float y)
    {
        if (Button(x, y, 84, 30, CoopConfig.ShowHud.Value ? "HUD  ON" : "HUD  OFF")) CoopConfig.ShowHud.Value = !CoopConfig.ShowHud.Value;
        if (Button(x + 92, y, 84, 30, CoopConfig.AllyHealthBars.Value ? "BARS  ON" : "BARS  OFF"))
            CoopConfig.AllyHealthBars.Value = !CoopConfig.AllyHealthBars.Value;
        var corner = CoopConfig.HudCorner.Value switch
        {
            PartyHudCorner.TopLeft => "TOP LEFT", PartyHudCorner.BottomRight => "BOTTOM RIGHT",
            PartyHudCorner.BottomLeft => "BOTTOM LEFT", _ => "TOP RIGHT"
        };
        // Cycles through the four corners in enum order, wrapping with modulo 4.
        if (Button(x + 184, y, 128, 30, corner)) CoopConfig.HudCorner.Value = (PartyHudCorner)(((int)CoopConfig.HudCorner.Value + 1) % 4);
        Text(x + 322, y, 60, 30, "SIZE " + CoopConfig.HudScale.Value.ToString("0.00"), 10, MutedColor);
        // HUD size steps by 0.05 within 0.75 to 1.5.
        if (Button(x + 382, y, 28, 30, "−")) CoopConfig.HudScale.Value = UnityMath.Max(.75f, CoopConfig.HudScale.Value - .05f);
        if (Button(x + 414, y, 28, 30, "+")) CoopConfig.HudScale.Value = UnityMath.Min(1.5f, CoopConfig.HudScale.Value + .05f);
        Text(x + 452, y, 78, 30, "OPACITY " + (CoopConfig.HudOpacity.Value * 100f).ToString("0") + "%", 10, MutedColor);
        // Opacity steps by 0.05 within 0.35 to 1.
        if (Button(x + 530, y, 28, 30, "−")) CoopConfig.HudOpacity.Value = UnityMath.Max(.35f, CoopConfig.HudOpacity.Value - .05f);
        if (Button(x + 562, y, 28, 30, "+")) CoopConfig.HudOpacity.Value = UnityMath.Min(1f, CoopConfig.HudOpacity.Value + .05f);
    }

    /// <summary>
    /// Centred banner 130 units above the bottom naming the teammate being watched.
    /// </summary>
    private void DrawSpectator()
    {
        float scale = UnityMath.Max(.25f, UnityMath.Min(BaseScale, (Screen.width - 32f) / 560f));
        Scale(scale);
        float width = 540f;
        float x = (Screen.width / scale - width) / 2f, y = Screen.height / scale - 130f;
        var watching = _rt.Life.WatchingName;  // rebuild the banner text only when this changes
        // Compares by reference, so the text is rebuilt whenever a different string instance
        // arrives, even one with the same content.
        if (!ReferenceEquals(watching, _spectatorFor))
        {
            _spectatorFor = watching;
            _spectatorText = "SPECTATING  /  " + PartyPresentation.Clean(watching, 48);
        }
        PartyPresentation.Panel(_canvas, x, y, width, 84, 0.97f);
        Text(x + 18, y + 10, width - 36, 25, _spectatorText, 18, TextColor, serif: true);
        Text(x + 18, y + 42, width - 36, 30, "F9  next teammate    /    You're back when a teammate rests or the boss falls", 12, MutedColor);
    }

    /// <summary>
    /// Expired toasts are pruned on each repaint before drawing; the rest are stacked in order,
    /// oldest on top.
    /// </summary>
    private void DrawNotices()
    {
        float now = Time.realtimeSinceStartup;
        for (int i = _notices.Count - 1; i >= 0; i--)
            if (_notices[i].Until <= now) _notices.RemoveAt(i);
        if (_notices.Count == 0) return;
        float scale = UnityMath.Max(.25f, UnityMath.Min(BaseScale, (Screen.width - 32f) / 520f));
        Scale(scale);
        float width = 500f, rowHeight = 42f, gap = 8f;
        float screenWidth = Screen.width / scale, screenHeight = Screen.height / scale;
        // With the menu open the stack starts at the top; otherwise it ends 36 units above the
        // bottom. Example: two toasts start at height - 36 - 2 * 50.
        float x = (screenWidth - width) / 2f, y = _rt.MenuVisible ? 8f : screenHeight - 36f - _notices.Count * (rowHeight + gap);
        for (int i = 0; i < _notices.Count; i++)
        {
            PartyPresentation.Panel(_canvas, x, y, width, rowHeight, 0.96f);
            Text(x + 16, y + 9, width - 32, 24, _notices[i].Text, 12, TextColor);
            y += rowHeight + gap;
        }
    }

    /// <summary>
    /// Draws the styled surface, then an invisible IMGUI button over the same rectangle that
    /// reports the click.
    /// </summary>
    private bool Button(float x, float y, float w, float h, string label,
        bool primary = false, bool enabled = true)
    {
        // Hover uses the mouse position DrawMenu captured under the same scale, and is never shown
        // on a disabled button.
        bool hover = enabled && _mouse.x >= x && _mouse.x < x + w
                     && _mouse.y >= y && _mouse.y < y + h;
        PartyPresentation.ButtonSurface(_canvas, x, y, w, h, label, primary, enabled, hover);
        bool native = GUI.enabled;
        try
        {
            GUI.enabled = enabled;
            // GUI.enabled is set only for this button and restored in the finally block, so a
            // disabled button cannot click or affect later controls.
            return GUI.Button(new Rect(x, y, w, h), "", _buttonStyle);
        }
        finally
        {
            GUI.enabled = native;
        }
    }

    /// <summary>
    /// Shorthand for canvas text with full opacity and the last canvas flag left false.
    /// </summary>
    private void Text(float x, float y, float w, float h, string text, int size,
        uint color, bool bold = false, bool right = false, bool serif = false)
    {
        _canvas.Text(x, y, w, h, text, size, color, bold, right, serif, 1f, false);
    }

    /// <summary>
    /// Opaque white, assigned to the GUI colours at the start of each Draw pass.
    /// </summary>
    private static readonly Color White = Il2CppUtil.MakeColor(1f, 1f, 1f, 1f);
}
