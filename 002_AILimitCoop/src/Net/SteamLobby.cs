/*
 * Keeps a Steam lobby for a hosted session, and for a joining player it searches for and enters
 * lobbies that others published. Only one Steam call runs at a time: each request records its kind
 * in _pending and its handle in _call through Start, BeforeDispatch polls that handle, and Finish
 * clears _pending before passing the answer to the matching Finish method. Tick drives the host
 * side. It creates the lobby while the session hosts over Steam P2P, republishes the lobby data,
 * lets members through the transport, measures the ping location and gives up on stalled calls.
 * Refresh, JoinByCode, Join and JoinFriend start the client-side calls, and a successful entry
 * hands the host's id to the callback Tick last received.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AILimitCoop.Util;
using Steamworks;

namespace AILimitCoop.Net;

/// <summary>
/// Publishes a hosted session as a Steam lobby and finds, by list or by join code,
/// the sessions others have published.
/// </summary>
///
/// <para>Runs on the game thread. Steam answers later, on a call result that
/// <see cref="BeforeDispatch"/> polls; nothing blocks.</para>
public static class SteamLobby
{
    /// <summary>
    /// Publish sets this tag pair on every hosted lobby, and both searches filter on it first, so
    /// only lobbies that carry it come back.
    /// </summary>
    private const string TagKey = "ailt";
    private const string TagValue = "1";
    /// <summary>
    /// Publish writes under these keys and ReadListing reads them back, so the two sides only
    /// understand each other while the names match.
    /// </summary>
    private const string ProtocolKey = "proto";
    private const string NameKey = "name";
    private const string PlayersKey = "players";
    private const string MaxKey = "max";
    private const string DifficultyKey = "diff";
    private const string PvpKey = "pvp";
    private const string VisibleKey = "vis";
    private const string OpenKey = "open";
    private const string LockedKey = "lock";
    private const string CodeKey = "code";
    private const string AreaKey = "area";
    private const string NewGameKey = "ng";
    private const string LevelKey = "lv";
    private const string LocationKey = "loc";
    private const string VersionKey = "ver";
    private const string NetworkKey = "net";
    /// <summary>
    /// A lobby whose net key holds this value is taken by FinishJoin as relaying messages, and that
    /// sets MessagesHost.
    /// </summary>
    private const string NetworkMessages = "2";

    /// <summary>The protocol this build publishes, the same as Hello's version.</summary>
    public const int Protocol = 48;

    /// <summary>
    /// Read passes these callback ids to GetAPICallResult along with the byte size to copy out; the
    /// Finish methods then read fields at fixed offsets inside those sizes.
    /// </summary>
    private const int LobbyEnterId = 504;
    private const int LobbyMatchListId = 510;
    private const int LobbyCreatedId = 513;
    private const int LobbyEnterSize = 24;
    private const int LobbyMatchListSize = 4;
    private const int LobbyCreatedSize = 16;

    /// <summary>
    /// Seconds between republishing and between letting members in, and the age after which a
    /// pending list or join is treated as failed.
    /// </summary>
    private const float RefreshEvery = 2f;
    private const float AcceptEvery = 1f;
    private const float ListTimeout = 15f;
    private const float JoinTimeout = 15f;

    /// <summary>
    /// The kind of Steam call in flight. None means a new request may start.
    /// </summary>
    private enum Pending
    {
        None = 0,
        Create = 1,
        List = 2,
        Join = 3,
        Code = 4,
    }

    /// <summary>
    /// Read and SafeFailure always use _call, so it must not change while a call is pending. Every
    /// caller of Start checks _pending first.
    /// </summary>
    private static Pending _pending;
    private static SteamAPICall_t _call;
    /// <summary>
    /// Stamped by Start. Tick measures the timeout from it, and the "Steam took" logs do too.
    /// </summary>
    private static float _callStarted;

    /// <summary>The lobby this session hosts.</summary>
    private static ulong _hosted;

    /// <summary>The lobby we entered to join.</summary>
    private static ulong _joined;

    /// <summary>Who owns the lobby we joined.</summary>
    private static ulong _joinHost;

    /// <summary>A friend to connect to directly if entering their lobby fails.</summary>
    private static ulong _fallbackHost;

    /// <summary>
    /// The host sets its lobby id in rich presence under this key, and JoinFriend reads the same
    /// key from a friend.
    /// </summary>
    private const string LobbyPresenceKey = "ailt_lobby";

    /// <summary>
    /// Tick won't republish or accept members again before these times. FinishCreate zeroes them,
    /// so a new lobby is filled in on the next Tick.
    /// </summary>
    private static float _nextRefresh;
    private static float _nextAccept;
    /// <summary>The hosted lobby is wanted.</summary>
    private static bool _wanted;

    /// <summary>
    /// The earliest time for the next Create. It is set 30 s ahead after a failed creation and
    /// reset to 0 whenever hosting isn't wanted.
    /// </summary>
    private static float _nextCreate;

    /// <summary>The game's clock, for saying how long Steam took.</summary>
    private static float _now;

    /// <summary>How to connect once the lobby answers.</summary>
    private static Action<ulong>? _joinSteamHost;

    /// <summary>Asks again this often while a panel is open.</summary>
    public const float AutoRefreshEvery = 5f;

    /// <summary>An answer slower than this is always logged.</summary>
    private const float SlowList = 3f;

    private static bool _public;
    /// <summary>
    /// Starting far in the past makes AutoRefreshDue true on the first check.
    /// </summary>
    private static float _listedAt = -100f;

    /// <summary>
    /// The joined string of the values last published. Publish compares against it to skip writes,
    /// and clearing it forces the next Publish to write every key.
    /// </summary>
    private static string _lastData = "";

    /// <summary>
    /// The last ping location measured, kept even when a later measurement comes back empty.
    /// </summary>
    private static float _nextLocation;
    private static string _location = "";

    /// <summary>
    /// The count and shown figures of the last logged list. Starting at -1 means the first answer
    /// is always logged.
    /// </summary>
    private static int _loggedCount = -1;
    private static int _loggedShown = -1;

    /// <summary>The host of the joined lobby when it relays messages, otherwise 0.</summary>
    public static ulong MessagesHost { get; private set; }

    /// <summary>Games the server list returned, already filtered to ours.</summary>
    private static readonly List<LobbyListing> _list = new();

    /// <summary>Counters for the status line.</summary>
    public static int Created, Lists, Joins, Failures;

    /// <summary>How many searches were for a code rather than for the list.</summary>
    public static int CodeLookups;

    /// <summary>Lists the session's own lobby among the games.</summary>
    public static bool ShowOwn;

    public static bool AskDirect;

    /// <summary>Lobby members for whom this answers true are not let in.</summary>
    public static Func<ulong, bool>? IsBlocked;

    /// <summary>
    /// The version's name for a protocol number, for what the screen says about a
    /// game that won't connect.
    /// </summary>
    public static string VersionOf(int protocol)
    {
        // Known numbers get a name. Any other number is only compared with Protocol, so 42 reads
        // as an older version and 50 as a newer one.
        return protocol switch
        {
            40 => "0.3.12-0.3.14",
            41 => "0.3.15",
            43 => "0.4.0",
            _ => protocol > Protocol ? "a newer version" : "an older version"
        };
    }

    public static IReadOnlyList<LobbyListing> Listings => _list;

    /// <summary>
    /// Turns true on the first answered list and stays true. Refresh checks it to keep the old
    /// status during quiet repeats.
    /// </summary>
    public static bool HasListed { get; private set; }

    /// <summary>A search of either kind in flight, so nothing overlaps it.</summary>
    public static bool Listing => _pending == Pending.List;
    public static bool Joining => _pending == Pending.Join;

    /// <summary>The host's join code, or null while there's no lobby.</summary>
    public static string? Code { get; private set; }
    public static bool LookingUpCode => _pending == Pending.Code;

    /// <summary>How many listed games can be joined.</summary>
    public static int Joinable { get; private set; }

    /// <summary>Shown in the browser while it says nothing about games themselves.</summary>
    public static string ListStatus { get; private set; } = "";
    /// <summary>A hosted lobby exists and the game is public.</summary>
    public static bool IsListed => _hosted != 0 && _public;

    /// <summary>
    /// Should the games be asked about on its own?
    /// </summary>
    public static bool AutoRefreshDue(float now) =>
        _pending == Pending.None && now - _listedAt >= AutoRefreshEvery;
    // ------------------------------------------------------------------

    /// <summary>Runs in OnUpdate. A no-op while Steam's API is absent.</summary>
    public static void Tick(float now, Session session, bool publicGame, string difficulty,
                            LobbyDetails details, Action<ulong>? joinSteamHost)
    {
        if (!SteamPresence.IsAvailable) return;
        _now = now;
        _joinSteamHost = joinSteamHost;

        try
        {
        // A hosted lobby is wanted only while this session hosts over the Steam P2P transport.
        // Dropping out of that state also clears the creation backoff, so the next hosting starts
        // at once.
        _wanted = session.IsHost && session.Transport is SteamP2PTransport;
        if (!_wanted) _nextCreate = 0f;

        // A call older than its limit is finished as failed: Read logs the failure and the Finish
        // method takes its failure branch. For example, a join started at 10 s is given up on the
        // first Tick after 25 s.
        if (_pending != Pending.None && now - _callStarted > (_pending == Pending.Join ? JoinTimeout : ListTimeout)) Finish(true);

        // Creation waits for any pending call to end, so a list search in flight delays it.
        if (_wanted && _hosted == 0 && _pending == Pending.None && now >= _nextCreate)
            Create(now, session.MaxPlayers);
        if (!_wanted && _hosted != 0) CloseHosted();

        if (_hosted != 0 && now >= _nextLocation)
        {
            // While hosting, the location is sampled every 60 s, or retried after 3 s when the
            // measurement came back empty.
            string location = SteamPingLocation.Local();
            // A measurement that failed isn't news: keep the last one.
            _nextLocation = now + (location.Length == 0 ? 3f : 60f);
            if (location.Length > 0) _location = location;
        }
        if (_hosted != 0 && now >= _nextRefresh)
        {
            // Publish runs every 2 s but writes nothing unless a published value changed.
            _nextRefresh = now + RefreshEvery;
            Publish(session, difficulty, publicGame, details);
        }

        if (_hosted != 0 && now >= _nextAccept)
        {
            _nextAccept = now + AcceptEvery;
            AcceptMembers(session.Transport as SteamP2PTransport);
        }

        // The joined lobby is only a way to find and reach the host. It is left once the session
        // connects or stops, but never while a call is pending.
        if (_joined != 0 && _pending == Pending.None && (session.IsConnected || !session.IsActive)) LeaveJoined();
        }
        catch (Exception e)
        {
            // Any exception counts as a failure and forgets the pending call, so a later Tick or
            // search can start a new one.
            Failures++;
            _pending = Pending.None;
            Log.Warn($"[Lobby] {e.Message}");
        }
    }

    /// <summary>
    /// Asks Steam for every game the mod has published. Results arrive on <see cref="_list"/>.
    /// </summary>
    /// <param name="now">Current game time, for deciding when Steam's answer has come.</param>
    /// <param name="quiet">Leave whatever is on screen while searching again.</param>
    public static void Refresh(float now, bool quiet = false)
    {
        if (!SteamPresence.IsAvailable) { ListStatus = "Steam isn't running."; return; }
        // A search never starts over another pending call, whether quiet or not.
        if (_pending != Pending.None) return;
        try
        {
            SteamPingLocation.Prepare();
            // The filters apply to the next RequestLobbyList only, so they are added right before
            // it: the tag match, worldwide distance and at most 50 results.
            SteamMatchmaking.AddRequestLobbyListStringFilter(TagKey, TagValue, ELobbyComparison.k_ELobbyComparisonEqual);
            SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
            SteamMatchmaking.AddRequestLobbyListResultCountFilter(50);
            // Stamping the request time means AutoRefreshDue counts five seconds from the ask, and
            // FinishList restamps it when the answer arrives.
            _listedAt = now;
            Start(Pending.List, SteamMatchmaking.RequestLobbyList(), now);
            // With quiet set, the status changes only before the first answer. Later background
            // refreshes leave the current list and message on screen.
            if (!quiet || !HasListed)
            {
                ListStatus = "Looking for games...";
            }
        }
        catch (Exception e)
        {
            Failures++;
            ListStatus = "Couldn't ask Steam for games.";
            Log.Warn($"[Lobby] list: {e.Message}");
        }
    }

    /// <summary>Searches for the game a join code names, and joins it when found.</summary>
    public static void JoinByCode(string text, float now)
    {
        if (!SteamPresence.IsAvailable) { ListStatus = "Steam isn't running."; return; }
        // A list search in flight is forgotten so the code search can start. A pending join or
        // creation still blocks it.
        AbandonList();
        if (_pending != Pending.None) return;
        // Normalize gives null for text it won't accept as a code, and the user then sees the
        // format instead of a search.
        string? code = JoinCode.Normalize(text);
        if (code == null)
        {
            ListStatus = "A join code is 5 letters and numbers, like K7QM2.";
            return;
        }
        try
        {
            SteamMatchmaking.AddRequestLobbyListStringFilter(TagKey, TagValue, ELobbyComparison.k_ELobbyComparisonEqual);
            // Steam does the matching, so only lobbies with the tag and exactly this normalised
            // code come back, at most 10 of them.
            SteamMatchmaking.AddRequestLobbyListStringFilter(CodeKey, code, ELobbyComparison.k_ELobbyComparisonEqual);
            SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
            SteamMatchmaking.AddRequestLobbyListResultCountFilter(10);
            Start(Pending.Code, SteamMatchmaking.RequestLobbyList(), now);
            ListStatus = "Looking for that game...";
        }
        catch (Exception e)
        {
            Failures++;
            ListStatus = "Couldn't ask Steam for that game.";
            Log.Warn($"[Lobby] code: {e.Message}");
        }
    }

    /// <summary>
    /// Enters the lobby a friend's rich presence or game names. False when there
    /// is none or Steam refused; the caller then connects some other way.
    /// </summary>
    public static bool JoinFriend(ulong hostSteamId, float now)
    {
        if (!SteamPresence.IsAvailable || _pending != Pending.None || hostSteamId == 0) return false;
        ulong lobby = 0;
        try
        {
            var friend = new CSteamID { m_SteamID = hostSteamId };
            // The key the host sets in rich presence is tried first. If it is missing or not a
            // number, TryParse leaves 0 and the lobby in the friend's game info is used instead.
            ulong.TryParse(SteamFriends.GetFriendRichPresence(friend, LobbyPresenceKey), out lobby);
            if (lobby == 0 && SteamFriends.GetFriendGamePlayed(friend, out FriendGameInfo_t game))
                lobby = game.m_steamIDLobby.m_SteamID;
        }
        catch (Exception e)
        {
            Log.Debug($"[Lobby] a friend's lobby: {e.Message}");
        }
        if (lobby == 0) return false;
        try
        {
            // Setting the host before Start gives FinishJoin someone to connect to even if Steam
            // names no lobby owner.
            _joinHost = hostSteamId;
            Start(Pending.Join, SteamMatchmaking.JoinLobby(new CSteamID { m_SteamID = lobby }), now);
        }
        catch (Exception e)
        {
            Failures++;
            Log.Warn($"[Lobby] joining a friend's lobby: {e.Message}");
            return false;
        }
        // Start leaves _pending unchanged when Steam refuses the call, so this check is what turns
        // a refusal into false.
        if (_pending != Pending.Join) return false;
        // Only this path sets a fallback host. A failed entry here connects to the friend directly
        // instead of showing an error.
        _fallbackHost = hostSteamId;
        ListStatus = "Joining...";
        Log.Info("[Lobby] joining a friend through their game's lobby");
        return true;
    }

    /// <summary>Enters a listed game's lobby.</summary>
    public static void Join(LobbyListing game, float now)
    {
        if (game == null) return;
        AbandonList();
        if (_pending != Pending.None) return;
        try
        {
            // A listed game has no fallback, so a failed entry shows an error.
            _fallbackHost = 0;
            _joinHost = game.HostSteamId;
            Start(Pending.Join,
                SteamMatchmaking.JoinLobby(new CSteamID { m_SteamID = game.LobbyId }), now);
            ListStatus = "Joining...";
        }
        catch (Exception e)
        {
            Failures++;
            ListStatus = "Couldn't join that game.";
            Log.Warn($"[Lobby] join: {e.Message}");
        }
    }

    /// <summary>
    /// Forgets a list search without cancelling it, so its result is never read. The searching
    /// message is cleared only while it is still the one shown.
    /// </summary>
    private static void AbandonList()
    {
        if (_pending == Pending.List)
        {
            _pending = Pending.None;
            if (ListStatus == "Looking for games...") ListStatus = "";
        }
    }

    // ------------------------------------------------------------------

    private static void Create(float now, int maxPlayers)
    {
        // At least two slots are requested, so a maxPlayers of 0 or 1 still makes a lobby of 2.
        Start(Pending.Create,
            SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePublic, Math.Max(2, maxPlayers)), now);
    }

    private static void Start(Pending what, SteamAPICall_t call, float now)
    {
        // A zero handle means Steam didn't take the request. _pending stays as it was, which is
        // how callers such as JoinFriend notice.
        if (call.m_SteamAPICall == 0)
        {
            Failures++;
            Log.Warn($"[Lobby] Steam refused the {what} request");
            return;
        }
        _pending = what;
        _call = call;
        _callStarted = now;
    }

    /// <summary>Polls the call in flight and handles its answer once Steam has one.</summary>
    public static void BeforeDispatch()
    {
        if (_pending == Pending.None) return;
        try
        {
            // The failed flag is passed on, so the Finish method logs Steam's reason and takes its
            // failure branch.
            if (SteamUtils.IsAPICallCompleted(_call, out bool failed)) Finish(failed);
        }
        catch (Exception e)
        {
            Failures++;
            _pending = Pending.None;
            Log.Warn($"[Lobby] {e.Message}");
        }
    }

    private static void Finish(bool failed)
    {
        // _pending is cleared before dispatch so a Finish method may start the next call, as
        // FinishCode does through Join.
        Pending what = _pending;
        _pending = Pending.None;
        switch (what)
        {
            case Pending.Create:
                FinishCreate(failed);
                return;
            case Pending.List:
                FinishList(failed);
                return;
            case Pending.Code:
                FinishCode(failed);
                return;
            case Pending.Join:
                FinishJoin(failed);
                return;
        }
    }

    private static void FinishCreate(bool failed)
    {
        byte[]? result = Read(LobbyCreatedId, LobbyCreatedSize, failed);
        // The result's first int is read as Steam's result code, and only 1 counts as success. The
        // lobby id is read 8 bytes in.
        if (result == null || BitConverter.ToInt32(result, 0) != 1)
        {
            Failures++;
            _nextCreate = _now + 30f;
            Log.Warn("[Lobby] Steam couldn't create the public listing; trying again in 30 s");
            return;
        }
        _hosted = BitConverter.ToUInt64(result, 8);
        // Each new lobby gets a fresh join code, which Publish writes under the code key that
        // JoinByCode searches on.
        Code = JoinCode.New();
        LogPrivacy.RegisterName(Code);
        // Zeroing these makes the next Tick publish, accept members and measure the location
        // straight away, and the cleared data forces every key to be written.
        _nextRefresh = _nextAccept = _nextLocation = 0f;
        _lastData = "";
        Created++;
        // Friends read this rich presence in JoinFriend. A failure here doesn't stop hosting.
        try { SteamFriends.SetRichPresence(LobbyPresenceKey, _hosted.ToString()); }
        catch { }
        Log.Info($"[Lobby] the session has a Steam lobby (join code ready); Steam took {_now - _callStarted:F1} s");
        // Hosting may have stopped while Steam was still creating the lobby. In that case the new
        // lobby is closed at once.
        if (!_wanted) CloseHosted();
    }

    private static void FinishList(bool failed)
    {
        byte[]? result = Read(LobbyMatchListId, LobbyMatchListSize, failed);
        _listedAt = _now;
        if (result == null)
        {
            // On failure the previous list stays, and the message appears only when there is
            // nothing to show.
            if (_list.Count == 0) ListStatus = "Steam didn't answer. Try again.";
            return;
        }
        _list.Clear();
        HasListed = true;
        Lists++;
        // The first 4 bytes hold how many lobbies matched, and each one is then fetched by index
        // from Steam's last list.
        int count = BitConverter.ToInt32(result, 0);
        for (int i = 0; i < count; i++)
        {
            CSteamID lobby = SteamMatchmaking.GetLobbyByIndex(i);
            if (lobby.m_SteamID == 0) continue;
            LobbyListing? listing = ReadListing(lobby);
            if (listing == null) continue;
            // The session's own lobby is left out unless ShowOwn is set.
            if (lobby.m_SteamID != _hosted || ShowOwn) _list.Add(listing);
        }
        float took = _now - _callStarted;
        // A log line is written only when the count or the shown number changes, or when the
        // answer took over 3 s.
        if (count != _loggedCount || _list.Count != _loggedShown || took > SlowList)
        {
            _loggedCount = count;
            _loggedShown = _list.Count;
            Log.Info($"[Lobby] Steam listed {count} game(s) of the mod; {_list.Count} shown; the answer took {took:F1} s");
        }
        // Games sort by Rank, then by more players first, then by lower ping, with an unknown
        // (negative) ping last. Two joinable games of 3 and 2 players put the 3 first whatever
        // their pings, and two with 2 players and pings 80 and -1 put the 80 first.
        _list.Sort((a, b) =>
        {
            if (Rank(a) != Rank(b)) return Rank(a).CompareTo(Rank(b));
            if (a.Players != b.Players) return b.Players.CompareTo(a.Players);
            int pingA = a.PingMs < 0 ? int.MaxValue : a.PingMs;
            int pingB = b.PingMs < 0 ? int.MaxValue : b.PingMs;
            return pingA.CompareTo(pingB);
        });
        Joinable = 0;
        foreach (LobbyListing listing in _list)
            if (listing.Joinable) Joinable++;
        // An empty list after a good answer shows the hosting hint instead of a blank browser.
        ListStatus = _list.Count == 0 ? "No games right now. Host one and others can find it here." : "";
    }

    private static void FinishCode(bool failed)
    {
        byte[]? result = Read(LobbyMatchListId, LobbyMatchListSize, failed);
        CodeLookups++;
        if (result == null)
        {
            ListStatus = "Steam didn't answer. Try again.";
            return;
        }
        int count = BitConverter.ToInt32(result, 0);
        Log.Info($"[Lobby] Steam found {count} game(s) for a join code");
        LobbyListing? match = null;
        LobbyListing? otherVersion = null;
        // The loop stops at the first lobby of this build's protocol. The first lobby of any other
        // protocol is kept only to choose the message when nothing matches.
        for (int i = 0; i < count && match == null; i++)
        {
            CSteamID lobby = SteamMatchmaking.GetLobbyByIndex(i);
            if (lobby.m_SteamID == 0) continue;
            LobbyListing? listing = ReadListing(lobby);
            if (listing == null) continue;
            if (listing.Protocol == Protocol) match = listing;
            else if (otherVersion == null) otherVersion = listing;
        }
        if (match == null)
        {
            ListStatus = otherVersion != null
                ? "That game is on a different version of the mod. Both need the same one."
                : "No game has that code. Check it with the host.";
            return;
        }
        // Locked is checked before full, and both before the own-game check, so a locked full game
        // reports locked.
        if (match.Locked) { ListStatus = "That game is locked. Ask the host to unlock it."; return; }
        if (match.Full) { ListStatus = "That game is full."; return; }
        if (match.LobbyId == _hosted) { ListStatus = "That's your own game."; return; }
        Log.Info("[Lobby] found the game for a join code");
        // Join sees _pending as None here because Finish cleared it before calling this method.
        Join(match, _now);
    }

    private static void FinishJoin(bool failed)
    {
        byte[]? result = Read(LobbyEnterId, LobbyEnterSize, failed);
        // The int 16 bytes into the enter result is Steam's entry response, where 1 means the
        // lobby was entered. The lobby id is at offset 0.
        if (result == null || BitConverter.ToInt32(result, 16) != 1)
        {
            Failures++;
            // The fallback is used once and cleared, so a later failed join doesn't reconnect to
            // the same friend.
            ulong fallback = _fallbackHost;
            _fallbackHost = 0;
            if (fallback != 0)
            {
                ListStatus = "";
                Log.Info("[Lobby] couldn't enter the friend's lobby; connecting to them directly");
                _joinSteamHost?.Invoke(fallback);
                return;
            }
            ListStatus = "That game is full or has closed. Refresh the list.";
            return;
        }
        _fallbackHost = 0;
        _joined = BitConverter.ToUInt64(result, 0);
        var joined = new CSteamID { m_SteamID = _joined };
        // The lobby's owner as Steam reports it replaces the id from the listing or friend. A zero
        // owner keeps the earlier id.
        ulong owner = SteamMatchmaking.GetLobbyOwner(joined).m_SteamID;
        if (owner != 0) _joinHost = owner;
        // Relaying is recorded only when the host published the messages value under the net key.
        MessagesHost = SteamMatchmaking.GetLobbyData(joined, NetworkKey) == NetworkMessages ? _joinHost : 0;
        // With neither an owner nor an earlier id there is no one to connect to, so the lobby is
        // left right away.
        if (_joinHost == 0)
        {
            Failures++;
            LeaveJoined();
            ListStatus = "Couldn't reach that game's host. Refresh the list.";
            Log.Warn("[Lobby] entered a listed game but Steam named no owner");
            return;
        }
        Joins++;
        ListStatus = "";
        Log.Info("[Lobby] entered a listed game, connecting to its host");
        _joinSteamHost?.Invoke(_joinHost);
    }

    /// <summary>Joinable games first, then private ones of this version, then public ones, then other versions.</summary>
    private static int Rank(LobbyListing game)
    {
        // A listing whose Joinable is true ranks 0 whatever its version. Otherwise another version
        // ranks 3, a private game of this version 1, and a public one 2.
        if (game.Joinable) return 0;
        if (!game.SameVersion) return 3;
        return game.Private ? 1 : 2;
    }

    /// <summary>
    /// Returns the result bytes of the finished call, or null when the call failed or its result
    /// couldn't be read. The unmanaged buffer is freed on every path.
    /// </summary>
    private static byte[]? Read(int callbackId, int size, bool failed)
    {
        if (failed)
        {
            Log.Warn($"[Lobby] Steam call {callbackId} failed: {SafeFailure()}");
            return null;
        }
        IntPtr buffer = Marshal.AllocHGlobal(size);
        try
        {
            // The result is rejected when Steam returns false or sets the bad flag.
            if (!SteamUtils.GetAPICallResult(_call, buffer, size, callbackId, out bool bad) | bad)
            {
                Log.Warn($"[Lobby] Steam result {callbackId} unreadable (bad={bad}): {SafeFailure()}");
                return null;
            }
            byte[] bytes = new byte[size];
            Marshal.Copy(buffer, bytes, 0, size);
            return bytes;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Used inside log messages, so a failing reason lookup yields its message instead of throwing
    /// out of Read.
    /// </summary>
    private static string SafeFailure()
    {
        try { return SteamUtils.GetAPICallFailureReason(_call).ToString(); }
        catch (Exception e) { return e.Message; }
    }

    private static LobbyListing? ReadListing(CSteamID lobby)
    {
        // Values that are missing or not numbers parse as 0 and are then clamped below. For
        // example, no players value shows as 1 of 2, and a level of 123456 shows as 9999.
        CSteamID owner = SteamMatchmaking.GetLobbyOwner(lobby);
        int.TryParse(SteamMatchmaking.GetLobbyData(lobby, PlayersKey), out int players);
        int.TryParse(SteamMatchmaking.GetLobbyData(lobby, MaxKey), out int max);
        int.TryParse(SteamMatchmaking.GetLobbyData(lobby, ProtocolKey), out int protocol);
        int.TryParse(SteamMatchmaking.GetLobbyData(lobby, AreaKey), out int area);
        int.TryParse(SteamMatchmaking.GetLobbyData(lobby, NewGameKey), out int newGame);
        int.TryParse(SteamMatchmaking.GetLobbyData(lobby, LevelKey), out int level);
        // Any value other than "1", including a missing one, makes the game private.
        bool isPrivate = SteamMatchmaking.GetLobbyData(lobby, VisibleKey) != "1";
        string version = SteamMatchmaking.GetLobbyData(lobby, VersionKey) ?? "";
        return new LobbyListing
        {
            Protocol = protocol,
            Private = isPrivate,
            ModVersion = version.Length <= 12 ? version : "",
            Locked = SteamMatchmaking.GetLobbyData(lobby, LockedKey) == "1",
            Area = Math.Max(0, area),
            NewGame = Math.Clamp(newGame, 0, 99),
            Level = Math.Clamp(level, 0, 9999),
            PingMs = SteamPingLocation.EstimateMs(SteamMatchmaking.GetLobbyData(lobby, LocationKey)),
            LobbyId = lobby.m_SteamID,
            HostSteamId = owner.m_SteamID,
            // A private game keeps its name out of Steam.
            Name = isPrivate ? "" : SteamMatchmaking.GetLobbyData(lobby, NameKey) ?? "",
            Difficulty = SteamMatchmaking.GetLobbyData(lobby, DifficultyKey) ?? "",
            Players = Math.Max(1, players),
            MaxPlayers = Math.Max(2, max),
            Pvp = SteamMatchmaking.GetLobbyData(lobby, PvpKey) == "1",
        };
    }

    private static void Publish(Session session, string difficulty, bool publicGame, LobbyDetails details)
    {
        // The count includes the host as well as its peers.
        int players = session.Peers.Count + 1;
        // With 2 peers and a maximum of 4, players is 3 and the game is open unless locked. With 3
        // peers it is closed.
        bool open = !session.Locked && players < session.MaxPlayers;
        // The values are joined only to detect change. Any difference, including a new location or
        // code, rewrites every key.
        string data = string.Join("|", new object?[]
        {
            session.LocalName, players, session.MaxPlayers, difficulty, session.PvpAllowed, publicGame,
            session.Locked, open, Code, details.Area, details.NewGame, details.Level, _location
        });
        // Unchanged data isn't written again.
        if (data == _lastData) return;
        _lastData = data;
        _public = publicGame;

        var lobby = new CSteamID { m_SteamID = _hosted };
        SteamMatchmaking.SetLobbyData(lobby, TagKey, TagValue);
        SteamMatchmaking.SetLobbyData(lobby, ProtocolKey, "48");
        SteamMatchmaking.SetLobbyData(lobby, VersionKey, "0.4.6");
        // The net key carries the messages value only while the Steam transport serves messages,
        // and is empty otherwise.
        SteamMatchmaking.SetLobbyData(lobby, NetworkKey,
            (session.Transport as SteamP2PTransport)?.ServesMessages ?? false ? NetworkMessages : "");
        // A game that isn't public publishes an empty name, and ReadListing also hides the name of
        // a private game.
        SteamMatchmaking.SetLobbyData(lobby, NameKey, publicGame ? session.LocalName ?? "" : "");
        SteamMatchmaking.SetLobbyData(lobby, PlayersKey, players.ToString());
        SteamMatchmaking.SetLobbyData(lobby, MaxKey, session.MaxPlayers.ToString());
        SteamMatchmaking.SetLobbyData(lobby, DifficultyKey, difficulty ?? "");
        SteamMatchmaking.SetLobbyData(lobby, PvpKey, session.PvpAllowed ? "1" : "0");
        SteamMatchmaking.SetLobbyData(lobby, VisibleKey, publicGame ? "1" : "0");
        SteamMatchmaking.SetLobbyData(lobby, LockedKey, session.Locked ? "1" : "0");
        SteamMatchmaking.SetLobbyData(lobby, OpenKey, open ? "1" : "0");
        SteamMatchmaking.SetLobbyData(lobby, CodeKey, Code ?? "");
        SteamMatchmaking.SetLobbyData(lobby, AreaKey, details.Area.ToString());
        SteamMatchmaking.SetLobbyData(lobby, NewGameKey, details.NewGame.ToString());
        SteamMatchmaking.SetLobbyData(lobby, LevelKey, details.Level.ToString());
        SteamMatchmaking.SetLobbyData(lobby, LocationKey, _location);
        SteamMatchmaking.SetLobbyJoinable(lobby, true);
    }

    /// <summary>Lets every member of the hosted lobby, bar blocked ones, reach the transport.</summary>
    private static void AcceptMembers(SteamP2PTransport? transport)
    {
        // Runs every second while hosting, allowing each member again, so anyone who entered since
        // the last pass gets through within a second. Without a Steam transport nobody is allowed.
        var lobby = new CSteamID { m_SteamID = _hosted };
        ulong self = SteamP2PTransport.LocalSteamIdOrZero;
        int count = SteamMatchmaking.GetNumLobbyMembers(lobby);
        for (int i = 0; i < count; i++)
        {
            CSteamID member = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
            // Zero ids and the local user are skipped, and so is any member for whom IsBlocked
            // answers true.
            if (member.m_SteamID == 0 || member.m_SteamID == self) continue;
            if (IsBlocked?.Invoke(member.m_SteamID) ?? false) continue;
            transport?.AllowUser(member.m_SteamID);
        }
    }

    private static void CloseHosted()
    {
        // Leaving and clearing rich presence ignore errors, so the state below is reset even if
        // Steam fails.
        try { SteamMatchmaking.LeaveLobby(new CSteamID { m_SteamID = _hosted }); }
        catch { }
        try { SteamFriends.SetRichPresence(LobbyPresenceKey, ""); }
        catch { }
        _hosted = 0;
        // Clearing the cached data makes a future lobby receive a full publish, and a null Code
        // shows there is no lobby.
        _lastData = "";
        Code = null;
        Log.Info("[Lobby] the session's Steam lobby is closed");
    }

    private static void LeaveJoined()
    {
        try { SteamMatchmaking.LeaveLobby(new CSteamID { m_SteamID = _joined }); }
        catch { }
        _joined = 0;
    }

    /// <summary>
    /// Leaves both lobbies and forgets any pending call, whose result is then never read.
    /// </summary>
    public static void Shutdown()
    {
        if (_hosted != 0) CloseHosted();
        if (_joined != 0) LeaveJoined();
        _pending = Pending.None;
    }

    public static string Describe()
    {
        // Reports only whether a code and a location exist, never their values.
        return $"lobby(listed={IsListed} code={(Code != null ? "ready" : "none")} location={(_location.Length > 0 ? "measured" : "none")} " +
               $"pending={_pending} shown={_list.Count} created={Created} lists={Lists} codeLookups={CodeLookups} joins={Joins} failures={Failures})";
    }
}
