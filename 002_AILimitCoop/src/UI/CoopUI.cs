/*
 * Draws the co-op overlay with Unity's immediate-mode GUI on every OnGUI event. It draws ally
 * health bars and ping markers in the world, a party HUD, a chat feed and input box, timed
 * notices, a spectator banner, and a party menu in either a panel layout or an ink layout. Draw is
 * the entry point: it builds the styles lazily, refreshes a cached party view from the runtime's
 * session at most ten times a second, then paints in a fixed order, with overlays on repaint
 * passes only and the menu and chat input on every event. Menu pages are a set of boolean flags
 * that the Show methods and ShowPage clear together, so at most one page is open. Mouse and
 * controller share one path: Button, Hit and Clicked register each element with PadNavigation on
 * repaint, and the Pad methods move focus, activate elements and drive an on-screen keyboard that
 * blocks everything behind it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using AILimitCoop.Net;
using AILimitCoop.Util;
using BepInKeyCode = BepInEx.Unity.IL2CPP.UnityEngine.KeyCode;

namespace AILimitCoop.UI
{
    /// <summary>
    /// Unity IMGUI menu drawn in the game's OnGUI. Minimal but carries the
    /// functional load: host/join/leave, join code, status.
    /// </summary>
    public sealed class CoopUI
    {
        /// <summary>
        /// Runtime that supplies the session, life and spectating state, ghosts, pings, encounter
        /// status, the level id and menu visibility; every view the UI shows is read through it on
        /// demand.
        /// </summary>
        private readonly CoopRuntime _rt;
        // Used until the local character's height has been measured.
        private const float DefaultCharacterHeight = 1.7f;
        /// <summary>
        /// World-space gap added on top of the character height, so an ally bar sits this far above
        /// the head point instead of on it.
        /// </summary>
        private const float AllyBarClearance = 0.2f;
        /// <summary>
        /// Chat feed and input positions, in GUI units after ChatScale is applied. ChatInputTop
        /// takes the margin plus the 30-unit field height from the scaled screen height: at 1080 px
        /// and scale 1 the input box's top edge is 1080 - 180 - 30 = 870.
        /// </summary>
        private const float ChatLeft = 28f;
        private const float ChatBottomMargin = 180f;
        /// <summary>
        /// Name handed to SetNextControlName before the chat TextField, so FocusControl can keep
        /// keyboard focus on that field on every pass.
        /// </summary>
        private const string ChatControlName = "AILimitCoopChat";
        /// <summary>
        /// Size of the panel-layout menu in unscaled units. DrawMenu fits it inside the screen with
        /// a 16-unit border on each side. The on-screen keyboard shades an area of the same size.
        /// </summary>
        private const float MenuWidth = 860f;
        private const float MenuHeight = 682f;

        /// <summary>
        /// Packed colour values passed to canvas Fill and Text calls, which take the alpha as a
        /// separate argument. They are named by role (body text, muted text, accent, warning, panel
        /// and field fills), not by hue.
        /// </summary>
        private const uint Ink = 0xE8E4D9u;
        private const uint Quiet = 0xAAA99Fu;
        private const uint Warm = 0xC5AA78u;
        private const uint Calm = 0xC9CCC4u;
        private const uint Damage = 0xD58A7Bu;
        private const uint Shade = 0x060708u;
        private const uint FieldFill = 0x252627u;
        private const uint PanelFill = 0x191A1Bu;
        private const uint Rule = 0x454643u;
        private const uint Dark = 0x101112u;
        private const uint Gold = 0xBBA579u;
        private const uint Black = 0x000000u;

        /// <summary>
        /// Up to three on-screen notices, each with its expiry time on the realtimeSinceStartup
        /// clock. Notify moves a repeated text to the end with a new expiry instead of showing it
        /// twice.
        /// </summary>
        private readonly List<(string Text, float Until)> _notices = new List<(string, float)>();
        /// <summary>
        /// Roster for the party page: the local entry first, then one view per peer in session
        /// order. RefreshParty clears and refills it.
        /// </summary>
        private readonly List<PartyMemberView> _members = new List<PartyMemberView>(16);
        /// <summary>
        /// The peer views alone, without the local entry. They feed the HUD, and their count sizes
        /// the HUD.
        /// </summary>
        private readonly List<PartyMemberView> _allies = new List<PartyMemberView>(15);
        /// <summary>
        /// Per-peer view objects keyed by peer id. They persist between refreshes so the trailing
        /// health bar and the cached detail text carry over. An entry is dropped once the session
        /// no longer returns the same Peer object for that id.
        /// </summary>
        private readonly Dictionary<byte, PeerView> _peerViews = new Dictionary<byte, PeerView>();
        /// <summary>
        /// Scratch list of ids to remove, because _peerViews cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<byte> _departed = new List<byte>();
        private readonly PartyMemberView _local = new PartyMemberView();
        /// <summary>
        /// Last hp and max turned into the local health label. NaN makes the first comparison in
        /// SetHealth fail, so the label is built on the first refresh.
        /// </summary>
        private float _localHealthHp = float.NaN;
        private float _localHealthMax = float.NaN;
        /// <summary>
        /// Bars placed by CollectAllyBars, sorted farthest first so that nearer allies paint over
        /// farther ones.
        /// </summary>
        private readonly List<AllyBarPlacement> _allyBars = new List<AllyBarPlacement>(15);
        /// <summary>
        /// Null until EnsureStyles succeeds. HasStyles, and through it CanChat, depend on this
        /// being set.
        /// </summary>
        private UnityPartyCanvas _canvas;
        private readonly ChatLog _chat = new ChatLog();
        /// <summary>
        /// Buffer that ChatLog.Visible refills with the lines to show on each feed draw.
        /// </summary>
        private readonly List<ChatLine> _chatLines = new List<ChatLine>(8);
        /// <summary>
        /// Tracks whether the chat key has been released since chat last opened or closed. OpenChat
        /// and the key swallowing in DrawChatInput both check Armed.
        /// </summary>
        private readonly ChatKeyGate _chatGate = new ChatKeyGate();
        private readonly ChatSendLimiter _chatLimiter = new ChatSendLimiter();
        /// <summary>
        /// Text typed into the chat box. Both the TextField path and TypeBasic cap it at 96
        /// characters.
        /// </summary>
        private string _chatDraft = "";
        private string _localName = "Player";
        /// <summary>
        /// Labels are built once in MenuOrder and DamageMenuOrder order, so a button index in the
        /// rules view is also a valid index into those arrays in ApplyRules.
        /// </summary>
        private readonly PartyRulesView _rulesView = new PartyRulesView
        {
            DifficultyLabels = Array.ConvertAll(Net.CoopDifficulty.MenuOrder, PresetLabel),
            DamageLabels = Array.ConvertAll(Net.PvpRules.DamageMenuOrder, DamageLabel)
        };
        /// <summary>
        /// Reused name lists for RefreshRules: peers with PvP on who can fight you, and those with
        /// PvP on who cannot.
        /// </summary>
        private readonly List<string> _pvpFight = new List<string>();
        private readonly List<string> _pvpOthers = new List<string>();
        private GUIStyle _buttonStyle, _fieldStyle, _chatFieldStyle;
        /// <summary>
        /// Parallel lists rebuilt by each DrawModeration call. The index returned from the
        /// moderation panel points into _moderationPeers on the players list, or into
        /// _moderationIds on the bans list.
        /// </summary>
        private readonly List<PartyModerationRow> _moderationRows = new List<PartyModerationRow>();
        private readonly List<Net.Peer> _moderationPeers = new List<Net.Peer>();
        private readonly List<ulong> _moderationIds = new List<ulong>();
        /// <summary>
        /// Direct-connection address. It stays null until DrawConnections loads it from config,
        /// which is why KeyboardText falls back to an empty string.
        /// </summary>
        private string _address;
        /// <summary>
        /// _nextViewRefresh throttles RefreshParty. Setting it to 0 forces a rebuild on the next
        /// draw, as moderation and accepting a join request do.
        /// </summary>
        private float _nextViewRefresh;
        private float _lastViewRefresh;
        private float _nextNameRefresh;
        private bool _details;
        private int _partyPage;
        private bool _managePlayers;
        private bool _showBans;
        private bool _showRules;
        private bool _showSettings;
        private bool _showBrowser;
        private bool _showCard;
        private bool _showKeys;
        private KeyBindingRules.Action? _binding;  // key being rebound
        private bool _keysDrawn;                   // leaving the page aborts a rebind
        private float _nextRulesRefresh;
        private int _moderationPage;
        /// <summary>
        /// Set for the rest of the run once a TextField throws. After that the field is drawn as
        /// plain text: the address falls back to config, and the join code is shown but cannot be
        /// typed.
        /// </summary>
        private bool _fieldUnavailable;
        private bool _chatFieldUnavailable;
        private bool _showAddress;
        private const float AddressBoxWidth = 170f;
        /// <summary>
        /// Earliest time EnsureStyles may try again after a failure.
        /// </summary>
        private float _styleRetryAt;
        /// <summary>
        /// _menuPainted resets each time the menu closes. _menuPaintLogged is never reset, so the
        /// first-repaint log lines appear once per run.
        /// </summary>
        private bool   _menuPainted;
        private bool   _menuPaintLogged;
        /// <summary>
        /// Largest plausible character height seen so far, and when CharacterHeight may next sample
        /// it.
        /// </summary>
        private float _measuredHeight;
        private float _nextHeightSample;
        private bool _allyBarErrorLogged, _chatErrorLogged;
        /// <summary>
        /// Pointer position in the menu's scaled GUI space, saved by DrawMenu and DrawInkMenu for
        /// hover tests in Button and Hit.
        /// </summary>
        private Vector2 _mouse;
        /// <summary>
        /// Name the spectator text was last built for. It is compared by reference, so the banner
        /// string is rebuilt only when a different string object arrives.
        /// </summary>
        private string _spectatorFor;
        // analogue controller support; mouse and keyboard keep working alongside this
        private bool _padActive;        // pad in control: focus ring + prompts
        private bool _inMenu;           // inside the menu body, so Button/Field hit-test its offset
        private bool _padMouseFresh;    // next menu repaint re-anchors the mouse reference
        private Vector2 _padMouse;      // mouse position when the pad last took over
        private float _menuX, _menuY;   // menu origin on screen, for click hit-testing
        private readonly PadNavigation _nav = new PadNavigation();
        private PadKeyboard.Kind? _keyboard;   // which field the on-screen keyboard types into
        private float _kbX, _kbY, _kbW, _kbH;  // that field's rect, menu-relative, to refocus
        /// <summary>
        /// True only while DrawKeyboard draws its keys. Those keys are the only elements that stay
        /// live while the keyboard is open.
        /// </summary>
        private bool _drawingKeyboard;
        /// <summary>
        /// Chooses the ink layout instead of the panel layout, and is passed to the canvas as
        /// GameFont on each pass.
        /// </summary>
        public static bool InkStyle;
        private bool _pingErrorLogged;
        /// <summary>
        /// Code and visibility the join-code label was last built for, so the label string is
        /// rebuilt only when either changes.
        /// </summary>
        private string _codeShown;
        private bool _codeLabelVisible;
        /// <summary>
        /// Status text last split into lines, and the up to three lines it produced. The split
        /// measures text, so it runs only when the status changes.
        /// </summary>
        private string _status;
        private (string First, string Second, string Third) _statusLines;
        private const int BrowserRows = 5;
        private int _browserPage;
        /// <summary>
        /// Browser cache key: the listings object, its count, SteamLobby.Lists and the private
        /// filter. Starting _browserList and _browserCount at -1 forces a build on the first draw.
        /// </summary>
        private IReadOnlyList<Net.LobbyListing> _browserGames;
        private bool _browserShowPrivate;
        /// <summary>
        /// Name length used in status lines. It also caps AddressMask at sixteen asterisks.
        /// </summary>
        public const int StatusNameLength = 16;
        private const string ArenaNote = "Duel in the PvP Arena: rest at any rest point and teleport to PvP.";
        /// <summary>
        /// When set, a full-screen grid of these sprite names is drawn over everything on repaint
        /// passes.
        /// </summary>
        public static List<string> DevSheet;
        private static bool _sheetLogged;
        private string _spectatorText = "";
        private string _codeLabel = "JOIN CODE   ...";
        private int _browserList = -1;
        private int _browserCount = -1;
        private readonly List<Net.LobbyListing> _browserView = new List<Net.LobbyListing>();
        private readonly List<(string Detail, string Ping)> _browserLines = new List<(string, string)>();
        private string _joinCode = "";
        /// <summary>
        /// Reused dictionary returned by CurrentKeys. Each call overwrites it, so a caller must not
        /// hold it across calls.
        /// </summary>
        private readonly Dictionary<KeyBindingRules.Action, int> _keyCodes = new Dictionary<KeyBindingRules.Action, int>();
        private static readonly Color White = Il2CppUtil.MakeColor(1f, 1f, 1f, 1f);

        /// <summary>
        /// True while a key rebind is waiting and the menu is open.
        /// </summary>
        public bool BindingKey => _binding.HasValue && _rt.MenuVisible;

        public bool HasStyles => _canvas != null;

        /// <summary>Enter chat; only once the chat key has been released since the last close.</summary>
        public bool OpenChat()
        {
            if (ChatOpen) return true;
            if (!_chatGate.Armed || !CanChat) return false;
            ChatOpen = true;
            _chatGate.Opened();
            return true;
        }

        public void CloseChat(bool clearDraft)
        {
            // Mirror the open press: the toggle may still be held when this runs.
            if (ChatOpen) _chatGate.Closed();
            // Always shuts the box. Only clearDraft discards the text, so a close forced by
            // TickChat keeps what was typed.
            ChatOpen = false;
            if (clearDraft) _chatDraft = "";
        }

        /// <summary>Fresh start for a new session: no lines carried over, chat shut, nothing queued.</summary>
        public void ClearChat()
        {
            _chat.Clear();
            CloseChat(clearDraft: true);
        }

        /// <summary>
        /// Tracks the chat key whether or not the box is open, and closes chat once it is no longer allowed.
        /// </summary>
        public void TickChat(bool chatKeyHeld)
        {
            _chatGate.Observe(chatKeyHeld);
            if (ChatOpen && !CanChat) CloseChat(false);
        }

        /// <summary>
        /// Any preset not listed, including the balanced one, falls through to BALANCED.
        /// </summary>
        private static string PresetLabel(Net.DifficultyPreset preset) => preset switch
        {
            Net.DifficultyPreset.Hard => "HARD",
            Net.DifficultyPreset.Challenge => "CHALLENGE",
            Net.DifficultyPreset.Custom => "CUSTOM",
            _ => "BALANCED"
        };

        private static string DamageLabel(Net.PvpDamagePreset preset) => preset switch
        {
            Net.PvpDamagePreset.Low => "LOW",
            Net.PvpDamagePreset.High => "HIGH",
            Net.PvpDamagePreset.Full => "FULL",
            _ => "STANDARD"
        };

        public void RevealAddress(bool on) => _showAddress = on;

        /// <summary>The address as asterisks, one per character, at most sixteen.</summary>
        internal static string AddressMask(string address)
            => string.IsNullOrEmpty(address)
                ? ""
                : new string('*', Math.Min(address.Length, StatusNameLength));
        public bool ChatOpen { get; private set; }

        public CoopUI(CoopRuntime rt)
        {
            _rt = rt;
        }

        /// <summary>
        /// Shows and logs the same text.
        /// </summary>
        public void Notify(string text) => Notify(text, text);

        /// <summary>
        /// The raw logText goes to the log. The shown text is cleaned and cut to 180 characters. A
        /// matching notice is removed first, so the repeat goes to the end with a full timer.
        /// Example: with three notices shown, a fourth new text pushes out the oldest, and a repeat
        /// of the second moves it last without dropping any.
        /// </summary>
        public void Notify(string text, string logText, float seconds = 6f)
        {
            Log.Msg("[UI] " + logText);
            var clean = PartyPresentation.Clean(text, 180);
            for (var i = 0; i < _notices.Count; i++)
                if (_notices[i].Text == clean) { _notices.RemoveAt(i); break; }
            _notices.Add((clean, Time.realtimeSinceStartup + seconds));
            while (_notices.Count > 3)
                _notices.RemoveAt(0);
        }

        /// <summary>
        /// Marks the pad as driving the menu. The next menu repaint records the mouse position, and
        /// moving the mouse more than 8 px from there hands control back to the mouse.
        /// </summary>
        public void PadUsed()
        {
            _padActive = true;
            _padMouseFresh = true;  // next repaint re-anchors the mouse reference
        }

        /// <summary>
        /// Diagnostic string. The page name follows the same order of flags as the menu: card, then
        /// settings or keys, browser, rules, players, party.
        /// </summary>
        public string PadDescribe()
        {
            var focus = _nav.Focus;
            var page = _showCard ? "card" : _showSettings ? (_showKeys ? "keys" : "settings")
                : _showBrowser ? "browser" : _showRules ? "rules" : _managePlayers ? "players" : "party";
            return $"menu={_rt.MenuVisible} padActive={_padActive} page={page} buttons={_nav.Shown.Count} "
                + "focus=" + (focus.HasValue ? $"'{focus.Value.Label}' at ({focus.Value.X:0},{focus.Value.Y:0})" : "none")
                + $" large={LargeMenu}";
        }

        /// <summary>
        /// Each pad action first claims the menu for the pad, so the focus ring and prompts appear.
        /// </summary>
        public void PadMove(int dx, int dy) { PadUsed(); _nav.Move(dx, dy); }
        public void PadPress() { PadUsed(); _nav.Activate(); }

        /// <summary>
        /// B works from the innermost state out. In the keyboard it deletes one character, or
        /// closes the keyboard and refocuses its field once the text is empty. Next it cancels a
        /// pending rebind, then leaves the keys page for settings, then any page for the party
        /// page. Only at the top level does it close the menu.
        /// </summary>
        public void PadBack()
        {
            PadUsed();
            if (_keyboard.HasValue)
            {
                var text = KeyboardText();
                if (text.Length == 0) { CloseKeyboard(); return; }
                SetKeyboardText(PadKeyboard.Apply(text, "DEL", _keyboard.Value, out _));
                return;
            }
            if (_binding.HasValue) { _binding = null; return; }
            if (_showSettings && _showKeys) { _showKeys = false; _nav.FocusDefaultNext(); return; }
            if (_showSettings || _showBrowser || _showRules || _managePlayers || _showCard)
            {
                // ShowRules(false) clears every page flag, which is how the party page is reached.
                ShowRules(false);
                _nav.FocusDefaultNext();
                return;
            }
            _rt.MenuVisible = false;
        }

        /// <summary>Next or previous menu section, bumpers.</summary>
        public void PadPage(int step)
        {
            PadUsed();
            if (_keyboard.HasValue) return;  // the keyboard has no sections to switch between
            var pages = _rt.Session.IsClient ? 4 : 5;  // the players page is the host's alone
            var current = _showSettings || _showCard ? 1 : _showBrowser ? 2
                : _showRules ? 3 : _managePlayers ? 4 : 0;
            // Wraps both ways, even for a negative step. On a client (4 pages) at party, step -1
            // gives ((-1) % 4 + 4) % 4 = 3, the rules page. On a host at players, step +1 gives 5
            // % 5 = 0, the party page.
            var next = ((current + step) % pages + pages) % pages;
            // Navigating away is not rebinding; never strand the menu waiting for a key.
            _binding = null;
            switch (next)
            {
                case 0: ShowRules(false); break;
                case 1: ShowSettings(); break;
                case 2: ShowBrowser(); break;
                case 3: ShowRules(true); break;
                default: ShowPlayers(); break;
            }

            _nav.FocusDefaultNext();
        }

        /// <summary>Which controller's buttons to name: PlayStation on a DualSense/DualShock.</summary>
        public static bool PadPlayStation =>
            CoopConfig.PadButtons.Value == PadButtons.PlayStation
            || CoopConfig.PadButtons.Value == PadButtons.Auto
               && Game.ControllerMenu.PlayStationNames;

        /// <summary>
        /// Any kind other than Code reads the address. Null values read as empty.
        /// </summary>
        private string KeyboardText()
            => _keyboard == PadKeyboard.Kind.Code ? _joinCode ?? "" : _address ?? "";

        /// <summary>
        /// Address edits go straight to config, as they do from the typed field in DrawConnections.
        /// </summary>
        private void SetKeyboardText(string text)
        {
            if (_keyboard == PadKeyboard.Kind.Code)
                _joinCode = text;
            else
            {
                _address = text;
                CoopConfig.JoinAddress.Value = text;
            }
        }

        /// <summary>
        /// The field rect is stored relative to the menu origin, the same space navigation uses, so
        /// CloseKeyboard can put focus back on that field.
        /// </summary>
        private void OpenKeyboard(PadKeyboard.Kind kind, float x, float y, float w, float h)
        {
            _keyboard = kind;
            _kbX = x - _menuX; _kbY = y - _menuY; _kbW = w; _kbH = h;
            _nav.FocusDefaultNext();
        }

        private void CloseKeyboard()
        {
            _keyboard = null;
            _nav.FocusOn(_kbX, _kbY, _kbW, _kbH);
        }

        /// <summary>
        /// Runs before any drawing. The canvas is created last, so _canvas is non-null only once
        /// every style has been built. After an exception it returns false until the 10-second
        /// back-off ends, and Draw skips the whole pass meanwhile.
        /// </summary>
        private bool EnsureStyles()
        {
            if (_canvas != null)
                return true;
            if (Time.realtimeSinceStartup < _styleRetryAt)
                return false;

            try
            {
                var ink = UnityPartyCanvas.ColorOf(Ink, 1f);
                _buttonStyle = new GUIStyle
                {
                    richText = false
                };
                _fieldStyle = new GUIStyle
                {
                    fontSize = 13,
                    alignment = TextAnchor.MiddleLeft,
                    clipping = TextClipping.Clip,
                    richText = false,
                    padding = new RectOffset(10, 10, 0, 0)
                };
                _fieldStyle.normal.textColor = ink;
                _fieldStyle.focused.textColor = ink;
                _chatFieldStyle = new GUIStyle
                {
                    fontSize = 12,
                    alignment = TextAnchor.MiddleLeft,
                    clipping = TextClipping.Clip,
                    richText = false
                };
                _chatFieldStyle.normal.textColor = ink;
                _chatFieldStyle.focused.textColor = ink;
                _chatFieldStyle.hover.textColor = ink;
                _chatFieldStyle.active.textColor = ink;

                _canvas = new UnityPartyCanvas();
                return true;
            }
            catch (Exception e)
            {
                // Back off instead of retrying on every OnGUI call.
                _styleRetryAt = Time.realtimeSinceStartup + 10f;
                Log.Warn("[UI] styles: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Scale relative to a 1080-line screen, held between 0.8 and 3. A 720 px screen gives
        /// 0.667, raised to 0.8. A 2160 px screen gives 2.
        /// </summary>
        private static float BaseScale =>
            UnityMath.Clamp(Screen.height / 1080f, 0.8f, 3f);

        /// <summary>
        /// The order matters. World overlays come first, then the menu, chat input, spectator
        /// banner, notices, dev sheet and encounter text, and the photo toggle last so it sits on
        /// top. The matrix, colours and enabled flag are saved and restored in the finally block,
        /// so GUI code running after this sees them unchanged.
        /// </summary>
        public void Draw(bool trace = false)
        {
            if (trace)
                Log.Trace("UI: party styles");
            if (!EnsureStyles())
                return;
            Game.GameLanguage.Tick(Time.realtimeSinceStartup);
            RefreshParty();
            var oldMatrix = GUI.matrix;
            var oldColor = GUI.color;
            var oldContent = GUI.contentColor;
            var oldBackground = GUI.backgroundColor;
            var oldEnabled = GUI.enabled;
            try
            {
                // Pin the GUI colours so controls draw untinted; restored afterwards.
                var neutral = White;
                GUI.backgroundColor = neutral;
                GUI.contentColor = neutral;
                GUI.color = neutral;
                GUI.enabled = true;
                _canvas.BeginPass();
                _canvas.GameFont = InkStyle;
                // Overlays draw only on the canvas's repaint pass. The menu and chat input draw on
                // every event, so their controls also receive mouse and keyboard events.
                var openingPass = _canvas.Repaint;
                if (!_rt.MenuVisible)
                {
                    // A closed menu clears pad focus, pad mode and the on-screen keyboard, so the
                    // next opening starts from the mouse with no keyboard shown.
                    _menuPainted = false;
                    _nav.Reset();
                    _padActive = false;
                    _keyboard = null;
                }

                // In photo mode the world overlays are skipped. Notices and the spectator banner
                // still draw while the photo panel is shown.
                var inPhoto = Game.PhotoBridge.Active;
                if (openingPass && !inPhoto)
                {
                    DrawAllyBars();
                    if (!_rt.MenuVisible)
                        DrawPings();

                    if (CoopConfig.ShowHud.Value && !_rt.MenuVisible)
                        DrawHud();

                    if (!_rt.MenuVisible)
                        DrawChatFeed();
                }

                if (_rt.MenuVisible)
                {
                    // Brackets the first repaint of each opening with log lines, written once per
                    // run, so a failure inside DrawMenu shows up as a start line with no
                    // completion line.
                    var firstOfThisOpening = !_menuPainted && openingPass;
                    if (firstOfThisOpening && !_menuPaintLogged)
                        Log.Info("[UI] party menu first repaint starting");
                    DrawMenu();
                    if (firstOfThisOpening)
                    {
                        _menuPainted = true;
                        if (!_menuPaintLogged)
                            Log.Info("[UI] party menu first repaint complete");
                        _menuPaintLogged = true;
                    }
                }

                // The chat input draws on every event, not just on repaint, because it must see
                // KeyDown events to submit or cancel.
                if (ChatOpen)
                    DrawChatInput();

                if (openingPass && !(inPhoto && !Game.PhotoBridge.PanelShown))
                {
                    if (_rt.Life.IsSpectating && !_rt.MenuVisible)
                        DrawSpectator();

                    DrawNotices();
                    if (DevSheet != null)
                        DrawDevSheet();

                    // Encounter status is centred in a 420-unit box at scale 1, 105 px above the
                    // screen's bottom edge.
                    if (!string.IsNullOrEmpty(_rt.Encounters.StatusText))
                    {
                        Scale(1f);
                        Text((Screen.width - 420) / 2, Screen.height - 105, 420f, 28f,
                             _rt.Encounters.StatusText, 16, Ink);
                    }
                }

                if (openingPass)
                {
                    Scale(1f);
                    _canvas.ResetColor();
                    Game.PhotoBridge.OnGUI();  // last, so the toggle sits above everything, including chat
                }
            }
            finally
            {
                GUI.matrix = oldMatrix;
                GUI.color = oldColor;
                GUI.contentColor = oldContent;
                GUI.backgroundColor = oldBackground;
                GUI.enabled = oldEnabled;
            }
        }

        /// <summary>
        /// Rebuilds the party views at most every 0.1 s. The time since the last rebuild is capped
        /// at 0.3 s and passed to SetHealth as the trail step, so after a long pause the trailing
        /// bar moves at most 0.3 × 0.55 = 0.165 of a full bar.
        /// </summary>
        private void RefreshParty()
        {
            var now = Time.realtimeSinceStartup;
            if (now < _nextViewRefresh)
                return;

            var interval = UnityMath.Clamp(now - _lastViewRefresh, 0f, 0.3f);
            _lastViewRefresh = now;
            _nextViewRefresh = now + 0.1f;

            var session = _rt.Session;
            _members.Clear();
            _allies.Clear();

            // The local character counts only while the game is active and no level is loading.
            // Otherwise the local card shows NOT IN WORLD with unknown health.
            var level = _rt.GameActive && !Game.GameState.IsLoadingLevel
                ? Game.GameState.LocalPlayer
                : null;
            bool hasLocal = level != null;
            var localPosition = hasLocal
                ? Game.GameState.SafePosition(level)
                : default(Vector3);

            // The player name is only looked up every couple of seconds.
            if (now >= _nextNameRefresh)
            {
                // The effective player name is read from config only every two seconds.
                _nextNameRefresh = now + 2f;
                _localName = CoopConfig.EffectivePlayerName;
            }

            _local.Name = _localName;
            _local.Role = session.IsHost ? "YOU / HOST" : "YOU";
            // Before a session starts the local colour is looked up as peer 0.
            _local.Accent = PlayerColors.Ui(session, session.IsActive ? session.LocalPeerId : 0);
            _local.Emblem = PlayerEmblems.SpriteOf(PlayerEmblems.LocalChoice);
            _local.Status = !hasLocal
                ? "NOT IN WORLD"
                : session.LocalPvp ? "PVP ON" : "READY";
            _local.StatusColor = !hasLocal ? Quiet : session.LocalPvp ? Warm : Calm;
            _local.Detail = session.IsHost ? "Leading the party"
                : session.IsConnected ? "Connected to the host" : "Your character";
            // Ping and loss are the client's link to the host. A host, or a player not in a
            // session, shows no ping (-1) and 0 % loss.
            _local.PingMs = session.IsConnected && !session.IsHost ? session.HostRttMs : -1;
            _local.LossPercent = session.IsConnected && !session.IsHost
                ? session.HostLossPercent : 0;
            SetHealth(_local, hasLocal ? Game.GameState.SafeHp(level) : 0f,
                hasLocal ? Game.GameState.SafeHpMax(level) : 0f, hasLocal, interval,
                ref _localHealthHp, ref _localHealthMax);
            // A known health of zero overrides READY or PVP ON with DEAD. Spectating then
            // overrides DEAD.
            if (_local.HealthKnown && _local.Health <= 0f)
            {
                _local.Status = "DEAD";
                _local.StatusColor = Damage;
            }

            if (_rt.Life.IsSpectating)
                _local.Status = "SPECTATING";
            _members.Add(_local);

            _departed.Clear();
            // A peer counts as departed when the session no longer returns the same object for its
            // id. A peer who left and rejoined under the same id therefore starts with a fresh
            // view and fresh health trail.
            foreach (var item in _peerViews)
                if (!ReferenceEquals(session.GetPeer(item.Key), item.Value.Peer))
                    _departed.Add(item.Key);
            foreach (var peerId in _departed)
                _peerViews.Remove(peerId);

            var peers = session.Peers;
            for (var i = 0; i < peers.Count; i++)
            {
                var peer = peers[i];
                if (!_peerViews.TryGetValue(peer.Id, out var peerView))
                {
                    peerView = new PeerView { Peer = peer };
                    _peerViews[peer.Id] = peerView;
                }

                var view = peerView.View;
                var state = peer.LastState;
                // A state is stale once more than 3 s on the session clock have passed since it
                // arrived. A negative receive time never counts as stale.
                var stale = peer.LastStateReceivedAt >= 0f && session.Now - peer.LastStateReceivedAt > 3f;
                var loading = state == null
                    || (state.Flags & Net.PlayerFlags.Loading) != 0;
                var sameLevel = hasLocal && state != null && state.LevelId == _rt.LevelId;
                // A peer whose LevelId is -2 but whose ReportedLevelId matches the local level
                // gets its own detail text, "Same stage, other rooms".
                var waitingHere = hasLocal && state != null
                    && state.LevelId == -2 && state.ReportedLevelId == _rt.LevelId;
                var dead = state != null && (state.Flags & Net.PlayerFlags.Dead) != 0;
                view.Name = peer.Name;
                view.Role = peer.Id == 0 ? "HOST" : "ALLY";
                view.Accent = PlayerColors.Ui(session, peer.Id);
                view.Emblem = PlayerEmblems.SpriteOf(PlayerEmblems.ChoiceOf(session, peer.Id));
                view.StatusColor = Calm;
                // Status precedence, from first to last: slow connection, loading, dead or
                // spectating, can fight you, PvP on, in combat, exploring. LOW HEALTH further down
                // can still override anything except dead and stale.
                if (stale)
                {
                    view.Status = "CONNECTION SLOW";
                    view.StatusColor = Warm;
                }
                else if (loading)
                {
                    view.Status = "LOADING";
                    view.StatusColor = Quiet;
                }
                else if (dead)
                {
                    view.Status = (state.Flags & Net.PlayerFlags.Spectating) != 0 ? "SPECTATING" : "DEAD";
                    view.StatusColor = Damage;
                }
                else if (session.CanFight(peer, _rt.LevelId))
                {
                    view.Status = "CAN FIGHT YOU";
                    view.StatusColor = Damage;
                }
                else if (session.PeerWantsPvp(peer))
                {
                    view.Status = "PVP ON";
                    view.StatusColor = Warm;
                }
                else if ((state.Flags & Net.PlayerFlags.InCombat) != 0)
                {
                    view.Status = "IN COMBAT";
                    view.StatusColor = Warm;
                }
                else
                    view.Status = "EXPLORING";

                // Detail codes: 0 joining, 1 in the world when the local player is not, 5 same
                // stage but other rooms, 2 another area, 3 your area. Code 4 (a distance) replaces
                // 3 below when a distance can be measured.
                var detailKind = loading ? 0
                    : !hasLocal ? 1
                    : waitingHere ? 5
                    : !sameLevel ? 2
                    : 3;
                int detailDistance = -1;
                // A distance is measured only for a fresh, loaded peer on the same level. A
                // non-finite result keeps code 3.
                if (sameLevel && !loading && !stale)
                {
                    var distance = UnityMath.Sqrt(Il2CppUtil.SqrDistance(localPosition,
                        Il2CppUtil.MakeVec3(state.X, state.Y, state.Z)));
                    if (float.IsFinite(distance))
                    {
                        detailKind = 4;
                        detailDistance = (int)UnityMath.Clamp(distance, 0f, 9999f);
                    }
                }

                view.PingMs = peer.Id == 0 ? -1 : peer.RttMs;
                // Packet loss is shown only to the host, and only for peers that are not stale.
                view.LossPercent = stale || !session.IsHost ? 0 : peer.LossPercent;
                // The detail string is rebuilt only when the code or the whole-metre distance
                // changes. Example: moving from 12.7 m to 12.2 m keeps 12 and reuses "12 m away",
                // while 13.1 m builds "13 m away".
                if (detailKind != peerView.DetailKind || detailDistance != peerView.DetailDistance)
                {
                    peerView.DetailKind = detailKind;
                    peerView.DetailDistance = detailDistance;
                    view.Detail = detailKind == 0 ? "Joining..."
                        : detailKind == 1 ? "In the world"
                        : detailKind == 2 ? "In another area"
                        : detailKind == 4 ? detailDistance + " m away"
                        : detailKind == 5 ? "Same stage, other rooms"
                        : "In your area";
                }

                // Health counts as known only for peers that are neither loading nor stale.
                // Unknown health shows "--" and a zero bar.
                SetHealth(view, state?.Hp ?? 0f, state?.HpMax ?? 0f,
                    !loading && !stale, interval, ref peerView.HealthHp,
                    ref peerView.HealthMax);
                // Sync fraction held between 0 and 1. It is -1 to hide the bar when the option is
                // off, no usable state exists, or SyncMax is not positive.
                view.Sync = CoopConfig.ShowAllySync.Value && state != null
                            && !loading && !stale && state.SyncMax > 0f
                    ? Math.Clamp(state.Sync / state.SyncMax, 0f, 1f)
                    : -1f;
                // At or below 25 % health a living, fresh peer shows LOW HEALTH instead of its
                // earlier status.
                if (view.HealthKnown && view.Health <= 0.25f && !dead && !stale)
                {
                    view.Status = "LOW HEALTH";
                    view.StatusColor = Damage;
                }

                _allies.Add(view);
                _members.Add(view);
            }
        }

        /// <summary>
        /// Health fraction, trailing bar and label for one member.
        /// </summary>
        private static void SetHealth(
            PartyMemberView view, float hp, float max, bool known, float dt,
            ref float textHp, ref float textMax)
        {
            var wasKnown = view.HealthKnown;
            view.HealthKnown = known && float.IsFinite(hp) && float.IsFinite(max) && max > 0f;
            view.Health = view.HealthKnown
                ? PartyPresentation.Fraction(hp, max)
                : 0f;
            // The trail snaps to the health value whenever health becomes known or unknown, so no
            // stale trail animates from an old peer or an unloaded state.
            view.Trail = !wasKnown || !view.HealthKnown
                ? view.Health
                : UnityMath.MoveTowards(view.Trail, view.Health, dt * 0.55f);
            view.Trail = UnityMath.Max(view.Trail, view.Health);

            // Only rebuild the label when one of the two numbers actually changed.
            var shownHp = view.HealthKnown ? Math.Clamp(hp, 0f, max) : float.NaN;
            // Equals, unlike ==, treats NaN as equal to NaN, so an unknown state does not rebuild
            // "--" on every refresh.
            var shownMax = view.HealthKnown ? max : float.NaN;
            if (shownHp.Equals(textHp) && shownMax.Equals(textMax)) return;
            textHp = shownHp;
            textMax = shownMax;
            view.HealthText = view.HealthKnown
                ? shownHp.ToString("N0") + " / " + max.ToString("N0")
                : "--";
        }

        /// <summary>
        /// Session fields the connection line depends on. The cached text is reused while this key
        /// is unchanged.
        /// </summary>
        private (bool Active, bool Host, bool Connected, bool Steam, int HostRtt,
            bool Pvp) _connectionKey = (false, false, false, false, int.MinValue, false);
        private string _connectionText = "OFFLINE";

        private string ConnectionText()
        {
            var session = _rt.Session;
            var key = (session.IsActive, session.IsHost, session.IsConnected,
                session.Transport is Net.SteamP2PTransport,
                session.IsHost ? 0 : session.HostRttMs,
                session.LocalPvp);
            // The key includes the host round-trip time, so a client's line is reformatted
            // whenever the ping number changes.
            if (key == _connectionKey) return _connectionText;
            _connectionKey = key;

            // Formatted only when the key changes.
            var mode = key.Item4 ? "STEAM" : "DIRECT";
            _connectionText = !session.IsActive
                ? "OFFLINE"
                : !session.IsHost && !session.IsConnected ? "CONNECTING"
                : session.IsHost ? "HOSTING  /  " + mode
                : mode + "  /  " + (session.HostRttMs > 0
                    ? session.HostRttMs + " ms"
                    : "CONNECTED");
            if (session.IsConnected && session.LocalPvp)
                _connectionText += "  /  PVP ON";
            return _connectionText;
        }

        /// <summary>
        /// -1 and -2 stand for the Xbox and PlayStation hold prompts, so a switch between pad and
        /// keyboard, or between pad button names, changes the key and rebuilds the text.
        /// </summary>
        private int _menuKeyValue = int.MinValue;
        private string _menuKeyText = "";

        // The key, or the controller button to hold, whichever the player is using right now.
        public static string MenuOpenHint()
        {
            if (!Game.ControllerMenu.UsingPad)
                return CoopConfig.ToggleMenuKey.Value.ToString();
            return "hold " + (PadPlayStation ? "Create" : "View") + " on your controller";
        }

        private string MenuKeyText()
        {
            var keyValue = Game.ControllerMenu.UsingPad
                ? (PadPlayStation ? -2 : -1)
                : (int)CoopConfig.ToggleMenuKey.Value;
            if (keyValue == _menuKeyValue) return _menuKeyText;
            _menuKeyValue = keyValue;
            _menuKeyText = keyValue == -2 ? "HOLD CREATE"
                : keyValue == -1 ? "HOLD VIEW"
                : CoopConfig.ToggleMenuKey.Value.ToString();
            return _menuKeyText;
        }

        /// <summary>
        /// Uniform scale matrix with no translation. Every position drawn afterwards is in screen
        /// pixels divided by the scale.
        /// </summary>
        private static void Scale(float scale)
        {
            GUI.matrix = new Matrix4x4
            {
                m00 = scale,
                m11 = scale,
                m22 = 1f,
                m33 = 1f
            };
        }

        /// <summary>
        /// Corner placement for a 292-unit-wide HUD with a 20-unit margin. Example: 1920 px wide at
        /// scale 1, a right corner gives x = 1920 - 292 - 20 = 1608. For a bottom corner, y is the
        /// scaled screen height minus the HUD height and the margin.
        /// </summary>
        private void DrawHud()
        {
            if (!_rt.Session.IsActive)
                return;
            float height = PartyPresentation.HudHeight(_allies.Count);
            var scale = PartyPresentation.HudScale(Screen.width, Screen.height, CoopConfig.HudScale.Value, _allies.Count);
            Scale(scale);
            var width = Screen.width / scale;
            var screenHeight = Screen.height / scale;
            var margin = 20f;
            var corner = CoopConfig.HudCorner.Value;
            var right = corner == PartyHudCorner.TopRight || corner == PartyHudCorner.BottomRight;
            var bottom = corner == PartyHudCorner.BottomRight || corner == PartyHudCorner.BottomLeft;
            PartyPresentation.Hud(_canvas,
                right ? width - 292f - margin : margin,
                bottom ? screenHeight - height - margin : margin,
                _allies, ConnectionText(), MenuKeyText(), CoopConfig.HudOpacity.Value);
        }

        /// <summary>
        /// Large for an explicit Large setting, or for Auto on screens 900 px tall or less or on a
        /// Steam Deck. &amp;&amp; binds tighter than ||.
        /// </summary>
        public static bool LargeMenu =>
            CoopConfig.MenuSize.Value == MenuSize.Large
            || CoopConfig.MenuSize.Value == MenuSize.Auto
               && (Screen.height <= 900 || Net.SteamPresence.OnSteamDeck);

        private void DrawMenu()
        {
            if (InkStyle)
            {
                DrawInkMenu();
                return;
            }

            // Example at 1280×720: fit = min(1248/860, 688/682) ≈ 1.009. A normal menu uses
            // min(0.8, 1.009) = 0.8, and a large one uses 1.009. The 0.25 floor keeps tiny windows
            // drawable.
            var fit = UnityMath.Min((Screen.width - 32f) / MenuWidth,
                (Screen.height - 32f) / MenuHeight);  // keep the whole menu on screen
            var scale = LargeMenu ? fit : UnityMath.Min(BaseScale, fit);
            scale = UnityMath.Max(0.25f, scale);
            Scale(scale);
            _mouse = Event.current.mousePosition;
            // Pointer in real pixels, so the 64 threshold below means 8 px of travel at any scale.
            var pointer = _mouse * scale;
            // Once the mouse visibly moves, keyboard/mouse takes the menu back from the pad.
            if (_padMouseFresh) { _padMouse = pointer; _padMouseFresh = false; }
            else if (_padActive && (pointer - _padMouse).sqrMagnitude > 64f)
                _padActive = false;
            // Menu origin in scaled units. Navigation rects are stored relative to it, so focus
            // still lines up after the scale changes.
            _menuX = (Screen.width / scale - MenuWidth) / 2f;
            _menuY = (Screen.height / scale - MenuHeight) / 2f;
            // Hit testing only on a repaint, against that same pass's layout.
            var hitTest = _canvas.Repaint;
            // Navigation registrations for one repaint sit between Begin and End. End runs even if
            // drawing throws, so the navigation state stays consistent.
            if (hitTest) _nav.Begin();
            _inMenu = true;
            try { DrawMenuBody(scale); }
            finally
            {
                _inMenu = false;
                if (hitTest) _nav.End();
            }
        }

        /// <summary>
        /// Draws the shaded backdrop and frame, the session column, then exactly one right-hand
        /// page, then the bottom page buttons. A pending join request takes the page area from any
        /// open page.
        /// </summary>
        private void DrawMenuBody(float scale)
        {
            var width = Screen.width / scale;
            var height = Screen.height / scale;
            var x = (width - MenuWidth) / 2f;
            var y = (height - MenuHeight) / 2f;
            _canvas.Fill(0, 0, width, height, Shade, 0.58f);
            var session = _rt.Session;
            // The footer is empty when the pad is in control, since pad prompts use that row.
            // Build details replace it whenever they are switched on.
            var body = _padActive && !_details ? ""
                : _details
                    ? $"Build {Plugin.DisplayVersion}  /  Hooks {Game.Hooks.Applied}/{Game.Hooks.Applied + Game.Hooks.Failed}  /  Enemies {_rt.MonsterClient.ControlledCount}  /  {session.StatusText}"
                : session.IsActive
                    ? CoopConfig.ToggleMenuKey.Value + "  close menu    /    " + CoopConfig.LeaveKey.Value
                      + (session.IsHost ? "  end session" : "  leave session")
                : CoopConfig.ToggleMenuKey.Value + "  close menu    /    " + CoopConfig.HostKey.Value
                  + "  host    /    " + CoopConfig.JoinKey.Value + "  join";
            PartyPresentation.MenuFrame(_canvas, x, y, ConnectionText(), _rt.Session.IsActive,
                body, _rt.LastError, _rt.GameActive && !Game.GameState.IsLoadingLevel);
            if (_padActive && !_details && _canvas.Repaint)
                PadPrompts(x + 24f, y + 636f);
            if (Button(x + 758, y + 24, 78, 42, "CLOSE", false))
                _rt.MenuVisible = false;

            DrawConnections(x + 24, y + 110);
            // A client never moderates: the players page is the host's.
            if (_rt.Session.IsClient)
                _managePlayers = false;

            var pendingHere = _rt.Session.IsHost && _rt.Session.JoinRequests.Count > 0;
            // Marks the open page for navigation on repaint, so pad focus can be placed on that
            // page's content.
            if (pendingHere || _showCard || _showBrowser || _showSettings || _showRules || _managePlayers)
                PadPageMark();
            if (pendingHere)
                DrawJoinRequest(x + 304, y + 110);
            else if (_showCard)
                DrawCardEditor(x + 304, y + 110);
            else if (_showBrowser)
                DrawBrowser(x + 304, y + 110);
            else if (_showSettings && _showKeys)
                DrawKeys(x + 304, y + 110);
            else if (_showSettings)
                DrawSettings(x + 304, y + 110);
            else if (_showRules)
                DrawRules(x + 304, y + 110);
            else if (_managePlayers)
                DrawModeration(x + 304, y + 110);
            else
                DrawPartyRoster(x, y);

            // DrawKeys sets _keysDrawn on every pass in which it runs. If the keys page was not
            // drawn, a pending rebind is dropped. Clearing the flag readies the next pass, and
            // _showKeys cannot outlive the settings page.
            if (!_keysDrawn)
                _binding = null;
            _keysDrawn = false;
            _showKeys &= _showSettings;

            // These buttons use ShowPage, so pressing the button of the page already open returns
            // to the party page.
            if (Button(x + 24, y + 575, 120, 30, "SETTINGS", _showSettings))
                ShowPage(ref _showSettings);
            if (Button(x + 152, y + 575, 120, 30, "FIND GAMES", _showBrowser))
            {
                ShowPage(ref _showBrowser);
                if (_showBrowser && !Net.SteamLobby.Listing)
                    Net.SteamLobby.Refresh(Time.realtimeSinceStartup, false);
            }
            // Photo mode needs an active, loaded world and a living player. The menu closes only
            // if Enter reports success.
            if (Game.PhotoBridge.Available
                && Button(x + 370, y + 575, 120, 30, "PHOTO MODE",
                    false, _rt.GameActive && !Game.GameState.IsLoadingLevel && !_rt.Life.IsSpectating)
                && Game.PhotoBridge.Enter())
                _rt.MenuVisible = false;
            if (Button(x + 588, y + 575, 120, 30, "RULES", _showRules))
                ShowPage(ref _showRules);
            // Players is a host decision.
            if (!_rt.Session.IsClient && Button(x + 716, y + 575, 120, 30, "PLAYERS", _managePlayers))
                ShowPage(ref _managePlayers);

            // Last, so the keys sit over the fields behind them rather than under them.
            if (_keyboard.HasValue)
                DrawKeyboard(x, y);
        }

        /// <summary>
        /// The menu in the game's own look: a serif title, a list of sections on the left
        /// and the open page on the right.
        /// </summary>
        private void DrawInkMenu()
        {
            var scale = UnityMath.Max(0.4f, Screen.height / 1080f * (LargeMenu ? 1.12f : 1f));
            scale = UnityMath.Min(scale, Screen.width / 1280f);
            Scale(scale);
            _mouse = Event.current.mousePosition;
            var pointer = _mouse * scale;
            if (_padMouseFresh) { _padMouse = pointer; _padMouseFresh = false; }
            else if (_padActive && (pointer - _padMouse).sqrMagnitude > 64f)
                _padActive = false;
            _menuX = 0f;
            _menuY = 0f;
            var hitTest = _canvas.Repaint;
            if (hitTest) _nav.Begin();
            _inMenu = true;
            try { DrawInkBody(Screen.width / scale, Screen.height / scale); }
            finally
            {
                _inMenu = false;
                if (hitTest) _nav.End();
            }
        }

        /// <summary>
        /// Section list on the left at 54-unit steps, page area at x = 470. FIND GAMES and SETTINGS
        /// switch only when not already open, so a repeat press keeps the keys page and does not
        /// re-request the lobby list. SESSION and RULES always call ShowRules.
        /// </summary>
        private void DrawInkBody(float sw, float sh)
        {
            var session = _rt.Session;
            var inWorld = _rt.GameActive && !Game.GameState.IsLoadingLevel;
            const float left = 120f;
            InkMenu.Backdrop(_canvas, sw, sh);
            InkMenu.Title(_canvas, left, 92f, "CO-OP",
                session.IsActive ? ConnectionText() : inWorld ? "Host or join a session." : "Load a save to play together.");

            if (session.IsClient)
                _managePlayers = false;

            var pendingHere = session.IsHost && session.JoinRequests.Count > 0;
            var party = !_showCard && !_showBrowser && !_showSettings && !_showRules && !_managePlayers;
            var y = 262f;
            if (InkItem(ref y, "SESSION", party)) ShowRules(false);
            if (InkItem(ref y, "FIND GAMES", _showBrowser) && !_showBrowser) ShowBrowser();
            if (InkItem(ref y, "RULES", _showRules)) ShowRules(true);
            if (!session.IsClient && InkItem(ref y, "PLAYERS", _managePlayers)) ShowPlayers();
            // SETTINGS stays highlighted while the card editor is open, which the pad page order
            // also counts as settings.
            if (InkItem(ref y, "SETTINGS", _showSettings || _showCard) && !_showSettings) ShowSettings();
            if (Game.PhotoBridge.Available
                && InkItem(ref y, "PHOTO MODE", false, inWorld && !_rt.Life.IsSpectating)
                && Game.PhotoBridge.Enter())
                _rt.MenuVisible = false;
            y += 22f;
            if (InkItem(ref y, "CLOSE", false)) _rt.MenuVisible = false;

            const float x = 470f;
            const float top = 240f;
            if (pendingHere || !party) PadPageMark();
            if (pendingHere) DrawJoinRequest(x, top);
            else if (_showCard) DrawCardEditor(x, top);
            else if (_showBrowser) DrawBrowser(x, top);
            else if (_showSettings && _showKeys) DrawKeys(x, top);
            else if (_showSettings) DrawSettings(x, top);
            else if (_showRules) DrawInkRules(x, top);
            else if (_managePlayers) DrawModeration(x, top);
            else { DrawConnections(x, top); DrawFriends(x + 276, top, 364); }

            if (!_keysDrawn) _binding = null;
            _keysDrawn = false;
            _showKeys &= _showSettings;

            // The same footer text as the panel layout, empty while the pad is in control.
            var footer = _padActive ? ""
                : session.IsActive
                    ? CoopConfig.ToggleMenuKey.Value + "  close menu    /    " + CoopConfig.LeaveKey.Value
                      + (session.IsHost ? "  end session" : "  leave session")
                : CoopConfig.ToggleMenuKey.Value + "  close menu    /    " + CoopConfig.HostKey.Value
                  + "  host    /    " + CoopConfig.JoinKey.Value + "  join";
            Text(left, sh - 92, 900, 20, footer, 12, Quiet, serif: true);
            if (!string.IsNullOrEmpty(_rt.LastError))
                Text(left, sh - 68, 900, 20, _rt.LastError, 12, Damage, serif: true);
            if (_padActive && _canvas.Repaint) PadPrompts(left, sh - 94);

            // Last, so the keys paint above the plates they overlay.
            if (_keyboard.HasValue)
                DrawKeyboard(x + 320 - 430, top - 110);
        }

        /// <summary>
        /// The hit area starts 24 units left of the drawn item and is 24 units wider. Each item
        /// moves the cursor down 54, and the extra 22 before CLOSE separates it from the sections.
        /// </summary>
        private bool InkItem(ref float y, string label, bool selected, bool enabled = true)
        {
            var hit = Hit(96f, y, 314, 46, label, enabled, out var hot);
            InkMenu.ListItem(_canvas, 120f, y, 290f, label, selected, hot, enabled);
            y += 54f;
            return hit;
        }

        /// <summary>
        /// The rules view is rebuilt at most every 0.25 s, or at once after ApplyRules clears the
        /// timer.
        /// </summary>
        private void DrawInkRules(float x, float y)
        {
            var now = Time.realtimeSinceStartup;
            if (now >= _nextRulesRefresh) { _nextRulesRefresh = now + 0.25f; RefreshRules(); }
            var (action, index) = InkMenu.Rules(_canvas, x, y, 640f, _rulesView, Hit);
            ApplyRules(action, index);
        }

        /// <summary>
        /// Handed to InkMenu as its hit test. A null label is a hover-only probe that registers
        /// nothing and never clicks. Otherwise it behaves like Button without drawing a surface: a
        /// click counts unless the on-screen keyboard blocks it, and a pad activation always
        /// counts.
        /// </summary>
        private bool Hit(float x, float y, float w, float h, string label, bool enabled, out bool hot)
        {
            var blocked = _inMenu && _keyboard.HasValue && !_drawingKeyboard;
            var over = _mouse.x >= x && _mouse.x < x + w && _mouse.y >= y && _mouse.y < y + h;
            if (label == null)
            {
                hot = !blocked && !_padActive && over;
                return false;
            }

            var focused = !blocked && _padActive && _inMenu && _nav.IsFocused(x - _menuX, y - _menuY, w, h);
            hot = enabled && !blocked && (focused || !_padActive && over);
            var padPressed = PadTarget(x, y, w, h, enabled, label);
            var oldEnabled = GUI.enabled;
            bool clicked;
            try
            {
                GUI.enabled = enabled;
                clicked = GUI.Button(Il2CppUtil.MakeRect(x, y, w, h), "", _buttonStyle);
            }
            finally
            {
                GUI.enabled = oldEnabled;
            }
            return clicked && !blocked || padPressed;
        }

        /// <summary>
        /// Keys draw on every event so clicks reach them, while the shade, panel and text line draw
        /// only on repaint. A row whose first key label is longer than one character uses 120-unit
        /// keys. Example: three wide keys span 3 × 126 - 6 = 372 units and start (498 - 372) / 2 =
        /// 63 units in.
        /// </summary>
        private void DrawKeyboard(float x, float y)
        {
            var kind = _keyboard.Value;
            var rows = PadKeyboard.Rows(kind, "ABCDEFGHJKMNPQRTUVWXYZ2346789");
            const float width = 498f;
            var height = 132f + rows.Length * 42f;
            var left = x + (MenuWidth - width) / 2f;
            var top = y + 110f;
            var text = KeyboardText();
            if (_canvas.Repaint)
            {
                _canvas.Fill(x, y, MenuWidth, MenuHeight, Shade, 0.55f);
                PartyPresentation.Panel(_canvas, left, top, width, height, 1f);
                Text(left + 32, top + 16, width - 64, 22,
                    kind == PadKeyboard.Kind.Code ? "JOIN WITH A CODE" : "DIRECT CONNECTION", 13, Ink, bold: true);
                _canvas.Fill(left + 32, top + 48, width - 64, 38, FieldFill, 1f);
                Text(left + 44, top + 48, width - 88, 38, text + "_", 16, Ink);
            }

            _drawingKeyboard = true;
            try
            {
                PadPageMark();
                var rowY = top + 100f;
                foreach (var row in rows)
                {
                    var wide = row[0].Length > 1;
                    var rowWidth = wide ? row.Length * 126f - 6f : row.Length * 44f - 6f;
                    var keyX = left + (width - rowWidth) / 2f;
                    foreach (var key in row)
                    {
                        var keyWidth = wide ? 120f : 38f;
                        // DONE is drawn as the primary key. Apply returns the new text and sets
                        // done when the keyboard should close, which refocuses the field it typed
                        // into.
                        if (Button(keyX, rowY, keyWidth, 36f, key, key == "DONE"))
                        {
                            SetKeyboardText(PadKeyboard.Apply(KeyboardText(), key, kind, out var done));
                            if (done)
                                CloseKeyboard();
                        }
                        keyX += keyWidth + 6f;
                    }
                    rowY += 42f;
                }
            }
            finally
            {
                _drawingKeyboard = false;
            }
        }

        /// <summary>
        /// The prompt row runs left to right, each call returning the x for the next one. LB is
        /// drawn with no text, and the -14 pulls RB closer so one "pages" label covers the pair.
        /// </summary>
        private void PadPrompts(float x, float y)
        {
            var typing = _keyboard.HasValue;
            x = PadPrompt(x, y, "A", typing ? "type" : "select");
            x = PadPrompt(x, y, "B", typing ? "delete" : "back");
            if (!typing)
                x = PadPrompt(PadPrompt(x, y, "LB", null) - 14f, y, "RB", "pages");
            PadPrompt(x, y, "VIEW", "hold to close");
        }

        /// <summary>
        /// Returns the x just past this prompt: the glyph, then 6 units, the measured text width
        /// and a 22-unit gap, or only the glyph and 18 units when there is no text.
        /// </summary>
        private float PadPrompt(float x, float y, string button, string text)
        {
            var glyph = PadGlyph(button, x, y);
            if (text == null)
                return x + glyph + 18f;
            Text(x + glyph + 6f, y - 9f, 150f, 18f, text, 10, Quiet);
            return x + glyph + 6f + _canvas.TextWidth(text, 10, false, false) + 22f;
        }

        /// <summary>
        /// Returns the glyph's width. On PlayStation names the face buttons become a cross and a
        /// small inner ring, the bumpers L1 and R1, and the menu button CREATE. Otherwise the
        /// letters are drawn inside a ring.
        /// </summary>
        private float PadGlyph(string button, float x, float y)
        {
            var playStation = PadPlayStation;
            const uint color = Ink;
            switch (button)
            {
                case "A":
                case "B":
                {
                    const float radius = 8f;
                    var cx = x + radius;
                    Ring(cx, y, radius, color);
                    if (!playStation)
                        _canvas.Text(cx - 8f, y - 9f, 16f, 18f, button, 10, color, true, false, false, 1f, true);
                    else if (button == "A")
                    {
                        _canvas.Line(cx - 3.5f, y - 3.5f, cx + 3.5f, y + 3.5f, color, 1f);
                        _canvas.Line(cx - 3.5f, y + 3.5f, cx + 3.5f, y - 3.5f, color, 1f);
                    }
                    else
                        Ring(cx, y, 3.5f, color);
                    return 2f * radius;
                }
                case "LB":
                case "RB":
                {
                    var label = playStation ? (button == "LB" ? "L1" : "R1") : button;
                    Outline(x, y - 7f, 24f, 14f, color);
                    _canvas.Text(x, y - 8f, 24f, 16f, label, 9, color, true, false, false, 1f, true);
                    return 24f;
                }
                default:
                    if (playStation)
                    {
                        Outline(x, y - 7f, 46f, 14f, color);
                        _canvas.Text(x, y - 8f, 46f, 16f, "CREATE", 8, color, true, false, false, 1f, true);
                        return 46f;
                    }
                    Outline(x + 4f, y - 6f, 12f, 9f, color);
                    Outline(x, y - 3f, 12f, 9f, color);
                    _canvas.Fill(x + 1f, y - 2f, 10f, 7f, Dark, 1f);
                    Outline(x, y - 3f, 12f, 9f, color);
                    return 18f;
            }
        }

        /// <summary>
        /// Approximates a circle with 16 straight segments.
        /// </summary>
        private void Ring(float cx, float cy, float r, uint c)
        {
            for (var i = 0; i < 16; i++)
            {
                var from = 2 * Math.PI * i / 16d;
                var to = 2 * Math.PI * (i + 1) / 16d;
                _canvas.Line(cx + r * (float)Math.Cos(from), cy + r * (float)Math.Sin(from),
                    cx + r * (float)Math.Cos(to), cy + r * (float)Math.Sin(to), c, 1f);
            }
        }

        /// <summary>
        /// One-unit frame drawn inside the rect.
        /// </summary>
        private void Outline(float x, float y, float w, float h, uint c)
        {
            _canvas.Fill(x, y, w, 1f, c, 1f);
            _canvas.Fill(x, y + h - 1f, w, 1f, c, 1f);
            _canvas.Fill(x, y, 1f, h, c, 1f);
            _canvas.Fill(x + w - 1f, y, 1f, h, c, 1f);
        }

        /// <summary>
        /// Called on repaint by each page before its elements, so navigation knows where that
        /// page's elements begin.
        /// </summary>
        private void PadPageMark()
        {
            if (_canvas.Repaint)
                _nav.MarkPage();
        }

        /// <summary>
        /// A non-null reason from CollectAllyBars means no bars this pass. An exception is logged
        /// once and then ignored, so a broken game object cannot flood the log each frame.
        /// </summary>
        private void DrawAllyBars()
        {
            try
            {
                if (CollectAllyBars(out var scale) != null)
                    return;
                Scale(scale);
                var width = Screen.width / scale;
                for (var i = 0; i < _allyBars.Count; i++)
                {
                    var bar = _allyBars[i];
                    PartyPresentation.AllyBar(_canvas, bar.X, bar.Y, bar.Width, bar.Health, bar.Trail, bar.Opacity, bar.Hostile, bar.Sync);
                    PartyPresentation.AllyName(_canvas, bar.X, bar.Y, width, bar.Name, bar.NameOpacity, bar.Hostile, bar.NameColor);
                }
            }
            catch (Exception e)
            {
                if (_allyBarErrorLogged)
                    return;
                _allyBarErrorLogged = true;
                Log.Warn("[UI] ally health bars unavailable: " + e.Message);
            }
        }

        /// <summary>
        /// Each mark is fully visible for 6.5 s and then fades out by 8 s. Example: at age 7.25 s,
        /// alpha = (8 - 7.25) / 1.5 = 0.5.
        /// </summary>
        private void DrawPings()
        {
            try
            {
                if (!CoopConfig.ShowPings.Value || !_rt.Session.IsActive || !_rt.GameActive || _rt.Loading)
                    return;
                var pings = _rt.Pings;
                pings.Refresh();
                var marks = pings.Marks;
                if (marks.Count == 0)
                    return;
                var camera = Game.PingMarkers.GameCamera();
                if (camera == null)
                    return;

                var scale = BaseScale * CoopConfig.HudScale.Value;
                Scale(scale);
                var width = Screen.width / scale;
                var height = Screen.height / scale;
                var eye = camera.transform.position;
                var now = Time.realtimeSinceStartup;
                for (var i = 0; i < marks.Count; i++)
                {
                    var mark = marks[i];
                    var age = now - mark.Born;
                    var alpha = UnityMath.Min(1f, (8f - age) / 1.5f);
                    if (alpha <= 0f)
                        continue;

                    var viewport = camera.WorldToViewportPoint(mark.Anchor);
                    var vx = viewport.x;
                    var vy = viewport.y;
                    // The projection of a point behind the camera comes out mirrored through the
                    // centre, so flipping both axes about 1 puts the marker on the side where the
                    // point lies.
                    var behind = viewport.z < 0f;
                    if (behind)
                    {
                        vx = 1f - vx;
                        vy = 1f - vy;
                    }

                    // Off screen or behind: pin the marker to the screen edge in its direction.
                    var edge = behind || vx < 0.03f || vx > 0.97f || vy < 0.05f || vy > 0.95f;
                    // The direction from the centre is stretched until it reaches the 0.47 or 0.45
                    // inset. Example: vx = 1.2, vy = 0.5 gives dx = 0.7, reach = 0.47 / 0.7 ≈
                    // 0.671, and vx = 0.97 at the right edge.
                    if (edge)
                    {
                        var dx = vx - 0.5f;
                        var dy = vy - 0.5f;
                        // A mark dead centre but behind the camera has no direction, so it is
                        // pushed to viewport y = 0.05, the bottom edge.
                        if (Math.Abs(dx) < 0.0001f && Math.Abs(dy) < 0.0001f)
                            dy = -1f;
                        var reach = UnityMath.Min(
                            Math.Abs(dx) > 0.0001f ? 0.47f / Math.Abs(dx) : float.MaxValue,
                            Math.Abs(dy) > 0.0001f ? 0.45f / Math.Abs(dy) : float.MaxValue);
                        vx = 0.5f + dx * reach;
                        vy = 0.5f + dy * reach;
                    }

                    var sx = vx * width;
                    // Viewport y grows upward and GUI y grows downward, hence the flip.
                    var sy = (1f - vy) * height;
                    var color = Game.PingMarkers.ColorOf(mark);
                    var size = edge ? 11f : 16f;
                    // New marks pop in: at age 0 they are 1.5 times size, shrinking to normal by
                    // 0.25 s.
                    if (age < 0.25f)
                        size *= 1f + (0.25f - age) * 2f;
                    Diamond(sx, sy, size, color, alpha);
                    var distance = UnityMath.Sqrt(Il2CppUtil.SqrDistance(eye, mark.Anchor));
                    // One decimal under 10 m ("7.3 m"), whole metres beyond ("42 m").
                    var label = distance < 10f ? distance.ToString("F1") + " m" : (int)distance + " m";
                    // An edge marker in the lower half of the viewport gets its label above it, so
                    // the label stays on screen.
                    var labelY = edge && vy < 0.5f ? sy - size - 20f : sy + size + 3f;
                    // A black copy offset by one unit is drawn first as a drop shadow.
                    _canvas.Text(sx - 39f, labelY + 1f, 80f, 18f, label, 14, Black, true, false, false, alpha * 0.8f, true);
                    _canvas.Text(sx - 40f, labelY, 80f, 18f, label, 14, color, true, false, false, alpha, true);
                }
            }
            catch (Exception e)
            {
                if (_pingErrorLogged)
                    return;
                _pingErrorLogged = true;
                Log.Warn("[UI] pings unavailable: " + e.Message);
            }
        }

        /// <summary>
        /// Black halo rings from s + 2 down to s - 4, then three coloured rings on top, then a
        /// coloured dot framed in black at the centre.
        /// </summary>
        private void Diamond(float x, float y, float s, uint color, float alpha)
        {
            for (var i = -2; i <= 4; i++)
                DiamondRing(x, y, s - i, Black, alpha * 0.55f);
            for (var i = 0; i < 3; i++)
                DiamondRing(x, y, s - i, color, alpha);
            _canvas.Fill(x - 3.5f, y - 3.5f, 7f, 7f, Black, alpha * 0.6f);
            _canvas.Fill(x - 2.5f, y - 2.5f, 5f, 5f, color, alpha);
        }

        private void DiamondRing(float x, float y, float r, uint color, float alpha)
        {
            _canvas.Line(x, y - r, x + r, y, color, alpha);
            _canvas.Line(x + r, y, x, y + r, color, alpha);
            _canvas.Line(x, y + r, x - r, y, color, alpha);
            _canvas.Line(x - r, y, x, y - r, color, alpha);
        }

        /// <summary>Places the ally bars, farthest first; returns why none show, or null.</summary>
        private string CollectAllyBars(out float scale)
        {
            _allyBars.Clear();
            scale = 1f;
            if (!CoopConfig.AllyHealthBars.Value)
                return "disabled";
            if (_rt.MenuVisible)
                return "co-op menu open";
            if (!_rt.Session.IsActive || !_rt.GameActive || _rt.Loading)
                return "not in a session world";
            if (_rt.Ghosts.Count == 0)
                return "no allies";
            if (!GameShowsHealthBars())
                return "game hid its health bars";
            var camera = GameCamera();
            if (camera == null)
                return "no camera";

            scale = BaseScale * CoopConfig.HudScale.Value;
            var eye = camera.transform.position;
            var lift = CharacterHeight() + AllyBarClearance;
            var maxDistance = CoopConfig.AllyHealthBarDistance.Value;
            var names = CoopConfig.AllyHealthBarNames.Value;
            float screenWidth = Screen.width;
            float screenHeight = Screen.height;
            var ghosts = _rt.Ghosts.All;
            for (var i = 0; i < ghosts.Count; i++)
            {
                var ghost = ghosts[i];
                // A ghost is skipped if it is invisible, dead or hidden, or if no party view
                // exists for that exact Peer object. The last case covers a rejoin before
                // RefreshParty has caught up. Zero or unknown health also hides the bar.
                if (!ghost.IsVisible || ghost.IsDead || ghost.IsHiddenLocally
                    || !_peerViews.TryGetValue(ghost.Peer.Id, out var peerView)
                    || !ReferenceEquals(peerView.Peer, ghost.Peer)
                    || !peerView.View.HealthKnown || peerView.View.Health <= 0f)
                    continue;

                var position = ghost.Position;
                // The bar is anchored above the ghost's position by the local character's height
                // plus the clearance.
                var head = Il2CppUtil.MakeVec3(position.x, position.y + lift, position.z);
                var viewport = camera.WorldToViewportPoint(head);
                var distance = UnityMath.Sqrt(Il2CppUtil.SqrDistance(eye, head));
                if (!PartyPresentation.PlaceAllyBar(viewport.x, viewport.y, viewport.z, distance, maxDistance,
                        screenWidth, screenHeight, scale,
                        out var barX, out var barY, out var barWidth, out var opacity, out var nameOpacity))
                    continue;

                var at = _allyBars.Count;
                // Walks back past nearer bars, so the list stays sorted by falling distance. Equal
                // distances keep their arrival order.
                while (at > 0 && _allyBars[at - 1].Distance < distance)
                    at--;
                _allyBars.Insert(at, new AllyBarPlacement
                {
                    Distance = distance,
                    X = barX,
                    Y = barY,
                    Width = barWidth,
                    Opacity = opacity,
                    NameOpacity = names ? nameOpacity : 0f,
                    Health = peerView.View.Health,
                    Trail = peerView.View.Trail,
                    Name = peerView.View.Name,
                    Hostile = _rt.Session.CanFight(ghost.Peer, _rt.LevelId),
                    Sync = peerView.View.Sync,
                    NameColor = PlayerColors.NameTag(_rt.Session, ghost.Peer.Id)
                });
            }
            return null;
        }

        /// <summary>
        /// Treats a missing pool, a missing root, or any exception as bars shown, so ally bars hide
        /// only when the game reports its own bars hidden.
        /// </summary>
        private static bool GameShowsHealthBars()
        {
            try
            {
                var pool = ProcedureMonoSingleton<UiHPPool>._Instance_k__BackingField;
                var root = Il2CppUtil.Alive(pool) ? pool.HpUIRoot : null;
                return ReferenceEquals(root, null) || root.IsShow;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Prefers the game's camera while it is alive and enabled, and falls back to Camera.main.
        /// Either lookup throwing just moves on.
        /// </summary>
        private static Camera GameCamera()
        {
            try
            {
                var manager = ProcedureMonoSingleton<CameraManager>._Instance_k__BackingField;
                var camera = Il2CppUtil.Alive(manager) ? manager._RealCameraScript : null;
                if (Il2CppUtil.Alive(camera) && camera.isActiveAndEnabled)
                    return camera;
            }
            catch
            {
            }

            try
            {
                var main = Camera.main;
                return Il2CppUtil.Alive(main) ? main : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Samples at most every 5 s. Only finite heights from 1 to 3 count, and the largest seen
        /// is kept, so a smaller later reading never lowers the bars. Until a sample is accepted,
        /// the default of 1.7 is used.
        /// </summary>
        private float CharacterHeight()
        {
            var now = Time.realtimeSinceStartup;
            if (now >= _nextHeightSample)
            {
                _nextHeightSample = now + 5f;
                try
                {
                    var player = Game.GameState.LocalPlayer;
                    var height = player != null ? player.GetCharactorHeight() : 0f;
                    if (float.IsFinite(height) && height >= 1f && height <= 3f)
                        _measuredHeight = UnityMath.Max(_measuredHeight, height);
                }
                catch
                {
                }
            }
            return _measuredHeight > 0f ? _measuredHeight : DefaultCharacterHeight;
        }

        /// <summary>
        /// Diagnostic dump. It calls CollectAllyBars, so it also rebuilds _allyBars as a side
        /// effect.
        /// </summary>
        public string DescribeAllyBars()
        {
            var hidden = CollectAllyBars(out var scale);
            var camera = GameCamera();
            var text = new StringBuilder();
            text.Append("allybars: shown=").Append(_allyBars.Count)
                .Append(" hidden=").Append(hidden ?? "no")
                .Append(" gameBars=").Append(GameShowsHealthBars())
                .Append(" camera=").Append(camera == null ? "none" : camera.name)
                .Append(" scale=").Append(scale.ToString("F2"))
                .Append(" height=").Append(CharacterHeight().ToString("F2"))
                .Append(" names=").Append(CoopConfig.AllyHealthBarNames.Value);
            var lift = CharacterHeight() + AllyBarClearance;
            foreach (var ghost in _rt.Ghosts.All)
            {
                var position = ghost.Position;
                text.Append("\n  ").Append(ghost.Peer)
                    .Append(": visible=").Append(ghost.IsVisible)
                    .Append(" dead=").Append(ghost.IsDead)
                    .Append(" hiddenLocally=").Append(ghost.IsHiddenLocally)
                    .Append(" pos=").Append(Il2CppUtil.Vec(position));
                if (camera != null)
                    text.Append(" viewport=").Append(Il2CppUtil.Vec(camera.WorldToViewportPoint(
                        Il2CppUtil.MakeVec3(position.x, position.y + lift, position.z))));
            }
            foreach (var bar in _allyBars)
            {
                text.Append("\n  bar x=").Append(bar.X.ToString("F0"))
                    .Append(" y=").Append(bar.Y.ToString("F0"))
                    .Append(" width=").Append(bar.Width.ToString("F0"))
                    .Append(" opacity=").Append(bar.Opacity.ToString("F2"))
                    .Append(" nameOpacity=").Append(bar.NameOpacity.ToString("F2"))
                    .Append(" health=").Append(bar.Health.ToString("F2"));
            }
            return text.ToString();
        }

        /// <summary>
        /// Chat needs the chat and overlay options on, styles built, the overlay host alive, a
        /// connected session, a loaded world, the co-op menu shut and no native game menu open.
        /// </summary>
        public bool CanChat =>
            CoopConfig.ShowChat.Value && CoopConfig.EnableOverlay.Value && HasStyles
            && Game.OverlayHost.IsAlive && _rt.Session.IsConnected && _rt.GameActive
            && !_rt.Loading && !_rt.MenuVisible && !NativeMenuOpen();

        /// <summary>
        /// A native menu counts as open when co-op pause suppression is active, or when the game
        /// reports its audio pause with time stopped. Any exception counts as no menu.
        /// </summary>
        private static bool NativeMenuOpen()
        {
            try
            {
                if (Game.CoopMenuPause.Suppressing)
                    return true;
                var manager = AILimitGameManager.Instance;
                return !ReferenceEquals(manager, null) && manager._AuidoPause && Time.timeScale == 0f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each probe has its own try, so one failing lookup only replaces its own part of the
        /// report with the exception type.
        /// </summary>
        private static string DescribeNativeUi()
        {
            var text = new StringBuilder(" native:");
            try
            {
                var manager = AILimitGameManager.Instance;
                text.Append(" menuOpen=").Append(NativeMenuOpen())
                    .Append(" audioPause=").Append(!ReferenceEquals(manager, null) && manager._AuidoPause)
                    .Append(" coopResumed=").Append(Game.CoopMenuPause.Suppressing)
                    .Append(" timeScale=").Append(Time.timeScale.ToString("F2"));
            }
            catch (Exception e)
            {
                text.Append(" pause=").Append(e.GetType().Name);
            }

            try
            {
                var input = InputManager.Instance;
                if (ReferenceEquals(input, null))
                    text.Append(" input=none");
                else
                {
                    text.Append(" compositeControl=").Append(input.IsCompositeCanControlOpen).Append(" canNotControl=");
                    // One character per input-block flag, 1 for blocked.
                    Il2CppStructArray<bool> blocked = input._CanNotControlInputSetting;
                    if (ReferenceEquals(blocked, null))
                        text.Append("none");
                    else
                        for (var i = 0; i < blocked.Length; i++)
                            text.Append(blocked[i] ? '1' : '0');
                }
            }
            catch (Exception e)
            {
                text.Append(" input=").Append(e.GetType().Name);
            }

            try
            {
                text.Append(" cursor=").Append(Cursor.lockState.ToString()).Append(Cursor.visible ? "/visible" : "/hidden");
            }
            catch
            {
            }
            return text.ToString();
        }

        /// <summary>
        /// Cleans and cuts the text to 96 characters, sends it, then adds it to the local log under
        /// the local name and colour. Blank text or no connection returns false and sends nothing.
        /// </summary>
        public bool SendChat(string text)
        {
            var clean = ChatLog.CleanMessage(text, 96);
            if (clean.Length == 0 || !_rt.Session.IsConnected)
                return false;
            _rt.Session.SendChat(clean);
            _chat.Add(PartyPresentation.Clean(CoopConfig.EffectivePlayerName, 48),
                PlayerColors.Ui(_rt.Session, _rt.Session.LocalPeerId), clean, Time.realtimeSinceStartup);
            return true;
        }

        /// <summary>
        /// Only the sender is logged, not the message. A null peer shows as "?" in the muted
        /// colour.
        /// </summary>
        public void ReceiveChat(Net.Peer peer, string text)
        {
            Log.Msg("[UI] chat message from " + (peer == null ? "an unknown peer" : peer.ToString()));
            _chat.Add(peer?.Name ?? "?",
                peer == null ? Quiet : PlayerColors.Ui(_rt.Session, peer.Id),
                text, Time.realtimeSinceStartup);
        }

        public string DescribeUi()
        {
            return $"ui: chatOpen={ChatOpen} canChat={CanChat} draftLength={_chatDraft.Length} chatLines={_chat.Count} keyReleased={_chatGate.Armed} "
                + $"chatField={(_chatFieldUnavailable ? "basic" : "unity")} menu={_rt.MenuVisible} hud={CoopConfig.ShowHud.Value} "
                + $"bars={CoopConfig.AllyHealthBars.Value} names={CoopConfig.AllyHealthBarNames.Value}"
                + DescribeNativeUi();
        }

        private static float ChatScale => BaseScale * CoopConfig.HudScale.Value;

        private static float ChatInputTop(float scale)
            => Screen.height / scale - ChatBottomMargin - 30f;

        /// <summary>
        /// The feed is anchored 6 units above the input box's top. ChatOpen is passed through, so
        /// the feed can show more lines while typing.
        /// </summary>
        private void DrawChatFeed()
        {
            if (!CoopConfig.ShowChat.Value || _chat.Count == 0)
                return;
            _chat.Visible(_chatLines, Time.realtimeSinceStartup, ChatOpen);
            if (_chatLines.Count == 0)
                return;
            var scale = ChatScale;
            Scale(scale);
            PartyPresentation.ChatFeed(_canvas, ChatLeft, ChatInputTop(scale) - 6f, _chatLines, ChatOpen);
        }

        /// <summary>
        /// Keys are handled before the TextField is drawn, so Escape and Enter are used up and
        /// never reach the field. While the gate is not armed every KeyDown is swallowed, so the
        /// key that opened chat does not type into it.
        /// </summary>
        private void DrawChatInput()
        {
            try
            {
                var scale = ChatScale;
                Scale(scale);
                var x = ChatLeft;
                var y = ChatInputTop(scale);
                var e = Event.current;
                if (e.type == EventType.KeyDown)
                {
                    // Swallow keys until the chat key has been released.
                    if (!_chatGate.Armed)
                    {
                        e.Use();
                        return;
                    }

                    var key = e.keyCode;
                    if (key == KeyCode.Escape)
                    {
                        e.Use();
                        CloseChat(true);
                        return;
                    }

                    if (key == KeyCode.Return || key == KeyCode.KeypadEnter
                        || e.character == '\n' || e.character == '\r')
                    {
                        e.Use();
                        SubmitChat();
                        return;
                    }
                }

                var empty = _chatDraft.Length == 0;
                PartyPresentation.ChatInput(_canvas, x, y, empty);
                // Fallback after a TextField failure: keys are typed by hand and the draft is
                // drawn as plain text.
                if (_chatFieldUnavailable)
                {
                    TypeBasic(e);
                    _canvas.Text(x + 60f, y, PartyPresentation.ChatFieldWidth(empty), 30f, _chatDraft, 12, Ink, false, false, false, 1f, false);
                    return;
                }

                try
                {
                    _canvas.ResetColor();
                    GUI.SetNextControlName(ChatControlName);
                    var typed = GUI.TextField(Il2CppUtil.MakeRect(x + 60f, y, PartyPresentation.ChatFieldWidth(empty), 30f), _chatDraft, _chatFieldStyle);
                    // A paste longer than 96 characters is cut to 96.
                    if (typed != null && typed != _chatDraft)
                        _chatDraft = typed.Length > 96 ? typed.Substring(0, 96) : typed;
                    // Focus is requested on every event, so a click elsewhere does not leave chat
                    // open with nowhere to type.
                    GUI.FocusControl(ChatControlName);
                }
                catch (Exception ex)
                {
                    _chatFieldUnavailable = true;
                    Log.Warn("[UI] chat text field unavailable; using basic typing. " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                CloseChat(false);
                if (_chatErrorLogged)
                    return;
                _chatErrorLogged = true;
                Log.Warn("[UI] chat input closed after an error: " + ex.Message);
            }
        }

        /// <summary>
        /// A blank draft just closes the box. If the rate limiter refuses, the box and draft stay
        /// open for another try. A failed send, such as after a disconnect, also leaves them open.
        /// </summary>
        private void SubmitChat()
        {
            if (ChatLog.CleanMessage(_chatDraft, 96).Length == 0)
            {
                CloseChat(true);
                return;
            }
            if (!_chatLimiter.TryAcquire(Time.realtimeSinceStartup))
                return;
            if (SendChat(_chatDraft))
                CloseChat(true);
        }

        /// <summary>
        /// Backspace removes the last character. Control characters and events with no character
        /// are ignored. Other characters append up to 96.
        /// </summary>
        private void TypeBasic(Event e)
        {
            if (e.type != EventType.KeyDown)
                return;
            if (e.keyCode == KeyCode.Backspace)
            {
                if (_chatDraft.Length > 0)
                    _chatDraft = _chatDraft.Substring(0, _chatDraft.Length - 1);
                e.Use();
                return;
            }

            var c = e.character;
            if (c == '\0' || char.IsControl(c))
                return;
            if (_chatDraft.Length < 96)
                _chatDraft += c.ToString();
            e.Use();
        }

        /// <summary>
        /// The page is clamped again each draw, so a page index left over from a bigger party snaps
        /// back when members leave.
        /// </summary>
        private void DrawPartyRoster(float x, float y)
        {
            var pages = PartyPresentation.RosterPages(_members.Count);
            _partyPage = Math.Clamp(_partyPage, 0, pages - 1);
            if (pages > 1)
            {
                if (Button(x + 524, y + 114, 30, 22, "<", false, _partyPage > 0))
                    _partyPage--;
                Text(x + 564, y + 114, 48, 22, (_partyPage + 1) + " / " + pages, 10, Quiet);
                if (Button(x + 622, y + 114, 30, 22, ">", false, _partyPage < pages - 1))
                    _partyPage++;
            }
            PartyPresentation.Roster(_canvas, x + 304, y + 114, 532f, _members, _partyPage);
            // The invisible hit area covers the local card, which only page 0 shows in that place,
            // and opens the card editor.
            if (_partyPage == 0 && Clicked(x + 304, y + 148, 261, 90))
                ShowCard();
            DrawFriends(x + 304, y + 284, 532);
        }

        /// <summary>
        /// Builds one row list: Steam bans when the bans view is open, otherwise the current peers
        /// (on a host only). Peers without a Steam id can be kicked but not banned.
        /// </summary>
        private void DrawModeration(float x, float y)
        {
            var session = _rt.Session;
            _moderationRows.Clear();
            _moderationPeers.Clear();
            _moderationIds.Clear();
            if (_showBans)
            {
                foreach (var ban in session.SteamBans.Entries)
                {
                    _moderationIds.Add(ban.Key);
                    _moderationRows.Add(new PartyModerationRow { Name = ban.Value, Detail = "Steam " + ban.Key });
                }
            }
            else if (session.IsHost)
            {
                foreach (var peer in session.Peers)
                {
                    var canBan = session.CanBan(peer);
                    _moderationPeers.Add(peer);
                    _moderationRows.Add(new PartyModerationRow
                    {
                        Name = peer.Name,
                        CanBan = canBan,
                        Detail = canBan ? "Steam " + peer.SteamId : "Direct connection  /  kick only"
                    });
                }
            }

            // Six rows per page, at least one page. Example: 13 rows give (13 + 5) / 6 = 3 pages.
            var pages = Math.Max(1, (_moderationRows.Count + 6 - 1) / 6);
            _moderationPage = Math.Clamp(_moderationPage, 0, pages - 1);
            var (action, index) = PartyPresentation.Moderation(_canvas, x, y, 532f, _moderationRows, _showBans,
                session.SteamBans.Entries.Count, _moderationPage,
                (bx, by, bw, bh, label, enabled) => Button(bx, by, bw, bh, label, false, enabled),
                session.IsHost ? session.Locked : (bool?)null);
            try
            {
                switch (action)
                {
                    case PartyModerationAction.Back:
                        _managePlayers = false;
                        break;
                    case PartyModerationAction.Players:
                        _showBans = false;
                        _moderationPage = 0;
                        break;
                    case PartyModerationAction.Bans:
                        _showBans = true;
                        _moderationPage = 0;
                        break;
                    case PartyModerationAction.Previous:
                        _moderationPage--;
                        break;
                    case PartyModerationAction.Next:
                        _moderationPage++;
                        break;
                    case PartyModerationAction.Kick:
                    case PartyModerationAction.Ban:
                    {
                        var peer = _moderationPeers[index];
                        var ban = action == PartyModerationAction.Ban;
                        if (session.Kick(peer, ban))
                            Notify((ban ? "Banned " : "Kicked ") + peer.Name, (ban ? "Banned " : "Kicked ") + peer?.ToString());
                        else
                            Notify("That player has already left.");
                        // Forces a roster rebuild on the next draw, so a kicked player disappears
                        // at once.
                        _nextViewRefresh = 0f;
                        break;
                    }
                    case PartyModerationAction.Lock:
                        _rt.SetLocked(!session.Locked);
                        Notify(session.Locked ? "Game locked. No one new can join." : "Game unlocked. Players can join again.");
                        break;
                    case PartyModerationAction.Unban:
                        if (session.Unban(_moderationIds[index]))
                            Notify("Unbanned. They can join again.");
                        break;
                }
            }
            catch (Exception e)
            {
                // Bans are saved to disk, so a failed save or apply is logged in full and the
                // player is told to check the bans file.
                Log.Error("[Moderation] Could not save or apply player action", e);
                Notify("Couldn't do that. Check that the bans file in BepInEx/config can be saved.");
            }
        }

        /// <summary>
        /// Copies the code to the clipboard. The notice includes the code only when the code is set
        /// to be shown. If the clipboard throws, the notice gives the code only in the same case.
        /// </summary>
        private void CopyCode(string code)
        {
            if (code == null)
                return;
            var shown = CoopConfig.ShowJoinCode.Value;
            try
            {
                GUIUtility.systemCopyBuffer = code;
                Notify(shown ? "Join code " + code + " copied. Players type it in FIND GAMES."
                        : "Join code copied. Players type it in FIND GAMES.",
                    "Join code copied");
            }
            catch
            {
                Notify(shown ? "Your join code is " + code + ". Players type it in FIND GAMES."
                        : "Couldn't copy the join code. Press SHOW to see it.",
                    "Join code not copied");
            }
        }

        /// <summary>
        /// Session column: Steam hosting, invites and the public listing toggle at the top;
        /// direct-address host and join below; the session status at the bottom, split over up to
        /// three lines.
        /// </summary>
        private void DrawConnections(float x, float y)
        {
            var session = _rt.Session;
            var steam = Net.SteamPresence.IsAvailable;
            var inWorld = _rt.GameActive;
            _canvas.Fill(x, y, 256f, 436f, PanelFill, 1f);
            PartyPresentation.Frame(_canvas, x, y, 256f, 436f, Rule, 1f);
            Text(x + 14, y + 10, 228, 22, "SESSION", 16, Ink, serif: true);
            Text(x + 14, y + 45, 228, 20, "STEAM FRIENDS", 10, Quiet, bold: true);
            if (session.IsHost && session.Transport is Net.SteamP2PTransport)
            {
                var code = Net.SteamLobby.Code;
                var shown = CoopConfig.ShowJoinCode.Value;
                // The label is rebuilt only when the code object or the show setting changes. A
                // null code shows dots and disables the copy button.
                if (!ReferenceEquals(code, _codeShown) || shown != _codeLabelVisible)
                {
                    _codeShown = code;
                    _codeLabelVisible = shown;
                    _codeLabel = code == null ? "JOIN CODE   ..." : "JOIN CODE   " + (shown ? code : "*****");
                }
                if (Button(x + 14, y + 76, 160, 36, _codeLabel, false, code != null))
                    CopyCode(code);
                if (Button(x + 182, y + 76, 60, 36, shown ? "HIDE" : "SHOW"))
                    CoopConfig.ShowJoinCode.Value = !shown;
            }
            else if (Button(x + 14, y + 76, 228, 36, "HOST OVER STEAM", steam && !session.IsActive,
                         steam && inWorld && !session.IsActive))
            {
                CoopConfig.Transport.Value = TransportKind.Steam;
                _rt.HostSession();
            }

            var invite = steam && session.IsHost && session.Transport is Net.SteamP2PTransport;
            if (Button(x + 14, y + 122, 228, 34, "INVITE FRIENDS", invite, invite))
                _rt.InviteOverSteam();
            if (!steam)
                Text(x + 14, y + 164, 228, 20, "Steam isn't running.", 10, Quiet);
            else if (Button(x + 14, y + 162, 228, 28, CoopConfig.PublicGame.Value ? "PUBLIC GAME  ON" : "PUBLIC GAME  OFF",
                         CoopConfig.PublicGame.Value))
            {
                CoopConfig.PublicGame.Value = !CoopConfig.PublicGame.Value;
                Notify(CoopConfig.PublicGame.Value
                    ? "Your Steam games are listed in FIND GAMES. Anyone with the mod can join."
                    : "Your Steam games aren't listed. Friends and players with your join code can still join.");
            }

            _canvas.Fill(x + 14, y + 198, 228f, 1f, Rule, 1f);
            Text(x + 14, y + 212, 228, 20, "DIRECT CONNECTION", 10, Quiet, bold: true);
            // The address is read from config only the first time.
            _address ??= CoopConfig.JoinAddress.Value;
            var oldEnabled = GUI.enabled;
            var oldBackground = GUI.backgroundColor;
            try
            {
                // The field is disabled during a session, and the address is forced hidden again.
                // The finally block restores the GUI state.
                GUI.enabled = !session.IsActive;
                _fieldStyle.normal.background = Texture2D.whiteTexture;
                _fieldStyle.focused.background = Texture2D.whiteTexture;
                GUI.backgroundColor = UnityPartyCanvas.ColorOf(FieldFill, 1f);
                if (session.IsActive)
                    _showAddress = false;
                var reveal = _showAddress && !session.IsActive;
                if (!_fieldUnavailable && reveal)
                {
                    try
                    {
                        _canvas.ResetColor();
                        var typed = GUI.TextField(Il2CppUtil.MakeRect(x + 14, y + 242, AddressBoxWidth, 32f), _address, _fieldStyle);
                        if (typed != _address)
                        {
                            _address = typed;
                            CoopConfig.JoinAddress.Value = typed;
                        }
                    }
                    catch (Exception e)
                    {
                        _fieldUnavailable = true;
                        Log.Warn("[UI] Address entry unavailable; use JoinAddress in the config. " + e.Message);
                    }
                }

                // When hidden, or after a field failure, the address is drawn as a masked or plain
                // label instead of an editable field.
                if (_fieldUnavailable || !reveal)
                {
                    _canvas.Fill(x + 14, y + 242, AddressBoxWidth, 32f, FieldFill, 1f);
                    Text(x + 24, y + 242, 150, 32, reveal ? _address : AddressMask(_address), 13, Ink);
                }
                // Registered even while masked, so a pad press can still open the on-screen
                // keyboard on the address.
                PadField(x + 14, y + 242, AddressBoxWidth, 32f, !session.IsActive, PadKeyboard.Kind.Address);
            }
            finally
            {
                GUI.enabled = oldEnabled;
                GUI.backgroundColor = oldBackground;
            }

            if (Button(x + 14 + AddressBoxWidth + 4, y + 242, 54, 32, _showAddress ? "HIDE" : "SHOW", false, !session.IsActive))
                _showAddress = !_showAddress;
            // Direct hosting and joining set the UDP transport in config before starting.
            if (Button(x + 14, y + 284, 109, 34, "HOST", false, inWorld && !session.IsActive))
            {
                CoopConfig.Transport.Value = TransportKind.UDP;
                _rt.HostSession();
            }
            if (Button(x + 133, y + 284, 109, 34, "JOIN", false, inWorld && !session.IsActive))
            {
                CoopConfig.Transport.Value = TransportKind.UDP;
                _rt.JoinSession(_address);
            }
            if (Button(x + 14, y + 334, 228, 34, session.IsHost ? "END SESSION" : "LEAVE SESSION", false, session.IsActive))
                _rt.LeaveSession();

            // Status precedence: a field-failure hint, then needing a save, then nothing while
            // idle with the default text, then the lock notice for a locked host, otherwise the
            // session's own text.
            var status = _fieldUnavailable ? "Set JoinAddress in the mod config."
                : !inWorld ? "Load a save before hosting or joining."
                : !session.IsActive && session.StatusText == "Not in a session." ? ""
                : session.IsHost && session.Locked ? "Locked. No one new can join. Unlock it under PLAYERS."
                : session.StatusText;
            if (status != _status)
            {
                _status = status;
                var (first, rest) = PartyPresentation.SplitLine(_canvas, status, 228f, 10);
                var (second, third) = PartyPresentation.SplitLine(_canvas, rest, 228f, 10);
                _statusLines = (first, second, third);
            }
            Text(x + 14, y + 380, 228, 18, _statusLines.First, 10, Quiet);
            if (_statusLines.Second != null)
                Text(x + 14, y + 397, 228, 18, _statusLines.Second, 10, Quiet);
            if (_statusLines.Third != null)
                Text(x + 14, y + 414, 228, 18, _statusLines.Third, 10, Quiet);
        }

        /// <summary>
        /// Clears every other page and leaves the keys subpage closed.
        /// </summary>
        public void ShowSettings()
        {
            _showSettings = true;
            _showKeys = false;
            _showRules = _managePlayers = _showBrowser = _showCard = false;
        }

        /// <summary>
        /// Opens settings on the keys subpage with no rebind pending.
        /// </summary>
        public void ShowKeys()
        {
            ShowSettings();
            _showKeys = true;
            _binding = null;
        }

        /// <summary>
        /// Starts waiting for a key for this action. The menu must be open and showing the keys
        /// page, or the rebind is dropped on the next draw.
        /// </summary>
        public void DevBindKey(KeyBindingRules.Action action) => _binding = action;

        public string DescribeKeys()
        {
            var keys = new List<string>(KeyBindingRules.Order.Length);
            foreach (var action in KeyBindingRules.Order)
                keys.Add(action + "=" + KeyName((int)KeyEntry(action).Value));
            return "keys " + string.Join(" ", keys)
                + $" waiting={(_binding.HasValue ? _binding.Value.ToString() : "none")} page={(_showSettings && _showKeys ? "keys" : "other")} menu={_rt.MenuVisible}";
        }

        /// <summary>
        /// The card editor is a page of its own, exclusive like the others.
        /// </summary>
        public void ShowCard()
        {
            _showCard = true;
            _showSettings = _showRules = _managePlayers = _showBrowser = false;
        }

        /// <summary>
        /// A client gets the party page here, since the players flag is set only for a host.
        /// </summary>
        public void ShowPlayers()
        {
            _managePlayers = _rt.Session.IsHost;
            _showBans = false;
            _showSettings = _showRules = _showBrowser = _showCard = false;
        }

        /// <summary>
        /// Every call requests a fresh lobby list.
        /// </summary>
        public void ShowBrowser()
        {
            _showBrowser = true;
            _showRules = _managePlayers = _showSettings = _showCard = false;
            Net.SteamLobby.Refresh(Time.realtimeSinceStartup, false);
        }

        /// <summary>
        /// Toggles one page while closing the rest. Example: with RULES open, pressing RULES again
        /// leaves every flag false, which is the party page.
        /// </summary>
        private void ShowPage(ref bool page)
        {
            var open = !page;
            _showSettings = _showRules = _managePlayers = _showBrowser = _showCard = false;
            page = open;
        }

        public void ShowRules(bool rules)
        {
            _showRules = rules;
            _managePlayers = _showSettings = _showBrowser = _showCard = false;
        }

        /// <summary>
        /// Colour buttons sit 50 units apart. Emblems are laid out nine to a row, so emblem 10
        /// lands in column 1 of row 1. Choices are written at once, to config or through SetLocal.
        /// </summary>
        private void DrawCardEditor(float x, float y)
        {
            PartyPresentation.Panel(_canvas, x, y, 532f, 436f, 1f);
            Text(x + 20, y + 16, 300, 22, "YOUR CARD", 13, Ink, bold: true);
            if (Button(x + 438, y + 14, 74, 24, "BACK"))
            {
                _showCard = false;
                return;
            }

            if (_members.Count > 0)
                PartyPresentation.Card(_canvas, x + 20, y + 50, 261f, _members[0], 1f, true);

            Text(x + 20, y + 156, 200, 18, "COLOUR", 10, Quiet, bold: true);
            var colour = PlayerColors.LocalChoice;
            for (var i = 0; i < PlayerColors.Names.Length; i++)
            {
                var cx = x + 20 + i * 50;
                var cy = y + 178;
                if (Button(cx, cy, 44, 30, "", i == colour))
                    CoopConfig.PlayerColor.Value = PlayerColors.Names[i];
                _canvas.Fill(cx + 12, cy + 9, 20f, 12f, PlayerColors.Swatch((byte)i, _rt.Session), 1f);
                if (i == 0)
                    _canvas.Text(cx + 12, cy + 8, 20f, 14f, "A", 9, Dark, true, false, false, 1f, true);
            }
            Text(x + 20, y + 212, 300, 18, PlayerColors.NameOf(colour), 10, Ink);

            Text(x + 20, y + 240, 200, 18, "EMBLEM", 10, Quiet, bold: true);
            var emblem = PlayerEmblems.LocalChoice;
            var accent = _members.Count > 0 ? _members[0].Accent : Gold;
            var initial = _members.Count > 0 ? _members[0].Initial : "?";
            for (var i = 0; i < PlayerEmblems.Names.Length; i++)
            {
                var ex = x + 20 + i % 9 * 55;
                var ey = y + 262 + i / 9 * 58;
                if (Button(ex, ey, 50, 52, "", i == emblem))
                    PlayerEmblems.SetLocal((byte)i);
                PartyPresentation.Badge(_canvas, ex + 25, ey + 26, initial, PlayerEmblems.SpriteOf((byte)i), accent, 1f, 0.9f);
            }
            Text(x + 20, y + 382, 300, 18, PlayerEmblems.NameOf(emblem), 10, Ink);
            Text(x + 20, y + 404, 492, 18, "Your colour also shows on your name, in chat and on your pings.", 10, Quiet);
        }

        /// <summary>
        /// Shows the first waiting request only. Loc.Verbatim is raised around player-supplied
        /// names and lowered right after, so the counter returns to its earlier value. Example
        /// countdown: a request made 15 s ago shows "Declined automatically in 45 s", and the count
        /// never goes below 0.
        /// </summary>
        private void DrawJoinRequest(float x, float y)
        {
            var session = _rt.Session;
            var request = session.JoinRequests[0];
            PartyPresentation.Panel(_canvas, x, y, 532f, 436f, 1f);
            Text(x + 20, y + 16, 400, 22, "JOIN REQUEST", 13, Ink, bold: true);
            if (session.JoinRequests.Count > 1)
                Text(x + 330, y + 16, 182, 22, (session.JoinRequests.Count - 1) + " more waiting", 10, Quiet, right: true);

            var persona = Net.SteamPresence.PersonaName(request.SteamId);
            if (persona != null)
                Loc.Verbatim++;
            Text(x + 20, y + 64, 492, 30, persona != null ? PartyPresentation.Clean(persona, 32) : "A Steam player", 22, Ink, serif: true);
            if (persona != null)
                Loc.Verbatim--;
            Text(x + 20, y + 100, 492, 20, "Steam name", 10, Quiet);
            Loc.Verbatim++;
            Text(x + 20, y + 132, 492, 22, PartyPresentation.Clean(request.Name, 24), 14, Ink);
            Loc.Verbatim--;
            Text(x + 20, y + 156, 492, 20, "Name in co-op", 10, Quiet);
            Text(x + 20, y + 196, 492, 20, "wants to join your game. They aren't on your Steam friends list.", 11, Quiet);
            if (Button(x + 20, y + 236, 200, 36, "ACCEPT", true))
            {
                session.AnswerJoin(request, true);
                _nextViewRefresh = 0f;
            }
            if (Button(x + 232, y + 236, 200, 36, "DECLINE"))
                session.AnswerJoin(request, false);

            var seconds = (int)Math.Max(0f, 60f - (Time.realtimeSinceStartup - request.Since));
            Text(x + 20, y + 290, 492, 20, "Declined automatically in " + seconds + " s.", 10, Quiet);
            Text(x + 20, y + 404, 492, 18, "Turn ASK BEFORE JOINING off in SETTINGS to let everyone straight in.", 10, Quiet);
        }

        /// <summary>
        /// Five rows per page. The filtered view and its strings are rebuilt only when the cache
        /// key changes. Only a change in the private filter resets the page. JOIN needs a loaded
        /// world, no active session and no join or code lookup in progress.
        /// </summary>
        private void DrawBrowser(float x, float y)
        {
            var now = Time.realtimeSinceStartup;
            PartyPresentation.Panel(_canvas, x, y, 532f, 436f, 1f);
            Text(x + 20, y + 16, 300, 22, "GAMES", 13, Ink, bold: true);
            if (Net.SteamPresence.IsAvailable && Net.SteamLobby.AutoRefreshDue(now))
                Net.SteamLobby.Refresh(now, true);

            var busy = Net.SteamLobby.Joining || Net.SteamLobby.LookingUpCode;
            var showPrivate = CoopConfig.ShowPrivateGames.Value;
            if (Button(x + 152, y + 14, 170, 24, showPrivate ? "PRIVATE  SHOWN" : "PRIVATE  HIDDEN", showPrivate))
                CoopConfig.ShowPrivateGames.Value = showPrivate = !showPrivate;
            if (Button(x + 330, y + 14, 100, 24, "REFRESH", false,
                    !busy && !Net.SteamLobby.Listing && Net.SteamPresence.IsAvailable))
                Net.SteamLobby.Refresh(now, false);
            if (Button(x + 438, y + 14, 74, 24, "BACK"))
            {
                _showBrowser = false;
                return;
            }

            var games = Net.SteamLobby.Listings;
            var canJoin = _rt.GameActive && !_rt.Session.IsActive && !busy;
            if (!ReferenceEquals(games, _browserGames) || games.Count != _browserCount
                || Net.SteamLobby.Lists != _browserList || showPrivate != _browserShowPrivate)
            {
                if (showPrivate != _browserShowPrivate)
                    _browserPage = 0;
                _browserGames = games;
                _browserCount = games.Count;
                _browserList = Net.SteamLobby.Lists;
                _browserShowPrivate = showPrivate;
                _browserView.Clear();
                _browserLines.Clear();
                foreach (var game in games)
                {
                    if (game.Private && !showPrivate)
                        continue;
                    _browserView.Add(game);
                    _browserLines.Add((BrowserDetail(game), game.PingMs > 0 ? game.PingMs + " ms" : null));
                }
            }

            var view = _browserView;
            // Games filtered out as private, reported beneath the list.
            var hidden = games.Count - view.Count;
            var pages = Math.Max(1, (view.Count + BrowserRows - 1) / BrowserRows);
            _browserPage = Math.Clamp(_browserPage, 0, pages - 1);
            for (var row = 0; row < BrowserRows; row++)
            {
                var index = _browserPage * BrowserRows + row;
                if (index >= view.Count)
                    break;
                var game = view[index];
                var rowY = y + 50 + row * 46;
                var joinable = game.Joinable;
                _canvas.Fill(x + 14, rowY, 504f, 40f, PanelFill, 1f);
                var color = joinable ? Ink : Quiet;
                if (!game.Private)
                    Loc.Verbatim++;
                Text(x + 26, rowY + 4, 240, 20, game.Private ? "Private game" : PartyPresentation.Clean(game.Name, 24), 13, color);
                if (!game.Private)
                    Loc.Verbatim--;
                Text(x + 290, rowY + 5, 60, 18, game.Players + " / " + game.MaxPlayers, 12, color);
                if (_browserLines[index].Ping != null)
                    Text(x + 350, rowY + 5, 66, 18, _browserLines[index].Ping, 11, PartyPresentation.PingColor(game.PingMs), right: true);
                Text(x + 26, rowY + 22, 390, 16, _browserLines[index].Detail, 10, Quiet);
                if (joinable)
                {
                    if (Button(x + 428, rowY + 5, 80, 30, "JOIN", false, canJoin))
                        Net.SteamLobby.Join(game, now);
                }
                else
                    Text(x + 400, rowY + 5, 108, 30, game.Blocker, 10, Quiet, right: true);
            }

            if (pages > 1)
            {
                var pagerY = y + 50 + 230;
                if (Button(x + 14, pagerY, 40, 24, "<", false, _browserPage > 0))
                    _browserPage--;
                Text(x + 60, pagerY, 160, 24, "Page " + (_browserPage + 1) + " of " + pages, 10, Quiet);
                if (Button(x + 220, pagerY, 40, 24, ">", false, _browserPage < pages - 1))
                    _browserPage++;
            }
            if (view.Count > 0)
                Text(x + 270, y + 50 + 230, 248, 24,
                    Net.SteamLobby.Joinable + " of " + view.Count + " can be joined from here", 10, Quiet, right: true);
            if (hidden > 0)
                Text(x + 270, y + 50 + 230 + (view.Count > 0 ? 18 : 0), 248, 18,
                    hidden + (hidden == 1 ? " private game hidden" : " private games hidden"), 10, Quiet, right: true);

            var codeY = y + 334;
            _canvas.Fill(x + 14, codeY - 8, 504f, 1f, Rule, 1f);
            Text(x + 20, codeY, 150, 32, "JOIN WITH A CODE", 10, Quiet, bold: true);
            var oldEnabled = GUI.enabled;
            var oldBackground = GUI.backgroundColor;
            try
            {
                if (!_fieldUnavailable && canJoin)
                {
                    try
                    {
                        _fieldStyle.normal.background = Texture2D.whiteTexture;
                        _fieldStyle.focused.background = Texture2D.whiteTexture;
                        GUI.backgroundColor = UnityPartyCanvas.ColorOf(FieldFill, 1f);
                        _canvas.ResetColor();
                        // Field limited to 8 characters, and typed text is stored in upper case.
                        var typed = GUI.TextField(Il2CppUtil.MakeRect(x + 170, codeY, 120f, 32f), _joinCode, 8, _fieldStyle);
                        if (typed != _joinCode)
                            _joinCode = typed.ToUpperInvariant();
                    }
                    catch (Exception e)
                    {
                        _fieldUnavailable = true;
                        Log.Warn("[UI] Code entry unavailable. " + e.Message);
                    }
                }

                if (_fieldUnavailable || !canJoin)
                {
                    _canvas.Fill(x + 170, codeY, 120f, 32f, FieldFill, 1f);
                    Text(x + 180, codeY, 100, 32, _joinCode, 13, Ink);
                }
            }
            finally
            {
                GUI.enabled = oldEnabled;
                GUI.backgroundColor = oldBackground;
            }

            PadField(x + 170, codeY, 120f, 32f, canJoin, PadKeyboard.Kind.Code);
            // JOIN with a code is enabled only when Normalize accepts the typed code.
            if (Button(x + 300, codeY, 120, 32, "JOIN", false, canJoin && Net.JoinCode.Normalize(_joinCode) != null))
                Net.SteamLobby.JoinByCode(_joinCode, now);

            var status = !Net.SteamPresence.IsAvailable ? "Steam isn't running."
                : !_rt.GameActive ? "Load a save before joining."
                : _rt.Session.IsActive ? "Leave your session to join another."
                : Net.SteamLobby.ListStatus;
            Text(x + 20, y + 384, 492, 18, status, 11, Quiet);
            Text(x + 20, y + 404, 492, 18, "Private games join with their host's code (under SESSION). Other versions need the same one.", 10, Quiet);
        }

        /// <summary>
        /// Builds the grey detail line. Example: a same-version game at NG+2, level 80, with PvP
        /// and a short area name gives "area  /  NG+2  /  LV 80  /  PVP ALLOWED". A version
        /// starting with a digit gets a "v" prefix, and names over 28 characters are cut to 27 plus
        /// "...".
        /// </summary>
        private static string BrowserDetail(Net.LobbyListing game)
        {
            var parts = new List<string>(6);
            if (!game.SameVersion)
            {
                var version = game.VersionText;
                parts.Add(version.Length > 0 && char.IsDigit(version[0]) ? "v" + version : version.ToUpperInvariant());
            }

            var area = Game.GameText.LevelName(game.Area);
            if (area.Length > 0)
                parts.Add(area.Length > 28 ? area.Substring(0, 27) + "..." : area);
            if (game.NewGame > 0)
                parts.Add("NG+" + game.NewGame);
            if (game.Level > 0)
                parts.Add("LV " + game.Level);
            if (game.Difficulty.Length > 0)
                parts.Add(game.Difficulty.ToUpperInvariant());
            if (game.Pvp)
                parts.Add("PVP ALLOWED");
            return string.Join("  /  ", parts);
        }

        /// <summary>
        /// Rows sit 31 units apart. Each control writes to config as soon as it is pressed, and the
        /// cycling buttons step through their enum with modulo.
        /// </summary>
        private void DrawSettings(float x, float y)
        {
            PartyPresentation.Panel(_canvas, x, y, 532f, 448f, 1f);
            Text(x + 20, y + 16, 300, 22, "SETTINGS", 13, Ink, bold: true);
            if (Button(x + 438, y + 14, 74, 24, "BACK"))
            {
                _showSettings = false;
                return;
            }

            var row = y + 56f;
            void Label(string text) => Text(x + 20, row, 200, 28, text, 11, Quiet);

            Label("PARTY HUD");
            if (Button(x + 232, row, 180, 28, CoopConfig.ShowHud.Value ? "ON" : "OFF", CoopConfig.ShowHud.Value))
                CoopConfig.ShowHud.Value = !CoopConfig.ShowHud.Value;
            row += 31f;

            Label("ALLY HEALTH BARS");
            if (Button(x + 232, row, 180, 28, CoopConfig.AllyHealthBars.Value ? "ON" : "OFF", CoopConfig.AllyHealthBars.Value))
                CoopConfig.AllyHealthBars.Value = !CoopConfig.AllyHealthBars.Value;
            row += 31f;

            Label("HUD POSITION");
            var corner = CoopConfig.HudCorner.Value switch
            {
                PartyHudCorner.TopLeft => "TOP LEFT",
                PartyHudCorner.BottomRight => "BOTTOM RIGHT",
                PartyHudCorner.BottomLeft => "BOTTOM LEFT",
                _ => "TOP RIGHT"
            };
            if (Button(x + 232, row, 180, 28, corner))
                CoopConfig.HudCorner.Value = (PartyHudCorner)(((int)CoopConfig.HudCorner.Value + 1) % 4);
            row += 31f;

            Label("HUD SIZE");
            if (Button(x + 232, row, 34, 28, "−"))
                CoopConfig.HudScale.Value = UnityMath.Max(0.75f, CoopConfig.HudScale.Value - 0.05f);
            Text(x + 232 + 44, row, 92, 28, (CoopConfig.HudScale.Value * 100f).ToString("0") + "%", 12, Ink);
            if (Button(x + 232 + 180 - 34, row, 34, 28, "+"))
                CoopConfig.HudScale.Value = UnityMath.Min(1.5f, CoopConfig.HudScale.Value + 0.05f);
            row += 31f;

            Label("HUD OPACITY");
            if (Button(x + 232, row, 34, 28, "−"))
                CoopConfig.HudOpacity.Value = UnityMath.Max(0.35f, CoopConfig.HudOpacity.Value - 0.05f);
            Text(x + 232 + 44, row, 92, 28, (CoopConfig.HudOpacity.Value * 100f).ToString("0") + "%", 12, Ink);
            if (Button(x + 232 + 180 - 34, row, 34, 28, "+"))
                CoopConfig.HudOpacity.Value = UnityMath.Min(1f, CoopConfig.HudOpacity.Value + 0.05f);
            row += 31f;

            Label("MENU SIZE");
            var menuSize = CoopConfig.MenuSize.Value switch
            {
                MenuSize.Normal => "NORMAL",
                MenuSize.Large => "LARGE",
                _ => LargeMenu ? "AUTO (LARGE)" : "AUTO (NORMAL)"
            };
            if (Button(x + 232, row, 180, 28, menuSize))
                CoopConfig.MenuSize.Value = (MenuSize)(((int)CoopConfig.MenuSize.Value + 1) % 3);
            row += 31f;

            Label("CONTROLLER BUTTONS");
            var padButtons = CoopConfig.PadButtons.Value switch
            {
                PadButtons.Xbox => "XBOX",
                PadButtons.PlayStation => "PLAYSTATION",
                _ => PadPlayStation ? "AUTO (PLAYSTATION)" : "AUTO (XBOX)"
            };
            if (Button(x + 232, row, 180, 28, padButtons))
                CoopConfig.PadButtons.Value = (PadButtons)(((int)CoopConfig.PadButtons.Value + 1) % 3);
            row += 31f;

            Label("YOUR CARD");
            if (Button(x + 232, row, 180, 28, "EDIT"))
            {
                ShowCard();
                return;
            }
            row += 31f;

            Label("KEYBOARD KEYS");
            if (Button(x + 232, row, 180, 28, "EDIT"))
            {
                // Opens the keys subpage in place, leaving settings open underneath so PadBack and
                // BACK return to it.
                _showKeys = true;
                _binding = null;
                _nav.FocusDefaultNext();
                return;
            }
            row += 31f;

            Label("PING  /  CONTROLLER");
            if (Button(x + 232, row, 180, 28, Game.PingMarkers.PadChordText()))
                Game.PingMarkers.CyclePadChord();
            row += 31f;

            Label("ASK BEFORE JOINING");
            if (Button(x + 232, row, 180, 28, CoopConfig.AskBeforeJoin.Value ? "ON" : "OFF", CoopConfig.AskBeforeJoin.Value))
                CoopConfig.AskBeforeJoin.Value = !CoopConfig.AskBeforeJoin.Value;
            Text(x + 232 + 180 + 10, row, 100, 28, "non-friends", 10, Quiet);
            row += 31f;

            Label("BUILD DETAILS");
            if (Button(x + 232, row, 180, 28, _details ? "SHOWN" : "HIDDEN", _details))
                _details = !_details;
            row += 31f;

            Text(x + 20, row, 492, 20, "Controller ping: hold the button, then press R3. Modifier = your status/skill button.", 10, Quiet);
        }

        /// <summary>
        /// Every action not named here maps to the chat key.
        /// </summary>
        private static ConfigEntry<BepInKeyCode> KeyEntry(KeyBindingRules.Action action) => action switch
        {
            KeyBindingRules.Action.Menu => CoopConfig.ToggleMenuKey,
            KeyBindingRules.Action.Host => CoopConfig.HostKey,
            KeyBindingRules.Action.Join => CoopConfig.JoinKey,
            KeyBindingRules.Action.Leave => CoopConfig.LeaveKey,
            KeyBindingRules.Action.Ping => CoopConfig.PingKey,
            _ => CoopConfig.ChatKey
        };

        /// <summary>
        /// Code 0 means unbound and reads NONE.
        /// </summary>
        private static string KeyName(int code)
            => code != 0 ? ((BepInKeyCode)code).ToString().ToUpperInvariant() : "NONE";

        private Dictionary<KeyBindingRules.Action, int> CurrentKeys()
        {
            _keyCodes.Clear();
            foreach (var action in KeyBindingRules.Order)
                _keyCodes[action] = (int)KeyEntry(action).Value;
            return _keyCodes;
        }

        /// <summary>
        /// The pending key is checked before any button is drawn, and the event is used up, so the
        /// key press that binds cannot also press a button. Mouse buttons from index 2 up count,
        /// mapped to Mouse0 plus the index. The left and right buttons do not, so they still click
        /// the menu.
        /// </summary>
        private void DrawKeys(float x, float y)
        {
            _keysDrawn = true;
            var e = Event.current;
            if (_binding.HasValue && e != null)
            {
                var pressed = KeyCode.None;
                if (e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
                    pressed = e.keyCode;
                else if (e.type == EventType.MouseDown && e.button >= 2)
                    pressed = KeyCode.Mouse0 + e.button;

                if (pressed != KeyCode.None)
                {
                    e.Use();
                    var action = _binding.Value;
                    var code = (int)pressed;
                    var key = (BepInKeyCode)code;
                    // The check gets every current binding and whether the key maps to a virtual
                    // key. Only Bound writes the entry and ends the wait. A clash, reserved key or
                    // rejected key leaves the wait on for another press.
                    var outcome = KeyBindingRules.Check(action, code, CurrentKeys(), KeyEdge.ToVirtualKey(key) != 0, out var clash);
                    switch (outcome)
                    {
                        case KeyBindingRules.Outcome.Cancelled:
                            _binding = null;
                            break;
                        case KeyBindingRules.Outcome.Bound:
                            _binding = null;
                            KeyEntry(action).Value = key;
                            _rt.KeyBound(key);
                            Notify("Key for " + KeyBindingRules.Label(action) + ": " + KeyName(code));
                            break;
                        case KeyBindingRules.Outcome.Clash:
                            Notify(KeyName(code) + " is already the " + KeyBindingRules.Label(clash) + " key");
                            break;
                        case KeyBindingRules.Outcome.Reserved:
                            Notify("F9 switches the player you watch while you are down");
                            break;
                        default:
                            Notify(KeyName(code) + " can't be used as a co-op key");
                            break;
                    }
                }
            }

            PartyPresentation.Panel(_canvas, x, y, 532f, 448f, 1f);
            Text(x + 20, y + 16, 300, 22, "KEYBOARD KEYS", 13, Ink, bold: true);
            if (Button(x + 438, y + 14, 74, 24, "BACK"))
            {
                _showKeys = false;
                _binding = null;
                _nav.FocusDefaultNext();
                return;
            }

            var row = y + 56f;
            foreach (var action in KeyBindingRules.Order)
            {
                Text(x + 20, row, 200, 28, KeyBindingRules.Label(action), 11, Quiet);
                var waiting = _binding == action;
                var label = waiting ? "PRESS A KEY..." : KeyName((int)KeyEntry(action).Value);
                if (Button(x + 232, row, 180, 28, label, waiting))
                    _binding = waiting ? default(KeyBindingRules.Action?) : action;
                // CLEAR appears only for actions that may be unbound, and is enabled only while a
                // key is set.
                if (KeyBindingRules.CanClear(action)
                    && Button(x + 232 + 180 + 8, row, 92, 28, "CLEAR", false, (int)KeyEntry(action).Value != 0))
                {
                    KeyEntry(action).Value = (BepInKeyCode)0;
                    _binding = null;
                    Notify("Key for " + KeyBindingRules.Label(action) + ": NONE");
                }
                row += 34f;
            }

            Text(x + 20, row, 200, 28, "ALL KEYS", 11, Quiet);
            if (Button(x + 232, row, 180, 28, "DEFAULTS"))
            {
                foreach (var action in KeyBindingRules.Order)
                {
                    var entry = KeyEntry(action);
                    // Resets every action to its config default in one pass and ends any pending
                    // rebind.
                    entry.Value = (BepInKeyCode)entry.DefaultValue;
                }
                _binding = null;
                Notify("Co-op keys set back to their defaults");
            }
            row += 40f;
            Text(x + 20, row, 492, 20, _binding.HasValue
                ? "Press a key or a mouse side button. Escape cancels."
                : "Click a key, then press the new one. Controller buttons stay as they are.", 10, Quiet);
            row += 20f;
            Text(x + 20, row, 492, 20, "LEAVE SESSION asks you to press its key twice.", 10, Quiet);
            row += 20f;
            Text(x + 20, row, 492, 20, "Other mods may use the same keys (often F1 to F12).", 10, Quiet);
        }

        /// <summary>
        /// Same refresh rule as the ink rules page, drawn through the panel layout's rules view.
        /// </summary>
        private void DrawRules(float x, float y)
        {
            var now = Time.realtimeSinceStartup;
            if (now >= _nextRulesRefresh) { _nextRulesRefresh = now + 0.25f; RefreshRules(); }
            var (action, index) = PartyPresentation.Rules(_canvas, x, y, _rulesView,
                (bx, by, bw, bh, label, selected, enabled) => Button(bx, by, bw, bh, label, selected, enabled));
            ApplyRules(action, index);
        }

        /// <summary>
        /// Every rule except the player's own PvP toggle can be changed only outside a session.
        /// Clearing the refresh timer makes the view show the change on the next draw. Example
        /// custom index 3: entry 3 / 2 = 1 (bosses), and an odd index steps up.
        /// </summary>
        public void ApplyRules(PartyRulesAction action, int index)
        {
            if (action == PartyRulesAction.None)
                return;
            _nextRulesRefresh = 0f;
            var session = _rt.Session;
            switch (action)
            {
                case PartyRulesAction.Difficulty:
                    if (!session.IsActive && index >= 0 && index < Net.CoopDifficulty.MenuOrder.Length)
                        CoopConfig.Difficulty.Value = Net.CoopDifficulty.MenuOrder[index];
                    break;
                case PartyRulesAction.CustomValue:
                    if (!session.IsActive && CoopConfig.Difficulty.Value == Net.DifficultyPreset.Custom
                        && index >= 0 && index < 6)
                    {
                        var entry = CustomEntry(index / 2);
                        entry.Value = Net.CoopDifficulty.StepCustom(entry.Value, index % 2 == 1);
                    }
                    break;
                case PartyRulesAction.PvpDamage:
                    if (!session.IsActive && index >= 0 && index < Net.PvpRules.DamageMenuOrder.Length)
                        CoopConfig.PvpDamage.Value = Net.PvpRules.DamageMenuOrder[index];
                    break;
                case PartyRulesAction.PvpAllowed:
                    if (!session.IsActive)
                        CoopConfig.AllowPvp.Value = !CoopConfig.AllowPvp.Value;
                    break;
                case PartyRulesAction.Pvp:
                    var on = !session.LocalPvp;
                    if (session.SetLocalPvp(on))
                        Notify(on ? "PvP on" : "PvP off");
                    break;
            }
        }

        /// <summary>
        /// Example: 0.35 gives "35%".
        /// </summary>
        private static string Percent(float share) => (share * 100f).ToString("0") + "%";

        private static ConfigEntry<float> CustomEntry(int value) => value switch
        {
            1 => CoopConfig.BossHpPerExtraPlayer,
            2 => CoopConfig.BreakResistPerExtraPlayer,
            _ => CoopConfig.EnemyHpPerExtraPlayer
        };

        /// <summary>
        /// Example: three names give "first and 2 others".
        /// </summary>
        private static string Names(List<string> names) => names.Count switch
        {
            0 => "",
            1 => names[0],
            2 => names[0] + " and " + names[1],
            _ => names[0] + " and " + (names.Count - 1) + " others"
        };

        /// <summary>
        /// Outside a session the view reflects config. Inside one it reflects the session's values,
        /// and a client infers the preset from the host's numbers. Custom values can be lowered
        /// while above 0 and raised while below 2, that is from 0 % to 200 %.
        /// </summary>
        private void RefreshRules()
        {
            var session = _rt.Session;
            var view = _rulesView;
            var lockedNote = session.IsHost ? "Locked while you host" : "Set by the host";
            var settings = session.IsActive
                ? new Net.DifficultySettings(session.EnemyHpPerExtraPlayer, session.BossHpPerExtraPlayer, session.BreakResistPerExtraPlayer)
                : CoopConfig.EffectiveDifficulty;
            var preset = session.IsActive && !session.IsHost ? PresetOf(in settings) : CoopConfig.Difficulty.Value;
            view.DifficultySelected = Array.IndexOf(Net.CoopDifficulty.MenuOrder, preset);
            view.DifficultyEditable = !session.IsActive;
            view.DifficultyNote = session.IsActive ? lockedNote : "Takes effect when you host";
            view.ShowCustom = preset == Net.DifficultyPreset.Custom;
            if (view.ShowCustom)
            {
                var values = new[] { settings.EnemyHp, settings.BossHp, settings.BreakResist };
                view.CustomLabels[0] = "ENEMIES +" + Percent(values[0]);
                view.CustomLabels[1] = "BOSSES +" + Percent(values[1]);
                view.CustomLabels[2] = "STAGGER +" + Percent(values[2]);
                for (var i = 0; i < 3; i++)
                    view.CustomValues[i] = "+" + Percent(values[i]);
                for (var i = 0; i < 3; i++)
                {
                    view.CustomCanLower[i] = values[i] > 0f;
                    view.CustomCanRaise[i] = values[i] < 2f;
                }
            }

            view.DifficultyLine = "For each extra player in the area: enemies +" + Percent(settings.EnemyHp)
                + " health, bosses +" + Percent(settings.BossHp) + ".";
            view.DifficultyDetail = view.ShowCustom
                ? "Per extra player in the area. STAGGER: more hits to stagger and break enemies."
                : settings.BreakResist > 0f
                    ? "Staggering and breaking enemies also takes " + Percent(settings.BreakResist) + " more hits per extra player."
                    : "Enemies stagger and break as quickly as in the base game.";

            _pvpFight.Clear();
            _pvpOthers.Clear();
            // Lists are filled only when connected with PvP allowed. Each peer with PvP on is
            // split by whether it can fight you in the current level.
            if (session.IsConnected && session.PvpAllowed)
            {
                foreach (var peer in session.Peers)
                    if (session.PeerWantsPvp(peer))
                        (session.CanFight(peer, _rt.LevelId) ? _pvpFight : _pvpOthers)
                            .Add(PartyPresentation.Clean(peer.Name, StatusNameLength));
            }

            var spectating = _rt.Life.IsSpectating;
            view.PvpOn = session.LocalPvp;
            // Turning PvP off is always allowed. Turning it on needs a connection, PvP allowed and
            // not spectating.
            view.PvpToggleEnabled = session.LocalPvp || session.IsConnected && session.PvpAllowed && !spectating;
            view.PvpStatusColor = Quiet;
            if (!session.IsActive)
                view.PvpStatus = "Needs a session.";
            else if (!session.IsConnected)
                view.PvpStatus = "Connecting...";
            else if (!session.PvpAllowed)
                view.PvpStatus = "The host has turned PvP off for this session.";
            else if (spectating && !session.LocalPvp)
                view.PvpStatus = "Not available while you are down.";
            else if (session.LocalPvp && _pvpFight.Count > 0)
            {
                view.PvpStatus = "You can fight " + Names(_pvpFight) + ".";
                view.PvpStatusColor = Damage;
            }
            else if (session.LocalPvp)
            {
                view.PvpStatus = _pvpOthers.Count > 0 ? "No one with PvP on is in your area." : "No one else has PvP on yet.";
                view.PvpStatusColor = Warm;
            }
            else
                view.PvpStatus = _pvpOthers.Count > 0
                    ? Names(_pvpOthers) + (_pvpOthers.Count == 1 ? " has" : " have") + " PvP on."
                    : "Other players can't hurt you.";

            var damage = session.IsActive ? session.PvpDamage : Net.PvpRules.DamageFor(CoopConfig.PvpDamage.Value);
            var damagePreset = session.IsActive ? Net.PvpRules.PresetOf(in damage) : CoopConfig.PvpDamage.Value;
            // If the session's damage matches no preset, nothing is selected (-1).
            view.DamageSelected = damagePreset.HasValue ? Array.IndexOf(Net.PvpRules.DamageMenuOrder, damagePreset.Value) : -1;
            view.DamageEditable = !session.IsActive;
            view.DamageNote = session.IsActive ? lockedNote : "";
            view.DamageLine = "Players take " + Percent(damage.Weapons) + " of weapon damage and "
                + Percent(damage.Spells) + " of spell and item damage.";
            view.PvpAllowed = session.IsActive ? session.PvpAllowed : CoopConfig.AllowPvp.Value;
            view.PvpAllowedEditable = !session.IsActive;
            view.PvpAllowedNote = session.IsActive ? lockedNote + "."
                : view.PvpAllowed ? "" : "No one in your sessions can turn PvP on.";
            view.ArenaNote = CoopConfig.PvpArena.Value ? ArenaNote : "";
        }

        /// <summary>
        /// Compares each non-custom preset's values with the settings using exact float equality,
        /// and returns Custom when none match.
        /// </summary>
        private static Net.DifficultyPreset PresetOf(in Net.DifficultySettings settings)
        {
            foreach (var preset in Net.CoopDifficulty.MenuOrder)
            {
                if (preset == Net.DifficultyPreset.Custom)
                    continue;
                var candidate = Net.CoopDifficulty.For(preset, 0f, 0f, 0f);
                if (candidate.EnemyHp == settings.EnemyHp && candidate.BossHp == settings.BossHp
                    && candidate.BreakResist == settings.BreakResist)
                    return preset;
            }
            return Net.DifficultyPreset.Custom;
        }

        /// <summary>
        /// Shown only outside a session, listing at most four hosting friends at 46-unit steps.
        /// </summary>
        private void DrawFriends(float x, float y, float width)
        {
            if (_rt.Session.IsActive)
                return;
            Text(x, y, width, 22, "FRIENDS HOSTING", 16, Ink, serif: true);
            if (!Net.SteamPresence.IsAvailable)
            {
                Text(x, y + 32, width, 22, "Steam friends appear here when Steam is available.", 12, Quiet);
                return;
            }

            var friends = Net.SteamPresence.JoinableFriends(Time.realtimeSinceStartup);
            if (friends.Count == 0)
            {
                Text(x, y + 32, width, 22, "No friends are hosting right now.", 12, Quiet);
                return;
            }

            for (var i = 0; i < friends.Count && i < 4; i++)
            {
                var friend = friends[i];
                var rowY = y + 32 + i * 46;
                _canvas.Fill(x, rowY, width, 40f, PanelFill, 1f);
                Loc.Verbatim++;
                Text(x + 12, rowY + 8, width - 112, 24, PartyPresentation.Clean(friend.Name, 48), 13, Ink);
                Loc.Verbatim--;
                if (Button(x + width - 86, rowY + 5, 80, 30, "JOIN", false, _rt.GameActive))
                    _rt.JoinFriend(friend.SteamId);
            }
        }

        /// <summary>
        /// Grid ten cells wide, each at most 150 units, with an 18-unit caption row. A sprite
        /// lookup failure leaves that cell empty and logs only for the first cell. The first
        /// sprite's details are logged once per run on a repaint.
        /// </summary>
        private void DrawDevSheet()
        {
            Scale(1f);
            const int columns = 10;
            var cell = Math.Min(Screen.width / (float)columns, 150f);
            const float left = 10f;
            const float top = 10f;
            _canvas.Fill(0f, 0f, Screen.width, Screen.height, Dark, 0.96f);
            var sprites = SpriteManager.Instance;
            for (var i = 0; i < DevSheet.Count; i++)
            {
                var cx = left + i % columns * cell;
                var cy = top + i / columns * (cell + 18f);
                Sprite sprite = null;
                try
                {
                    sprite = sprites?.GetSprite(DevSheet[i]);
                }
                catch (Exception e)
                {
                    if (i == 0)
                        Log.Warn("[UI] sheet: " + e.Message);
                }

                if (i == 0 && Event.current.type == EventType.Repaint && !_sheetLogged)
                {
                    _sheetLogged = true;
                    Log.Info("[UI] sheet first sprite " + (sprite == null
                        ? "null"
                        : sprite.name + " tex=" + (sprite.texture == null
                            ? "null"
                            : sprite.texture.width + "x" + sprite.texture.height)));
                }

                _canvas.Fill(cx + 4, cy + 4, cell - 8, cell - 8, FieldFill, 1f);
                _canvas.Sprite(cx + 10, cy + 10, cell - 20, cell - 20, sprite, 0xFFFFFFu, 1f, false, false);
                Text(cx, cy + cell, cell, 16, (i + 1) + " " + DevSheet[i], 10, Quiet);
            }
        }

        /// <summary>
        /// The banner text is rebuilt only when the watched name arrives as a different string
        /// object. The hint follows the device in use and its button names.
        /// </summary>
        private void DrawSpectator()
        {
            var scale = UnityMath.Max(0.25f, UnityMath.Min(BaseScale, (Screen.width - 32f) / 560f));
            Scale(scale);
            var x = (Screen.width / scale - 540f) / 2f;
            var y = Screen.height / scale - 130f;
            var watching = _rt.Life.WatchingName;
            if (!ReferenceEquals(watching, _spectatorFor))
            {
                _spectatorFor = watching;
                _spectatorText = "SPECTATING  /  " + PartyPresentation.Clean(watching, 48);
            }

            PartyPresentation.Panel(_canvas, x, y, 540f, 84f, 0.97f);
            Text(x + 18, y + 10, 504, 25, _spectatorText, 18, Ink, serif: true);
            var hint = !Game.ControllerMenu.UsingPad ? "F9  next teammate"
                : PadPlayStation ? "L1 / R1  change teammate" : "LB / RB  change teammate";
            Text(x + 18, y + 42, 504, 30, hint + "    /    You're back when a teammate rests or the boss falls", 12, Quiet);
        }

        /// <summary>
        /// Expired notices are removed from the back so indices stay valid. With the menu open they
        /// stack from the top, otherwise above the bottom edge. Example: two notices on a 1080-unit
        /// screen start at 1080 - 36 - 100 = 944.
        /// </summary>
        private void DrawNotices()
        {
            var now = Time.realtimeSinceStartup;
            for (var i = _notices.Count - 1; i >= 0; i--)
                if (_notices[i].Until <= now)
                    _notices.RemoveAt(i);
            if (_notices.Count == 0)
                return;

            var scale = UnityMath.Max(0.25f, UnityMath.Min(BaseScale, (Screen.width - 32f) / 520f));
            Scale(scale);
            var width = Screen.width / scale;
            var height = Screen.height / scale;
            var x = (width - 500f) / 2f;
            var y = _rt.MenuVisible ? 8f : height - 36f - _notices.Count * 50;
            for (var i = 0; i < _notices.Count; i++)
            {
                PartyPresentation.Panel(_canvas, x, y, 500f, 42f, 0.96f);
                Text(x + 16, y + 9, 468, 24, _notices[i].Text, 12, Ink);
                y += 50f;
            }
        }

        /// <summary>
        /// Invisible hit area over something drawn elsewhere. It takes part in pad navigation and
        /// shows the focus ring. If GUI.Button throws, only a pad press counts.
        /// </summary>
        private bool Clicked(float x, float y, float w, float h)
        {
            var padPressed = PadTarget(x, y, w, h, true, "");
            var blocked = _keyboard.HasValue && !_drawingKeyboard;
            if (!blocked && _padActive && _inMenu && _nav.IsFocused(x - _menuX, y - _menuY, w, h) && _canvas.Repaint)
                FocusRing(x, y, w, h);
            try
            {
                return GUI.Button(Il2CppUtil.MakeRect(x, y, w, h), "", _buttonStyle) && !blocked || padPressed;
            }
            catch
            {
                return padPressed;
            }
        }

        /// <summary>
        /// Registers an element with pad navigation on a repaint, and reports whether the pad
        /// activated it. Nothing behind the on-screen keyboard takes part.
        /// </summary>
        private bool PadTarget(float x, float y, float w, float h, bool enabled, string label)
        {
            if (!_inMenu || _keyboard.HasValue && !_drawingKeyboard) return false;
            if (_canvas.Repaint) _nav.Add(x - _menuX, y - _menuY, w, h, enabled, label);
            return enabled && _nav.TakeActivation(x - _menuX, y - _menuY, w, h);
        }

        /// <summary>
        /// A field has no button surface, so its focus ring is drawn here. The ring is suppressed
        /// while the keyboard is open.
        /// </summary>
        private void PadField(float x, float y, float w, float h, bool enabled, PadKeyboard.Kind kind)
        {
            if (!_keyboard.HasValue && _padActive && _inMenu && _nav.IsFocused(x - _menuX, y - _menuY, w, h) && _canvas.Repaint)
                FocusRing(x, y, w, h);
            if (PadTarget(x, y, w, h, enabled, kind == PadKeyboard.Kind.Code ? "CODE BOX" : "ADDRESS BOX"))
                OpenKeyboard(kind, x, y, w, h);
        }

        /// <summary>
        /// Two-unit frame sitting three units outside the element.
        /// </summary>
        private void FocusRing(float x, float y, float w, float h)
        {
            const uint color = Gold;
            _canvas.Fill(x - 3f, y - 3f, w + 6f, 2f, color, 1f);
            _canvas.Fill(x - 3f, y + h + 3f - 2f, w + 6f, 2f, color, 1f);
            _canvas.Fill(x - 3f, y - 3f, 2f, h + 6f, color, 1f);
            _canvas.Fill(x + w + 3f - 2f, y - 3f, 2f, h + 6f, color, 1f);
        }

        /// <summary>
        /// Draws the surface, then lays an invisible GUI.Button over it for the click. A mouse
        /// click is ignored while the on-screen keyboard blocks this element, but a pad activation
        /// is honoured. GUI.enabled is restored even if the button throws.
        /// </summary>
        private bool Button(float x, float y, float w, float h, string label, bool primary = false, bool enabled = true)
        {
            var blocked = _inMenu && _keyboard.HasValue && !_drawingKeyboard;
            var focused = !blocked && _padActive && _inMenu && _nav.IsFocused(x - _menuX, y - _menuY, w, h);
            var hot = enabled && !blocked && (focused || !_padActive
                && _mouse.x >= x && _mouse.x < x + w && _mouse.y >= y && _mouse.y < y + h);
            PartyPresentation.ButtonSurface(_canvas, x, y, w, h, label, primary, enabled, hot);
            if (focused && _canvas.Repaint)
                FocusRing(x, y, w, h);
            var padPressed = PadTarget(x, y, w, h, enabled, label);
            var oldEnabled = GUI.enabled;
            bool clicked;
            try
            {
                GUI.enabled = enabled;
                clicked = GUI.Button(Il2CppUtil.MakeRect(x, y, w, h), "", _buttonStyle);
            }
            finally
            {
                GUI.enabled = oldEnabled;
            }
            return clicked && !blocked || padPressed;
        }

        /// <summary>
        /// Full opacity.
        /// </summary>
        private void Text(float x, float y, float w, float h, string text, int size, uint color,
            bool bold = false, bool right = false, bool serif = false)
        {
            _canvas.Text(x, y, w, h, text, size, color, bold, right, serif, 1f, false);
        }

        /// <summary>
        /// Peer-side state that must outlive a single refresh, paired with the view shown in the
        /// roster and HUD.
        /// </summary>
        private sealed class PeerView
        {
            public Net.Peer Peer;
            public readonly PartyMemberView View = new PartyMemberView();
            /// <summary>
            /// -1 matches no real detail code or distance, so the first refresh always builds the
            /// detail text.
            /// </summary>
            public int DetailKind = -1;
            public int DetailDistance = -1;
            public float HealthHp = float.NaN;
            public float HealthMax = float.NaN;
        }

        /// <summary>
        /// Distance is used only for sorting. The other fields are copied from the peer's view when
        /// the bar is placed.
        /// </summary>
        private struct AllyBarPlacement
        {
            public float Distance;
            public float X;
            public float Y;
            public float Width;
            public float Opacity;
            public float NameOpacity;
            public float Health;
            public float Trail;
            public float Sync;
            public string Name;
            public bool Hostile;
            public uint NameColor;
        }
    }
}
