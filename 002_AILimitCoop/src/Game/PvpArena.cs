/*
 * Builds a fighting area on the local player's level and ties it into the game's rest point travel
 * and saving. EnsureBuilt calls Build, which copies the level's pieces inside the arena's box,
 * raised by the arena's Lift, under one new root. It then adds boxes, props, lamps, fog and walls,
 * and places a copy of a level rest point retagged with the arena's transfer and interactive IDs.
 * Tick watches the local player, putting back anyone who fell off and calling Tidy once they have
 * stayed outside for over two seconds. ScrubForSave takes the arena out of every archive before a
 * save and returns undo records; RestoreAfterSave re-adds their list entries and states. All state
 * is static and shared by these calls, and Tidy resets the build part of it.
 */
using System.Reflection;
using System.Text;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace AILimitCoop.Game;

/// <summary>
/// The fighting area: a raised copy of part of the local player's level, built around
/// a copy of its rest point. The arena's rest point, list entries and states are kept
/// out of the save.
/// </summary>
public static class PvpArena
{
    /// <summary>
    /// The arena now built. Build sets it and Tidy clears it; together with _root and _rest it
    /// decides IsBuilt.
    /// </summary>
    private static PvpArenaRules.Arena _arena;
    /// <summary>
    /// Parent of everything Build creates, so destroying it in Tidy removes the whole arena at
    /// once.
    /// </summary>
    private static GameObject _root;
    /// <summary>
    /// The copied rest point, retagged with the arena's IDs. Tick uses its position when the copy
    /// has no spawn marker.
    /// </summary>
    private static Transfer _rest;
    /// <summary>
    /// The last non-arena transfer ID noted by BeforeTeleport. ScrubForSave passes it to
    /// PvpArenaRules.ResumeTransfer to choose the ID saved in place of the arena's.
    /// </summary>
    private static int _cameFrom;
    /// <summary>
    /// These counters are only read for status output by Describe and the build log.
    /// </summary>
    public static int Builds;
    public static int BuildFailures;
    public static int Arrivals;
    public static int Scrubs;
    public static int Listed; // times the arena was put on the rest point list

    /// <summary>
    /// Rest point table entries by transfer ID, filled by Define. Tidy does not clear it, so each
    /// arena's entry is looked up or created at most once per run.
    /// </summary>
    private static readonly Dictionary<int, GameDef.TransferDefine> _defines = new();
    /// <summary>
    /// Sprites by menu picture name, loaded by MenuPicture and kept across scene loads.
    /// </summary>
    private static readonly Dictionary<string, Sprite> _pictures = new();
    /// <summary>
    /// Message of the last failed build, shown by Describe.
    /// </summary>
    public static string LastError = "";

    /// <summary>
    /// Takes the arena out of every save slot: the current transfer, a saved position
    /// inside an arena, the arena entries of the transfer list and the arena states.
    /// Returns what <see cref="RestoreAfterSave"/> puts back.
    /// </summary>
    public static object ScrubForSave()
    {
        // Stays null when no slot held anything of the arena, so RestoreAfterSave then does
        // nothing.
        List<Undo> undo = null;
        try
        {
            // Archives yields the live player archive and then each stored slot, each native
            // object at most once.
            foreach (var data in Archives())
            {
                // One record per slot; it is kept only if at least one change below was made.
                var u = new Undo { Data = data };
                var saved = data._PlayerLastPos;
                // Non-null only when the slot's current transfer is an arena's.
                var current = PvpArenaRules.ByTransfer(data._CurrentTransferID);

                // A saved position counts when it lies in the current arena or, if the current
                // transfer is not an arena, in any arena. Clearing the flag keeps that position
                // from being used as the place to resume.
                if (data._IsSavePos && saved != null &&
                    (current != null ? current.Inside(saved._x, saved._y, saved._z) : InAnyArena(saved._x, saved._y, saved._z)))
                {
                    data._IsSavePos = false;
                    u.SavedPosition = true;
                }
                if (current != null)
                {
                    // The arena's transfer ID is replaced by what ResumeTransfer returns for it
                    // and _cameFrom.
                    data._CurrentTransferID = PvpArenaRules.ResumeTransfer(data._CurrentTransferID, _cameFrom);
                    u.Current = true;
                }

                var list = data._TransferList;
                if (list != null)
                {
                    // Remove is repeated while it succeeds, because the list may hold the same ID
                    // more than once. Each removal is noted, so duplicates are put back as
                    // duplicates: a list [5, A, A] gives Listed [A, A].
                    foreach (var arena in PvpArenaRules.All)
                        while (list.Remove(arena.TransferId))
                            (u.Listed ??= new()).Add(arena.TransferId);
                }

                var states = data._InteractiveStateData?._List;
                if (states != null)
                {
                    // Walks backwards so that RemoveAt does not shift the entries not yet visited.
                    for (var i = states.Count - 1; i >= 0; i--)
                    {
                        var s = states[i];
                        if (s != null && IsArenaState(s._ID))
                        {
                            (u.States ??= new()).Add(s);
                            states.RemoveAt(i);
                        }
                    }
                }
                // Slots without a change leave no record.
                if (u.Current || u.SavedPosition || u.Listed != null || u.States != null)
                    (undo ??= new()).Add(u);
            }
        }
        catch (Exception ex) { Log.Warn("[PvP arena] save cleanup: " + ex.Message); }
        if (undo != null)
        {
            // Counts only the saves that actually changed something.
            Scrubs++;
            Log.Debug($"[PvP arena] kept the arena out of the save ({undo.Count} slot(s))");
        }
        return undo;
    }

    /// <summary>
    /// True when the ID is the interactive ID of any defined arena, on any level.
    /// </summary>
    private static bool IsArenaState(int id)
    {
        foreach (var arena in PvpArenaRules.All)
            if (arena.InteractiveId == id) return true;
        return false;
    }

    /// <summary>
    /// Takes the object returned by ScrubForSave; null or anything else is ignored. Removed list
    /// entries and states are appended to the end of their lists, not put at their former places.
    /// Each slot is restored in its own try, so one failure does not stop the others.
    /// </summary>
    public static void RestoreAfterSave(object state)
    {
        if (state is not List<Undo> undo) return;
        foreach (var u in undo)
        {
            try
            {
                var data = u.Data;
                var list = data._TransferList;
                if (u.Listed != null && list != null) foreach (var t in u.Listed) list.Add(t);
                var states = data._InteractiveStateData?._List;
                if (u.States != null && states != null) foreach (var s in u.States) states.Add(s);
            }
            catch (Exception ex) { Log.Warn("[PvP arena] save restore: " + ex.Message); }
        }
    }

    /// <summary>
    /// What ScrubForSave changed in one slot. Current and SavedPosition only record that the change
    /// was made, not the old value.
    /// </summary>
    private sealed class Undo
    {
        public ArchiveDef.ArchiveData Data;
        public bool Current;
        public bool SavedPosition;
        public List<int> Listed;
        public List<ArchiveDef.InteractiveStateModel> States;
    }

    /// <summary>
    /// Clears the once-per-session PvP reminder, so Arrived can show it again in the next session.
    /// </summary>
    public static void OnSessionEnded()
    {
        _pvpReminded = false;
    }
    private static bool _pvpReminded;

    /// <summary>
    /// Counts as enabled when the config entry does not exist.
    /// </summary>
    public static bool Enabled => CoopConfig.PvpArena?.Value ?? true;

    /// <summary>Keep the local player's crystals when they die in the arena.</summary>
    public static bool KeepCurrencyOnRespawn;
    /// <summary>
    /// The arena the local player last died in. NoteLocalDeath sets it and RespawnTarget reads it.
    /// </summary>
    private static PvpArenaRules.Arena _diedIn;

    public static bool InDeathPenalty;
    public static int CurrencyKept;
    public static bool SelectingArea;

    /// <summary>Times the local player was respawned in the arena.</summary>
    public static int ArenaRespawns;

    /// <summary>Notes whether the local player died inside an arena.</summary>
    public static void NoteLocalDeath(Player local)
    {
        // Cleared first, so a death outside any arena, or a failure below, never keeps the
        // previous death's arena.
        KeepCurrencyOnRespawn = false;
        _diedIn = null;
        try
        {
            if (!Enabled || local == null) return;
            var at = GameState.SafePosition(local);
            // The lookup uses the current level and the death position, so only an arena of this
            // level can match.
            _diedIn = PvpArenaRules.At(GameState.CurrentLevelId, at.x, at.y, at.z);
            KeepCurrencyOnRespawn = _diedIn != null;
            if (KeepCurrencyOnRespawn)
                Log.Info("[PvP arena] this player died in the arena; the respawn keeps every crystal");
        }
        catch (Exception ex) { Log.Debug("[PvP arena] death position: " + ex.Message); }
    }

    /// <summary>
    /// Names of children in the rest point tree. The copy's pedestal is switched on, and the spawn
    /// marker decides both where the copy is placed and where fallen players return.
    /// </summary>
    private const string PedestalName = "Brabch_Pedestal";
    private const string SpawnName = "TransferPoint";

    // ================================================================ build

    private static Transform _spawn;
    public static int PropsPlaced;
    public static int CapsMade;
    public static int LampsLit;

    public static int BoxesBuilt;
    public static string BoxLooks = "";
    private static readonly List<Material> _boxMaterials = new();
    public static PvpArenaRules.Air AirOverride;
    public static string AirState = "";
    private static readonly List<UnityEngine.Object> _airParts = new();
    /// <summary>
    /// Lid meshes by the native pointer of their source mesh. A null value records a failed
    /// attempt, so it is not tried again until Tidy clears the cache.
    /// </summary>
    private static readonly Dictionary<IntPtr, Mesh> _caps = new();
    /// <summary>
    /// Mesh copies made by MeshReadback, shared by lids and floors and destroyed by Tidy.
    /// </summary>
    private static readonly Dictionary<IntPtr, Mesh> _shapes = new();
    /// <summary>
    /// The arena, root and rest point must all exist and be alive. A scene unload that destroys the
    /// root makes the arena count as not built even though _arena is still set.
    /// </summary>
    public static bool IsBuilt => _arena != null && _root != null && _root.Alive() && _rest != null && _rest.Alive();
    public static PvpArenaRules.Arena Current => IsBuilt ? _arena : null;

    /// <summary>
    /// Build statistics. CutArea resets most of them, and Build reports them in its log line.
    /// </summary>
    public static int Copied, Partial, Renderers, Colliders, GroupsOn, Breakables, Streaming, Clashes;
    /// <summary>
    /// Inactive parent for fresh copies, so they stay inactive while they are stripped.
    /// </summary>
    private static GameObject _staging;

    public static int Stripped, FloorsAdded, FloorsFailed;
    public static long FloorMs;
    public static int FallCatches;
    public static int Removals;
    /// <summary>
    /// Removal only starts after the player was inside once, so arriving outside the box does not
    /// remove the arena.
    /// </summary>
    private static bool _seenInside;
    /// <summary>
    /// Time the player was first seen outside after being inside, or -1 when not counting.
    /// </summary>
    private static float _outsideSince = -1f;

    /// <summary>
    /// One status line for diagnostics. Errors reading the archive are swallowed, so the line is
    /// always returned.
    /// </summary>
    public static string Describe()
    {
        var current = -1;
        var inList = 0;
        var savedPos = "-";
        try
        {
            var data = PlayerSys.Instance?.Archive;
            if (data != null)
            {
                current = data._CurrentTransferID;
                var list = data._TransferList;
                if (list != null)
                    foreach (var id in list)
                        if (PvpArenaRules.IsArenaTransfer(id)) inList++;
                var saved = data._PlayerLastPos;
                // The saved position reads "in-arena" when it lies in any arena, "elsewhere" when
                // it lies outside all of them, and "none" when nothing is saved.
                savedPos = data._IsSavePos && saved != null
                    ? (InAnyArena(saved._x, saved._y, saved._z) ? "in-arena" : "elsewhere")
                    : "none";
            }
        }
        catch { }
        return $"arena(enabled={Enabled} defined={_defines.Count} built={(IsBuilt ? _arena.Key : "none")} builds={Builds} failures={BuildFailures} " +
               $"arrivals={Arrivals} scrubs={Scrubs} listedAdds={Listed} inList={inList} current={current} cameFrom={_cameFrom} savedPos={savedPos} " +
               $"copied={Copied} renderers={Renderers} colliders={Colliders} floors={FloorsAdded} clashes={Clashes} fallCatches={FallCatches} removals={Removals} error='{LastError}')";
    }

    /// <summary>
    /// Tests the point against every arena, whatever level each belongs to.
    /// </summary>
    private static bool InAnyArena(float x, float y, float z)
    {
        foreach (var arena in PvpArenaRules.All)
            if (arena.Inside(x, y, z)) return true;
        return false;
    }

    /// <summary>
    /// Lists the renderers and colliders of the source rest point tree and of the arena's copy,
    /// with paths relative to each tree, then the interactive states of both rest points.
    /// </summary>
    public static string DescribeTrees()
    {
        var sb = new StringBuilder();
        void Tree(string label, Transform t)
        {
            if (t == null || !t.Alive())
            {
                sb.AppendLine($"{label}: none");
                return;
            }
            sb.AppendLine($"{label}: '{t.name}' active={t.gameObject.activeInHierarchy} pos={Il2CppUtil.Vec(t.position)}");
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                var path = r.name;
                // Climbs up to the tree root, so a renderer two levels down is shown as
                // "A/B/Renderer".
                for (var p = r.transform.parent; p != null && p != t; p = p.parent)
                    path = p.name + "/" + path;
                sb.AppendLine($"  R {path} go={r.gameObject.activeInHierarchy} self={r.gameObject.activeSelf} on={r.enabled} vis={r.isVisible} mats={r.sharedMaterials?.Length ?? 0}");
            }
            foreach (var c in t.GetComponentsInChildren<Collider>(true))
                if (c != null)
                    sb.AppendLine($"  C {c.name} go={c.gameObject.activeInHierarchy} on={c.enabled} trigger={c.isTrigger} layer={c.gameObject.layer}");
        }
        // When nothing is built, falls back to the current level's arena so the source tree can
        // still be shown.
        var arena = _arena ?? PvpArenaRules.ByLevel(GameState.CurrentLevelId);
        var source = arena != null ? FindSource(arena) : null;
        Tree("source", source?.transform.parent);
        Tree("arena", _rest?.transform.parent);
        try
        {
            var states = InteractiveManager.Instance?.StateDic;
            // An ID of zero stands for a missing arena or source and is skipped.
            foreach (var id in new[] { arena != null ? arena.InteractiveId : 0, source != null ? source.InteractiveID : 0 })
                if (states != null && id != 0)
                    sb.AppendLine($"state {id}: {(states.ContainsKey(id) ? states[id].State.ToString() : "none")}");
        }
        catch (Exception ex) { sb.AppendLine("states: " + ex.Message); }
        return sb.ToString();
    }

    /// <summary>The arena's entry in the rest point table, added on first use.</summary>
    public static GameDef.TransferDefine Define(PvpArenaRules.Arena arena)
    {
        // The cached entry wins, even if the table was replaced since then.
        if (_defines.TryGetValue(arena.TransferId, out var known)) return known;
        var config = GlobalConfig.ConfigData;
        var table = config?._TransferByID;
        // Null while the config is not loaded; every caller treats null as the arena being
        // unavailable.
        if (table == null) return null;
        // An entry already in the table is reused and cached, not overwritten.
        if (table.ContainsKey(arena.TransferId)) return _defines[arena.TransferId] = table[arena.TransferId];
        // The new entry takes the arena's own text IDs, level and picture name, so menus show it
        // like any other rest point.
        var define = new GameDef.TransferDefine
        {
            ID = arena.TransferId,
            SortID = 0,
            NameID = arena.NameTextId,
            Name = "PvP arena (AI LIMIT Together)",
            LevelID = arena.LevelId,
            LevelNameID = arena.LevelTextId,
            AreaID = 900090101,
            ShowAreaInfo = false,
            Icon = arena.MenuPicture,
            DescriptionID = arena.DescriptionTextId,
            IsNotRestTrandfer = false,
            DontSavePos = false,
            DLCTransfer = false,
            ShowInDevelopView = false
        };
        // The ID table gets the entry first, so lookups by ID work even if adding to the list
        // below fails.
        table[arena.TransferId] = define;
        // A failure to add it to the config's Transfer collection is ignored.
        try { config.Transfer?.Add(define); } catch { }
        Log.Info("[PvP arena] " + arena.Key + " added to the rest point table");
        return _defines[arena.TransferId] = define;
    }

    /// <summary>The arena's menu picture, loaded once from the embedded resources.</summary>
    public static Sprite MenuPicture(PvpArenaRules.Arena arena)
    {
        // A cached sprite is reused only while its native object is still alive; otherwise it is
        // loaded again.
        if (_pictures.TryGetValue(arena.MenuPicture, out var cached) && cached != null && cached.Alive()) return cached;
        // The resource name is "AILimitCoop.PvpArena." followed by the arena's picture file name.
        using var stream = typeof(PvpArena).Assembly.GetManifestResourceStream("AILimitCoop.PvpArena." + arena.PictureResource);
        if (stream == null)
        {
            Log.Warn("[PvP arena] missing embedded picture " + arena.PictureResource);
            return null;
        }
        // The buffer takes the whole stream length at once.
        var bytes = new byte[stream.Length];
        var read = 0;
        // Stream.Read may return fewer bytes than asked for, so reading loops; it stops early at
        // the end of the stream.
        while (read < bytes.Length)
        {
            var n = stream.Read(bytes, read, bytes.Length - read);
            if (n <= 0) break;
            read += n;
        }
        // A 2x2 texture that LoadImage resizes to the decoded image. Passing true as the last
        // LoadImage argument drops the CPU copy after upload.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = arena.MenuPicture };
        // A failed decode returns null without caching, so the next call tries again.
        if (!ImageConversion.LoadImage(texture, bytes, true)) return null;
        UnityEngine.Object.DontDestroyOnLoad(texture);
        // The sprite covers the whole texture, with its pivot in the centre and 100 pixels per
        // unit.
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = arena.MenuPicture;
        UnityEngine.Object.DontDestroyOnLoad(sprite);
        return _pictures[arena.MenuPicture] = sprite;
    }

    /// <summary>
    /// Build the arena for the level the local player is on. No-op unless the level has
    /// an arena, the arena is enabled, and it is not already built.
    /// </summary>
    public static bool EnsureBuilt()
    {
        // Returns false when disabled, when the level has no arena, or when building fails.
        if (!Enabled) return false;
        var arena = PvpArenaRules.ByLevel(GameState.CurrentLevelId);
        if (arena == null) return false;
        // The same arena is already standing, so nothing is built again.
        if (IsBuilt && _arena == arena) return true;
        // Any exception is counted and kept in LastError, and Tidy removes whatever part was
        // built.
        try { Build(arena); Builds++; return true; }
        catch (Exception ex) { BuildFailures++; LastError = ex.Message; Log.Error("[PvP arena] " + arena.Key + " could not be built", ex); Tidy(); return false; }
    }

    /// <summary>
    /// Returns the first live active rest point with this transfer ID, or null.
    /// </summary>
    private static Transfer FindRest(int id)
    {
        var all = Transfer.ActiveTransfers;
        if (all != null)
            foreach (var t in all)
                if (t != null && t.TransferID == id && t.Alive()) return t;
        return null;
    }

    /// <summary>
    /// The level's own rest point, or else any loaded rest point of the level that is
    /// not an arena's.
    /// </summary>
    private static Transfer FindSource(PvpArenaRules.Arena arena)
    {
        var rest = FindRest(arena.SourceTransferId);
        if (rest != null) return rest;
        var all = Transfer.ActiveTransfers;
        // A rest point qualifies when its table entry names the arena's level; arena rest points
        // are excluded so an arena is never copied from another arena.
        if (all != null)
            foreach (var t in all)
                if (t != null && t.Alive() && !PvpArenaRules.IsArenaTransfer(t.TransferID) &&
                    GlobalConfig.ConfigData?.GetTransferByID(t.TransferID, null)?.LevelID == arena.LevelId)
                    return t;
        return null;
    }

    /// <summary>
    /// Paths of each copied piece, marked "whole" or "alone", filled by Copy and cleared by
    /// CutArea.
    /// </summary>
    public static List<string> Pieces = new();

    private static void Build(PvpArenaRules.Arena arena)
    {
        // Tidy runs first, so a previous arena's objects and caches are gone before new ones are
        // made.
        Tidy();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var sourceRest = FindSource(arena);
        if (sourceRest == null) throw new InvalidOperationException("no rest point of the level to copy is loaded");
        // The rest point's parent is copied whole, so the pedestal and spawn marker come along
        // with it.
        var tree = sourceRest.transform.parent;
        if (tree == null) throw new InvalidOperationException("the level's rest point has no tree");

        _arena = arena;
        _root = new GameObject("CoopPvpArena");
        // The root joins the source rest point's scene, so it is unloaded together with that
        // scene.
        SceneManager.MoveGameObjectToScene(_root, sourceRest.gameObject.scene);
        // CutArea runs first because it throws when nothing was copied, before any other work is
        // done. KeepVisible runs after every renderer exists, and SyncTransforms makes physics see
        // the new colliders where they now are.
        CutArea(arena);
        AddBoxes(arena);
        AddProps(arena, arena.Props);
        AddLamps(arena, arena.Lamps);
        BuildAir(arena);
        AddWalls(arena);
        KeepVisible();
        Physics.SyncTransforms();

        // Adds a state of 1 for the arena's interactive ID unless the manager already has one.
        var states = InteractiveManager.Instance?.StateDic;
        if (states != null && !states.ContainsKey(arena.InteractiveId))
            states[arena.InteractiveId] = new ArchiveDef.InteractiveStateModel { ID = arena.InteractiveId, State = 1 };

        // The tree is copied under an inactive holder, so its components stay inactive while the
        // copy still carries the source's IDs.
        var holder = new GameObject("CoopPvpArenaHolder");
        holder.SetActive(false);
        try
        {
            var copy = UnityEngine.Object.Instantiate(tree.gameObject, holder.transform);
            copy.name = "CoopPvpArenaRest";

            var model = copy.GetComponentInChildren<Transfer>(true);
            if (model == null) throw new InvalidOperationException("the copied tree has no rest point");
            model.TransferID = arena.TransferId;
            model.SetInteractiveID(arena.InteractiveId);

            // The copy is turned first and then moved so that its spawn marker, or the rest point
            // itself, lands on the lifted target. Example: marker at (10, 0, 5) and target (12, 3,
            // 5) give a shift of (2, 3, 0).
            copy.transform.rotation = Quaternion.Euler(0f, arena.RestTurn, 0f);
            var target = new Vector3(arena.RestX, arena.RestY + arena.Lift, arena.RestZ);
            _spawn = null;
            foreach (var t in copy.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name == SpawnName) { _spawn = t; break; }
            copy.transform.position += target - (_spawn != null ? _spawn.position : model.transform.position);
            foreach (var t in copy.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name == PedestalName) t.gameObject.SetActive(true);
            // The world position is kept, and moving the copy under the active root activates it.
            copy.transform.SetParent(_root.transform, true);
            _rest = model;
        }
        finally { UnityEngine.Object.Destroy(holder); }

        // Counted only for the log; the arena is kept whatever the count.
        Clashes = CountClashes(arena);
        Log.Info($"[PvP arena] {arena.Key} built in {sw.ElapsedMilliseconds} ms: {Copied} pieces copied ({Partial} cut at the edge), {Renderers} renderers, {Colliders} colliders, groups switched on {GroupsOn}, streaming removed {Streaming}, breakables fixed {Breakables}, " +
                 $"floors added {FloorsAdded} (failed {FloorsFailed}, {FloorMs} ms), stripped {Stripped}, " +
                 $"boxes {BoxesBuilt} ({BoxLooks}), props {PropsPlaced} of {arena.Props.Length} ({CapsMade} capped), lamps {LampsLit}, air: {AirState}; level meshes in its space {Clashes}");
    }

    /// <summary>Places the arena's props from meshes the level already has loaded.</summary>
    private static void AddProps(PvpArenaRules.Arena arena, PvpArenaRules.Prop[] props)
    {
        // Counters are reset even when there are no props, so the log never shows an old build's
        // numbers.
        PropsPlaced = 0;
        CapsMade = 0;
        if (props.Length == 0) return;
        // Each wanted mesh name is collected once, then all loaded MeshFilters, inactive ones
        // included, are scanned. The first filter whose renderer has materials provides the mesh
        // and materials for that name.
        var wanted = new HashSet<string>();
        foreach (var p in props) wanted.Add(p.Mesh);
        var found = new Dictionary<string, (Mesh mesh, Material[] materials)>();
        foreach (var obj in Il2CppUtil.Each<UnityEngine.Object>(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<MeshFilter>(), true)))
        {
            var filter = obj.TryCast<MeshFilter>();
            var mesh = filter?.sharedMesh;
            if (mesh == null || !wanted.Contains(mesh.name) || found.ContainsKey(mesh.name)) continue;
            var renderer = filter.GetComponent<MeshRenderer>();
            if (renderer == null || renderer.sharedMaterials == null || renderer.sharedMaterials.Length == 0) continue;
            found[mesh.name] = (mesh, (Material[])renderer.sharedMaterials);
        }
        foreach (var prop in props)
        {
            // A prop whose mesh is not loaded is left out with a warning, and the rest are still
            // placed.
            if (!found.TryGetValue(prop.Mesh, out var source))
            {
                Log.Warn($"[PvP arena] {arena.Key}: {prop.Mesh} is not loaded; left out");
                continue;
            }
            var go = new GameObject("CoopProp_" + prop.Mesh);
            go.transform.SetParent(_root.transform, false);
            go.transform.rotation = Quaternion.Euler(0f, prop.Turn, 0f);
            go.transform.localScale = Vector3.one * prop.Scale;
            var bounds = source.mesh.bounds;
            // The foot is the bottom centre of the mesh bounds, turned and scaled. Subtracting it
            // puts that point on the prop's position. Example: bounds centre y 1, min y -0.5,
            // scale 2, no turn: foot (0, -1, 0), so the object sits at Y + Lift + 1.
            var foot = go.transform.rotation * new Vector3(bounds.center.x, bounds.min.y, bounds.center.z) * prop.Scale;
            go.transform.position = new Vector3(prop.X, prop.Y + arena.Lift, prop.Z) - foot;
            go.AddComponent<MeshFilter>().sharedMesh = source.mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = source.materials;
            if (prop.Cap)
            {
                // The lid shares the prop's transform, so it is turned and scaled with it.
                var cap = Cap(source.mesh);
                if (cap != null)
                {
                    var lid = new GameObject("CoopPropCap");
                    lid.transform.SetParent(go.transform, false);
                    lid.AddComponent<MeshFilter>().sharedMesh = cap;
                    // The lid always takes the first of the prop's materials.
                    lid.AddComponent<MeshRenderer>().sharedMaterial = source.materials[0];
                    CapsMade++;
                }
            }
            if (prop.Solid > 0f)
            {
                // A box covering 90% of the mesh height from its bottom, with its centre at 45%
                // up. Solid scales the footprint: Solid 0.8 on a 2 m wide mesh gives 1.6 m.
                var body = new GameObject("CoopPropBody") { layer = 17 };
                body.transform.SetParent(go.transform, false);
                var box = body.AddComponent<BoxCollider>();
                box.center = new Vector3(bounds.center.x, bounds.min.y + bounds.size.y * 0.45f, bounds.center.z);
                box.size = new Vector3(bounds.size.x * prop.Solid, bounds.size.y * 0.9f, bounds.size.z * prop.Solid);
            }
            PropsPlaced++;
        }
    }

    private static Mesh Cap(Mesh source)
    {
        // Lids are cached per native mesh, so several props of one mesh share a single lid.
        var key = ((Il2CppObjectBase)source).Pointer;
        if (_caps.TryGetValue(key, out var made)) return made;
        Mesh built = null;
        try
        {
            // MeshReadback gives a mesh whose vertices and triangles can be read here, cached in
            // _shapes, or null with a reason.
            var shape = MeshReadback.Shape(source, _shapes, out var why);
            if (shape == null) { Log.Warn("[PvP arena] no lid for " + source.name + ": " + why); return null; }
            var verts = shape.vertices;
            // Vertices are flattened into x, y, z triples for TopCap. The tolerance is 2% of the
            // mesh height, so a 5 m tall mesh gives 0.1.
            var xyz = new float[verts.Length * 3];
            for (var i = 0; i < verts.Length; i++) { xyz[3 * i] = verts[i].x; xyz[3 * i + 1] = verts[i].y; xyz[3 * i + 2] = verts[i].z; }
            var cap = PvpArenaRules.TopCap(xyz, shape.triangles, source.bounds.size.y * 0.02f);
            if (cap.Length == 0) { Log.Warn("[PvP arena] no open top on " + source.name); }
            else
            {
                // UVs are the world XZ over four.
                var n = cap.Length / 3;
                var vs = new Vector3[n]; var uv = new Vector2[n]; var tri = new int[n];
                for (var i = 0; i < n; i++)
                {
                    vs[i] = new Vector3(cap[3 * i], cap[3 * i + 1], cap[3 * i + 2]);
                    uv[i] = new Vector2(vs[i].x / 4f, vs[i].z / 4f);
                    tri[i] = i;
                }
                built = new Mesh { name = source.name + "_CoopCap" };
                built.vertices = vs; built.uv = uv; built.triangles = tri;
                built.RecalculateNormals(); built.RecalculateTangents(); built.RecalculateBounds();
            }
        }
        catch (Exception ex) { Log.Warn("[PvP arena] no lid for " + source.name + ": " + ex.Message); }
        // A failure also stores null, so the same mesh is not tried again.
        _caps[key] = built;
        return built;
    }

    private static void AddBoxes(PvpArenaRules.Arena arena)
    {
        BoxesBuilt = 0;
        // With no boxes, the material search is skipped entirely.
        if (arena.Boxes.Length == 0) { BoxLooks = ""; return; }
        var top = PickMaterial(arena.TopMaterials);
        // Missing materials fall back in a chain: sides use the top's material, and walls use the
        // sides'.
        var side = PickMaterial(arena.SideMaterials) ?? top;
        var wall = PickMaterial(arena.WallMaterials) ?? side;
        BoxLooks = $"top {NameOf(top)}, side {NameOf(side)}, wall {NameOf(wall)}";
        // One material per source material and texture scale.
        var made = new Dictionary<string, Material>();
        foreach (var b in arena.Boxes)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "CoopBox_" + b.Name;
            go.layer = 17;
            go.transform.SetParent(_root.transform, false);
            go.transform.position = new Vector3(b.X, b.Y + arena.Lift, b.Z);
            go.transform.rotation = Quaternion.Euler(b.Tilt, b.Turn, 0f);
            go.transform.localScale = new Vector3(b.Width, b.Height, b.Depth);
            // Every box counts, including ramps and pieces left without a material.
            BoxesBuilt++;
            var renderer = go.GetComponent<Renderer>();
            // Ramps keep their cube collider but are not drawn, giving invisible slopes.
            if (b.Kind == PvpArenaRules.Piece.Ramp)
            {
                renderer.enabled = false;
                continue;
            }
            // Steps are drawn but cannot be stood on, because their collider is switched off.
            if (b.Kind == PvpArenaRules.Piece.Step)
            {
                go.GetComponent<Collider>().enabled = false;
            }
            // Top pieces take the top material, walls the wall material, and every other kind the
            // side material.
            var source = b.Kind == PvpArenaRules.Piece.Top ? top : b.Kind == PvpArenaRules.Piece.Wall ? wall : side;
            if (source == null) continue;
            var reach = Math.Max(b.Width, b.Depth);
            // Tiles per box, never below one. Example: a top 12 by 6 with TopTile 4 gives (3,
            // 1.5). A side 12 wide and 2 high with SideTile 4 gives (3, 0.5), which is raised to
            // (3, 1).
            var scale = b.Kind == PvpArenaRules.Piece.Top
                ? new Vector2(Math.Max(1f, b.Width / arena.TopTile), Math.Max(1f, b.Depth / arena.TopTile))
                : new Vector2(Math.Max(1f, reach / arena.SideTile), Math.Max(1f, b.Height / arena.SideTile));
            // Scales are rounded to two decimals, so boxes of nearly equal size share one material
            // copy.
            var key = source.name + "|" + scale.x.ToString("F2") + "|" + scale.y.ToString("F2");
            if (!made.TryGetValue(key, out var material))
            {
                // A copy is made so that changing its scale leaves the level's own material alone.
                // Each copy is kept for Tidy to destroy.
                material = new Material(source);
                material.mainTextureScale = scale;
                // HDRP's Lit shader reads _BaseColorMap, so its scale is set as well as the main
                // texture scale.
                if (material.HasProperty("_BaseColorMap")) material.SetTextureScale("_BaseColorMap", scale);
                made[key] = material;
                _boxMaterials.Add(material);
            }
            renderer.sharedMaterial = material;
        }
    }

    private static string NameOf(Material m) => m == null ? "none" : m.name;

    /// <summary>
    /// The loaded material that comes first in the list.
    /// </summary>
    private static Material PickMaterial(string[] names)
    {
        // An empty list returns null, so the fallback chain in AddBoxes takes over.
        if (names.Length == 0) return null;
        Material best = null;
        var bestRank = int.MaxValue;
        // Keeps the match with the lowest index in the list and stops early on the first name.
        // Example: names [a, b] with b found before a still returns a.
        foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (m == null) continue;
            var rank = Array.IndexOf(names, m.name);
            if (rank < 0 || rank >= bestRank) continue;
            best = m; bestRank = rank;
            if (rank == 0) break;
        }
        return best;
    }

    /// <summary>
    /// The arena's air: a local fog volume copied from the level's own, a local height
    /// fog override copied from the level's global height fog, and copies of the
    /// level's mist at the arena's heights.
    /// </summary>
    private static void BuildAir(PvpArenaRules.Arena arena)
    {
        // AirOverride, when set, replaces the arena's own air. With neither set, the level's air
        // is left alone.
        var air = AirOverride ?? arena.Air;
        if (air == null) { AirState = "level's"; return; }
        var notes = new List<string>();
        // Floor and top are the arena's heights after the lift. The size grows by Margin on each
        // side: MinX 0, MaxX 40 and Margin 5 give a width of 50.
        var floor = arena.MinY + arena.Lift;
        var top = arena.MaxY + arena.Lift;
        var centre = new Vector3((arena.MinX + arena.MaxX) / 2f, (floor + top) / 2f, (arena.MinZ + arena.MaxZ) / 2f);
        var size = new Vector3(arena.MaxX - arena.MinX + 2 * arena.Margin, top - floor + 2 * arena.Margin, arena.MaxZ - arena.MinZ + 2 * arena.Margin);
        try
        {
            Volume source = null, global = null;
            foreach (var volume in UnityEngine.Object.FindObjectsOfType<Volume>())
            {
                if (volume == null || volume.sharedProfile == null) continue;
                // The arena's own volumes are skipped, so a rebuild does not copy them. Old
                // volumes still exist at this point, because Destroy only takes effect after the
                // current frame.
                if (volume.transform.IsChildOf(_root.transform)) continue;
                var hasFog = false;
                var components = volume.sharedProfile.components;
                foreach (var component in components)
                    if (component != null && component.TryCast<Fog>() != null) hasFog = true;
                if (!hasFog) continue;
                // The volume named in ProfileFrom is preferred; otherwise the first global volume
                // with fog is used.
                if (volume.name == air.ProfileFrom) source = volume;
                if (volume.isGlobal && global == null) global = volume;
            }
            source ??= global;
            if (source == null) { notes.Add("no level fog"); }
            else
            {
                var holder = new GameObject("CoopAir") { layer = source.gameObject.layer };
                holder.transform.SetParent(_root.transform, false);
                holder.transform.position = centre;
                var box = holder.AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.size = size;
                var volume = holder.AddComponent<Volume>();
                volume.isGlobal = false;
                // Ten above the higher of the two priorities, so inside its box this volume wins
                // over the level's.
                volume.priority = Math.Max(source.priority, global != null ? global.priority : 0) + 10f;
                volume.blendDistance = 10f;
                // The profile and each of its components are cloned, so the edits below never
                // touch the level's profile. The clones are kept in _airParts to be destroyed
                // later.
                var profile = UnityEngine.Object.Instantiate(source.sharedProfile);
                _airParts.Add(profile);
                var components = profile.components;
                for (var i = 0; i < components.Count; i++)
                {
                    if (components[i] == null) continue;
                    var component = UnityEngine.Object.Instantiate(components[i]);
                    components[i] = component;
                    _airParts.Add(component);
                    var fog = component.TryCast<Fog>();
                    if (fog == null) continue;
                    // Each parameter is also marked as overridden so that the volume applies it.
                    fog.enabled.value = true; fog.enabled.overrideState = true;
                    fog.meanFreePath.value = air.MeanFreePath; fog.meanFreePath.overrideState = true;
                    fog.albedo.value = new Color(air.R, air.G, air.B); fog.albedo.overrideState = true;
                    // The fog starts at the arena's top and reaches 200 above it.
                    fog.baseHeight.value = top; fog.baseHeight.overrideState = true;
                    fog.maximumHeight.value = top + 200f; fog.maximumHeight.overrideState = true;
                }
                volume.sharedProfile = profile;
                notes.Add($"fog {air.MeanFreePath} m from {source.name}");
            }
        }
        catch (Exception ex) { notes.Add("fog failed: " + ex.Message); }

        try
        {
            // The level's global height fog is the template for every setting not chosen by the
            // arena.
            var found = UnityEngine.Object.FindObjectOfType<global::AtmosphericHeightFog.HeightFogGlobal>();
            // A HeightFog of zero or less means no height fog for this arena.
            if (found == null || air.HeightFog <= 0) { notes.Add("no height fog"); }
            else
            {
                var holder = new GameObject("CoopHeightFog");
                holder.SetActive(false); // its OnEnable must see the data already in place
                // Take the layer of the level's own override, if there is one.
                var from = UnityEngine.Object.FindObjectOfType<global::AtmosphericHeightFog.HeightFogOverride>();
                holder.layer = from != null ? from.gameObject.layer : 2;
                holder.transform.SetParent(_root.transform, false);
                holder.transform.position = centre;
                var box = holder.AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.size = size;
                var over = holder.AddComponent<global::AtmosphericHeightFog.HeightFogOverride>();
                over.fogMode = global::AtmosphericHeightFog.FogMode.UseScriptSettings;
                over.fogAxisMode = found.fogAxisMode;
                over.fogLayersMode = found.fogLayersMode;
                over.fogCameraMode = found.fogCameraMode;
                over.fogColorDuo = found.fogColorDuo;
                over.fogDistanceStart = found.fogDistanceStart;
                over.fogDistanceEnd = found.fogDistanceEnd;
                over.fogDistanceFalloff = found.fogDistanceFalloff;
                over.farDistanceHeight = found.farDistanceHeight;
                over.farDistanceOffset = found.farDistanceOffset;
                over.skyboxFogIntensity = found.skyboxFogIntensity;
                over.skyboxFogHeight = found.skyboxFogHeight;
                over.skyboxFogFalloff = found.skyboxFogFalloff;
                over.skyboxFogOffset = found.skyboxFogOffset;
                over.skyboxFogBottom = found.skyboxFogBottom;
                over.skyboxFogFill = found.skyboxFogFill;
                over.directionalIntensity = found.directionalIntensity;
                over.directionalFalloff = found.directionalFalloff;
                over.directionalColor = found.directionalColor;
                over.noiseIntensity = found.noiseIntensity;
                over.noiseMin = found.noiseMin;
                over.noiseMax = found.noiseMax;
                over.noiseScale = found.noiseScale;
                over.noiseSpeed = found.noiseSpeed;
                over.noiseDistanceEnd = found.noiseDistanceEnd;
                over.jitterIntensity = found.jitterIntensity;
                // The override covers heights from 20 below the arena's floor to 40 above its top.
                over.fogHeightStart = floor - 20f;
                over.fogHeightEnd = top + 40f;
                over.fogHeightFalloff = found.fogHeightFalloff;
                var fogColor = new Color(air.HeightR, air.HeightG, air.HeightB, 1f);
                over.fogColorStart = fogColor; over.fogColorEnd = fogColor;
                over.fogIntensity = air.HeightFog;
                over.volumeDistanceFade = 10f;
                // The trigger box is handed over as the override's volume.
                over.volumeCollider = box;
                over.globalFog = found;
                // Falls back to the main camera when the global fog has none.
                over.mainCamera = found.mainCamera != null ? found.mainCamera : Camera.main;
                over.mainDirectional = found.mainDirectional;
                holder.SetActive(true);
                notes.Add(over.mainCamera != null ? $"height fog {air.HeightFog}" : "height fog without a camera");
            }
        }
        catch (Exception ex) { notes.Add("height fog failed: " + ex.Message); }

        try
        {
            // An empty MistFrom means no mist.
            var mist = string.IsNullOrEmpty(air.MistFrom) ? null : FindInScenes(air.MistFrom);
            if (mist == null) { notes.Add("no mist"); }
            else
            {
                var done = 0;
                // Each listed height gives one copy of the level's mist, at the mist's own x and z
                // and at that height above the floor.
                foreach (var height in air.MistHeights)
                {
                    var copy = UnityEngine.Object.Instantiate(mist.gameObject, _root.transform, true);
                    copy.name = "CoopMist";
                    copy.transform.position = new Vector3(mist.position.x, floor + height, mist.position.z);
                    // The copy takes the mist's world scale times MistScale. Hierarchy scaling
                    // makes the particles follow that scale, and Clear with Play restarts them at
                    // the new place.
                    copy.transform.localScale = mist.lossyScale * air.MistScale;
                    foreach (var particle in copy.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        if (particle == null) continue;
                        var m = particle.main;
                        m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        particle.Clear(true);
                        particle.Play(true);
                    }
                    done++;
                }
                notes.Add($"mist x{air.MistScale} in {done} layer(s)");
            }
        }
        catch (Exception ex) { notes.Add("mist failed: " + ex.Message); }

        // AirState collects one note per part, including the failures.
        AirState = string.Join(", ", notes);
    }

    /// <summary>
    /// Rebuild the fog, height fog and mist of the built arena in place. No-op when
    /// nothing is built here.
    /// </summary>
    public static string RebuildAir()
    {
        // Only direct children of the root with the three air names are removed.
        if (!IsBuilt) return "no arena built here";
        foreach (var t in _root.GetComponentsInChildren<Transform>(true))
        {
            if (t == null || t.parent != _root.transform) continue;
            if (t.name == "CoopAir" || t.name == "CoopHeightFog" || t.name == "CoopMist")
                UnityEngine.Object.Destroy(t.gameObject);
        }
        // Destroy only takes effect after the frame, so the old air is still present when BuildAir
        // runs; BuildAir skips volumes under the root for that reason.
        DropAirParts();
        BuildAir(_arena);
        return "air: " + AirState;
    }

    /// <summary>
    /// Destroys the cloned profiles and fog components made by BuildAir.
    /// </summary>
    private static void DropAirParts()
    {
        foreach (var p in _airParts) if (p != null) UnityEngine.Object.Destroy(p);
        _airParts.Clear();
    }

    /// <summary>Point lights of the arena, their intensity in lumen.</summary>
    private static void AddLamps(PvpArenaRules.Arena arena, PvpArenaRules.Lamp[] lamps)
    {
        // Each lamp is placed at its point raised by the arena's Lift.
        LampsLit = 0;
        foreach (var l in lamps)
        {
            var go = new GameObject("CoopLamp");
            go.transform.SetParent(_root.transform, false);
            go.transform.position = new Vector3(l.X, l.Y + arena.Lift, l.Z);
            var light = go.AddHDLight(HDLightTypeAndShape.Point);
            light.SetColor(new Color(l.R, l.G, l.B), -1f);
            light.SetIntensity(l.Lumen, LightUnit.Lumen);
            light.SetRange(l.Range);
            LampsLit++;
        }
    }

    /// <summary>
    /// The arena's box, grown by <see cref="PvpArenaRules.Arena.Margin"/> on every side.
    /// </summary>
    private static Bounds ViewBox(PvpArenaRules.Arena a)
    {
        // Not lifted; callers that need the lifted box move it themselves.
        var b = new Bounds();
        b.SetMinMax(new Vector3(a.MinX - a.Margin, a.MinY - a.Margin, a.MinZ - a.Margin),
                    new Vector3(a.MaxX + a.Margin, a.MaxY + a.Margin, a.MaxZ + a.Margin));
        return b;
    }

    // ---- copying the level's area -------------------------------------

    private static void CutArea(PvpArenaRules.Arena arena)
    {
        // The counters are reset here, so Build's log reports only this build.
        Copied = Partial = Renderers = Colliders = GroupsOn = Breakables = Streaming = FloorsAdded = FloorsFailed = Stripped = 0;
        FloorMs = 0;
        Pieces?.Clear();
        var box = ViewBox(arena);
        var lift = new Vector3(0f, arena.Lift, 0f);
        // Names in Skip drop their whole subtree from copying; the source roots themselves are
        // never skipped.
        var skip = new HashSet<string>(arena.Skip ?? Array.Empty<string>());
        // Group members must be noted before cutting, so that Streamed can tell them from objects
        // the level switched off.
        NoteStreaming();
        _staging = new GameObject("CoopPvpArenaStaging");
        _staging.SetActive(false);
        _staging.transform.SetParent(_root.transform, false);
        var sources = 0;
        // Each source path is measured once and then cut. Paths that are not loaded are skipped.
        foreach (var path in arena.Sources)
        {
            var source = FindInScenes(path);
            if (source == null) continue;
            sources++;
            var bounds = new Dictionary<IntPtr, Bounds?>();
            Measure(source, bounds);
            Cut(source, true, box, lift, skip, bounds);
        }
        // The exception reaches EnsureBuilt, which counts the failure and calls Tidy.
        if (sources == 0 || Copied == 0) throw new InvalidOperationException("nothing of the level was found to copy");
        // Prepare runs only after every piece is copied, so the floor raycasts in AddFloors also
        // see the colliders of the other copies.
        foreach (var copy in _copies)
            if (copy != null) Prepare(copy);
        _copies.Clear();
        _streamed.Clear();
        // The copies already left the staging object in Copy, so only the empty staging object is
        // destroyed.
        UnityEngine.Object.Destroy(_staging);
        _staging = null;
    }

    /// <summary>Removes water and behaviour trees from a copy.</summary>
    private static void Strip(GameObject copy)
    {
        // DestroyImmediate removes things at once, so the checks that follow already see them
        // gone.
        foreach (var component in copy.GetComponentsInChildren<Component>(true))
        {
            if (component == null) continue;
            var type = component.GetIl2CppType().Name;
            if (type == "WaterSystem")
            {
                // Water removes its whole object, not just the component.
                UnityEngine.Object.DestroyImmediate(component.gameObject);
                Stripped++;
            }
            else if (type == "BehaviorTree")
            {
                UnityEngine.Object.DestroyImmediate(component);
                Stripped++;
            }
        }
        // The copy itself may have carried the water and is then already gone.
        if (!copy.Alive()) return;
        foreach (var t in copy.GetComponentsInChildren<Transform>(true))
        {
            // Objects whose names start with "KWS_" are removed as well.
            if (t != null && t.name.StartsWith("KWS_"))
            {
                UnityEngine.Object.DestroyImmediate(t.gameObject);
                Stripped++;
            }
        }
    }

    /// <summary>
    /// Native pointers of the roots, renderers and lights listed by the level's RendererGroups.
    /// </summary>
    private static readonly HashSet<IntPtr> _streamed = new();

    /// <summary>
    /// True for streaming group names, for objects noted by NoteStreaming, and for HLOD detail.
    /// </summary>
    private static bool Streamed(GameObject go)
        => PvpArenaRules.IsStreamingGroup(go.name) || _streamed.Contains(go.Pointer) || HlodDetail(go.transform);

    /// <summary>
    /// Whether the object is detail under an HLOD tree.
    /// </summary>
    private static bool HlodDetail(Transform t)
    {
        // Looks three levels up, skipping one "ChangeMeshRenderShadow" parent. Example:
        // HLOD/X/Y/mesh has Y as parent and HLOD as the parent's grandparent, so it counts.
        var parent = t.parent;
        if (parent != null && parent.name == "ChangeMeshRenderShadow") parent = parent.parent;
        return parent?.parent?.parent != null && parent.parent.parent.name == "HLOD";
    }

    /// <summary>
    /// Notes the roots, renderers and lights that the level's renderer groups switch on
    /// and off.
    /// </summary>
    private static void NoteStreaming()
    {
        // Refilled for each build from all RendererGroups, inactive ones included.
        _streamed.Clear();
        foreach (var comp in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<RendererGroup>(), true))
        {
            var group = comp.TryCast<RendererGroup>();
            if (group == null) continue;
            if (group.Root != null) _streamed.Add(group.Root.gameObject.Pointer);
            var models = group.Renderers;
            if (models != null) foreach (var r in models) if (r != null) _streamed.Add(r.Pointer);
            var lights = group.Lights;
            if (lights != null) foreach (var l in lights) if (l != null) _streamed.Add(l.Pointer);
        }
    }

    /// <summary>A loaded object by "root/child/..." path.</summary>
    private static Transform FindInScenes(string path)
    {
        // The first part of the path names a scene root. Every loaded root with that name is tried
        // in scene order, and Transform.Find resolves the rest of the path.
        var slash = path.IndexOf('/');
        var rootName = slash < 0 ? path : path.Substring(0, slash);
        for (var i = 0; i < SceneManager.sceneCount; i++)
        {
            var scene = SceneManager.GetSceneAt(i);
            if (!scene.isLoaded) continue;
            foreach (var go in scene.GetRootGameObjects())
            {
                if (go == null || go.name != rootName) continue;
                if (slash < 0) return go.transform;
                var found = go.transform.Find(path.Substring(slash + 1));
                if (found != null) return found;
            }
        }
        return null;
    }

    /// <summary>The world bounds of everything under a transform, noted for each transform.</summary>
    private static Bounds? Measure(Transform t, Dictionary<IntPtr, Bounds?> into)
    {
        // Stays null for a transform with nothing measurable under it.
        Bounds? result = null;
        void Add(Bounds x)
        {
            if (!result.HasValue) { result = x; return; }
            var grown = result.Value;
            grown.Encapsulate(x);
            result = grown;
        }
        var m = t.localToWorldMatrix;
        var filter = t.GetComponent<MeshFilter>();
        if (filter != null && filter.sharedMesh != null) Add(Transformed(filter.sharedMesh.bounds, m));
        var skinned = t.GetComponent<SkinnedMeshRenderer>();
        if (skinned != null && skinned.sharedMesh != null) Add(Transformed(skinned.sharedMesh.bounds, m));
        foreach (var collider in t.GetComponents<Collider>())
        {
            if (collider == null) continue;
            var box = collider.TryCast<BoxCollider>();
            if (box != null)
            {
                Add(Transformed(new Bounds(box.center, box.size), m));
                continue;
            }
            var meshCollider = collider.TryCast<MeshCollider>();
            if (meshCollider != null && meshCollider.sharedMesh != null) Add(Transformed(meshCollider.sharedMesh.bounds, m));
            else Add(new Bounds(t.position, Vector3.one));
        }
        // Lights and particle systems also count as a 1 m cube, so they can be cut even without a
        // mesh.
        if (t.GetComponent<Light>() != null || t.GetComponent<ParticleSystem>() != null)
            Add(new Bounds(t.position, Vector3.one));
        for (var i = 0; i < t.childCount; i++)
        {
            // Children are measured first and folded in, so each entry covers its whole subtree.
            var child = Measure(t.GetChild(i), into);
            if (child.HasValue) Add(child.Value);
        }
        into[t.Pointer] = result;
        return result;
    }

    /// <summary>
    /// Transforms all eight corners of the local box and encloses them, which stays correct under
    /// rotation. It starts as a zero-size box at the moved centre.
    /// </summary>
    private static Bounds Transformed(Bounds local, Matrix4x4 m)
    {
        var c = local.center;
        var e = local.extents;
        var result = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
        for (var i = 0; i < 8; i++)
            result.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
        return result;
    }

    /// <summary>
    /// Both corners inside the outer box means the whole inner box is inside.
    /// </summary>
    private static bool Within(Bounds inner, Bounds outer) => outer.Contains(inner.min) && outer.Contains(inner.max);

    /// <summary>
    /// Copies what lies wholly in the box whole, and what only touches it on its own
    /// parts without its children, then looks further down.
    /// </summary>
    private static void Cut(Transform t, bool isSource, Bounds box, Vector3 lift, HashSet<string> skip, Dictionary<IntPtr, Bounds?> bounds)
    {
        // The source root itself is never skipped or copied; only its descendants are.
        if (!isSource)
        {
            // Inactive objects are left out unless a streaming group switches them, since those
            // may be just temporarily off.
            if (!t.gameObject.activeSelf && !Streamed(t.gameObject)) return;
            if (skip.Contains(t.name)) return;
        }
        // A subtree whose bounds miss the box is skipped whole.
        if (!bounds.TryGetValue(t.Pointer, out var measured) || !measured.HasValue || !measured.Value.Intersects(box)) return;
        // Wholly inside: copied with its children and not searched further.
        if (!isSource && Within(measured.Value, box))
        {
            Copy(t, lift, false);
            return;
        }
        // Only touching: its own parts are copied without children, and the search goes on into
        // the children. Example: a wall crossing the edge is copied alone, while its ornaments
        // inside the box are copied whole one level down.
        if (!isSource && OwnPartsTouch(t, box))
        {
            Copy(t, lift, true);
            Partial++;
        }
        for (var i = 0; i < t.childCount; i++)
            Cut(t.GetChild(i), false, box, lift, skip, bounds);
    }

    /// <summary>
    /// Checks the object's own mesh and colliders, not its children.
    /// </summary>
    private static bool OwnPartsTouch(Transform t, Bounds box)
    {
        var m = t.localToWorldMatrix;
        var filter = t.GetComponent<MeshFilter>();
        if (filter != null && filter.sharedMesh != null)
        {
            var b = Transformed(filter.sharedMesh.bounds, m);
            // A mesh more than 600 wide in x or z rules the object out, even if its colliders
            // touch the box.
            if (b.size.x > 600f || b.size.z > 600f) return false;
            if (b.Intersects(box)) return true;
        }
        foreach (var collider in t.GetComponents<Collider>())
        {
            var boxCollider = collider?.TryCast<BoxCollider>();
            if (boxCollider != null && Transformed(new Bounds(boxCollider.center, boxCollider.size), m).Intersects(box)) return true;
            var meshCollider = collider?.TryCast<MeshCollider>();
            if (meshCollider != null && meshCollider.sharedMesh != null && Transformed(meshCollider.sharedMesh.bounds, m).Intersects(box)) return true;
        }
        // Lights and particle systems count only when their position is inside the box.
        if (t.GetComponent<Light>() != null || t.GetComponent<ParticleSystem>() != null)
            return box.Contains(t.position);
        return false;
    }

    private static void Copy(Transform t, Vector3 lift, bool alone)
    {
        // The copy is made under the inactive staging object, at the source's world position
        // raised by the lift.
        var copy = UnityEngine.Object.Instantiate(t.gameObject, t.position + lift, t.rotation, _staging.transform);
        // Staging and root sit at the origin with unit scale, so using the world scale as local
        // scale keeps the world size.
        copy.transform.localScale = t.lossyScale;
        copy.name = t.name;
        if (alone)
        {
            // For a piece copied alone, its children are removed backwards so the indices stay
            // valid.
            for (var i = copy.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(copy.transform.GetChild(i).gameObject);
        }
        else
        {
            var from = t.GetComponentsInChildren<Transform>(true);
            var to = copy.GetComponentsInChildren<Transform>(true);
            // Source and copy have the same tree, so their transforms pair up by index. Index 0 is
            // the root itself and is skipped.
            for (var i = 1; i < from.Length && i < to.Length; i++)
            {
                if (!to[i].gameObject.activeSelf && Streamed(from[i].gameObject))
                {
                    to[i].gameObject.SetActive(true);
                    GroupsOn++;
                }
            }
        }
        // Renderers and lights pair up by index too. Those that streaming had switched off in the
        // level are switched back on in the copy.
        var sourceRenderers = alone ? t.GetComponents<Renderer>() : t.GetComponentsInChildren<Renderer>(true);
        var copyRenderers = alone ? copy.GetComponents<Renderer>() : copy.GetComponentsInChildren<Renderer>(true);
        for (var i = 0; i < sourceRenderers.Length && i < copyRenderers.Length; i++)
            if (!copyRenderers[i].enabled && _streamed.Contains(sourceRenderers[i].Pointer))
                copyRenderers[i].enabled = true;
        var sourceLights = alone ? t.GetComponents<Light>() : t.GetComponentsInChildren<Light>(true);
        var copyLights = alone ? copy.GetComponents<Light>() : copy.GetComponentsInChildren<Light>(true);
        for (var i = 0; i < sourceLights.Length && i < copyLights.Length; i++)
            if (!copyLights[i].enabled && _streamed.Contains(sourceLights[i].Pointer))
                copyLights[i].enabled = true;
        Strip(copy);
        if (!copy.Alive()) return;
        // The path runs up to the scene root, for example "Root/Area/Wall".
        if (Pieces != null)
        {
            var path = t.name;
            for (var p = t.parent; p != null; p = p.parent)
                path = p.name + "/" + path;
            Pieces.Add((alone ? "alone " : "whole ") + path);
        }
        // Activated while still under the inactive staging object, then moved to the active root
        // with its world position kept.
        copy.SetActive(true);
        copy.transform.SetParent(_root.transform, true);
        _copies.Add(copy);
        Copied++;
    }

    /// <summary>
    /// Turns a copy into fixed scenery: lights on, the level's streaming, visibility,
    /// obstacle and breakable scripts removed, bodies kinematic, colliders on, floors added.
    /// </summary>
    private static void Prepare(GameObject copy)
    {
        // Lights switched off in the copy are switched on.
        foreach (var t in copy.GetComponentsInChildren<Transform>(true))
        {
            if (t != null && !t.gameObject.activeSelf && t.GetComponent<Light>() != null)
            {
                t.gameObject.SetActive(true);
                GroupsOn++;
            }
        }
        foreach (var group in copy.GetComponentsInChildren<RendererGroup>(true))
        {
            if (group == null) continue;
            // Destroy is deferred to the end of the frame; the counters count what is removed.
            UnityEngine.Object.Destroy(group);
            Streaming++;
        }
        foreach (var component in copy.GetComponentsInChildren<Component>(true))
        {
            if (component == null) continue;
            var type = component.GetIl2CppType().Name;
            if (type == "NavMeshObstacle" || type == "VisibleSwitcher")
            {
                UnityEngine.Object.Destroy(component);
                Streaming++;
            }
            else if (type == "CanDestroyObject")
            {
                UnityEngine.Object.Destroy(component);
                Breakables++;
            }
        }
        // Kinematic bodies stay where they are placed and do not fall.
        foreach (var body in copy.GetComponentsInChildren<Rigidbody>(true))
            if (body != null) body.isKinematic = true;
        foreach (var r in copy.GetComponentsInChildren<Renderer>(true))
            if (r != null && r.enabled) Renderers++;
        foreach (var c in copy.GetComponentsInChildren<Collider>(true))
        {
            if (c == null) continue;
            // Every collider is switched on, including ones the level had switched off.
            c.enabled = true;
            Colliders++;
        }
        AddFloors(copy);
    }

    /// <summary>Mesh colliders under visible floor-like meshes that nothing holds up yet.</summary>
    private static void AddFloors(GameObject copy)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Transforms are synced first, so the raycasts see the copies placed so far.
        Physics.SyncTransforms();
        foreach (var r in copy.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Skips disabled or inactive renderers and shadow-only renderers.
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || r.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
            var b = r.bounds;
            // Meshes that PvpArenaRules.NeedsFloor rejects by name and size are skipped, as are
            // ones named "Beam Geometry".
            if (!PvpArenaRules.NeedsFloor(r.name, b.size.x, b.size.z) || r.name == "Beam Geometry") continue;
            // Skipped when the mesh already has a collider, or when something is already hit just
            // below its top.
            if (r.GetComponent<Collider>() != null || HasFloorAt(b)) continue;
            var material = r.sharedMaterial;
            // Materials with a render queue of 3000 or more draw as transparent and get no floor.
            if (material != null && material.renderQueue >= 3000) continue;
            var mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) continue;
            var shape = MeshReadback.Shape(mesh, _shapes, out var why);
            if (shape == null)
            {
                FloorsFailed++;
                // Every failure is counted, but only the first three are logged.
                if (FloorsFailed <= 3) Log.Warn("[PvP arena] no floor for " + r.name + ": " + why);
                continue;
            }
            var floor = new GameObject("CoopFloor") { layer = 17 };
            // The floor is a child of the renderer with identity local pose, so the mesh collider
            // matches the drawn mesh.
            floor.transform.SetParent(r.transform, false);
            floor.AddComponent<MeshCollider>().sharedMesh = shape;
            FloorsAdded++;
        }
        FloorMs += sw.ElapsedMilliseconds;
    }

    private static bool HasFloorAt(Bounds b)
    {
        // Casts down on a 3 by 3 grid at 20%, 50% and 80% across the bounds. Each cast starts 1.5
        // above the top and reaches 3, so it hits anything within 1.5 below the top. All layers
        // are tested and triggers are ignored.
        for (var i = 0; i < 3; i++)
            for (var j = 0; j < 3; j++)
                if (Physics.Raycast(new Vector3(Mathf.Lerp(b.min.x, b.max.x, 0.2f + 0.3f * i), b.max.y + 1.5f, Mathf.Lerp(b.min.z, b.max.z, 0.2f + 0.3f * j)),
                        Vector3.down, 3f, -1, QueryTriggerInteraction.Ignore))
                    return true;
        return false;
    }

    /// <summary>Four invisible walls around the arena.</summary>
    private static void AddWalls(PvpArenaRules.Arena a)
    {
        // Each wall is a 2 thick box just outside one side of the arena.
        void Wall(string name, Vector3 center, Vector3 size)
        {
            var go = new GameObject(name) { layer = 17 };
            go.transform.SetParent(_root.transform, false);
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
        }
        // The walls reach from 10 below the raised floor to 60 above the raised top. Example: MinY
        // 0, MaxY 20 and Lift 100 give bottom 90, top 180, height 90 and middle 135.
        var bottom = a.MinY + a.Lift - 6f - 4f;
        var top = a.MaxY + a.Lift + 60f;
        var height = top - bottom;
        var midY = (top + bottom) / 2f;
        var midX = (a.MinX + a.MaxX) / 2f;
        var midZ = (a.MinZ + a.MaxZ) / 2f;
        var width = a.MaxX - a.MinX;
        var depth = a.MaxZ - a.MinZ;
        // Each wall is 4 longer than its side, so the walls overlap at the corners.
        Wall("CoopWallW", new Vector3(a.MinX - 1f, midY, midZ), new Vector3(2f, height, depth + 4f));
        Wall("CoopWallE", new Vector3(a.MaxX + 1f, midY, midZ), new Vector3(2f, height, depth + 4f));
        Wall("CoopWallS", new Vector3(midX, midY, a.MinZ - 1f), new Vector3(width + 4f, height, 2f));
        Wall("CoopWallN", new Vector3(midX, midY, a.MaxZ + 1f), new Vector3(width + 4f, height, 2f));
    }

    /// <summary>Level meshes (not the arena's) inside the arena's space.</summary>
    private static int CountClashes(PvpArenaRules.Arena arena)
    {
        var box = ViewBox(arena);
        // Raised by the lift to match where the arena now stands.
        box.center += new Vector3(0f, arena.Lift, 0f);
        var count = 0;
        foreach (var obj in Il2CppUtil.Each<UnityEngine.Object>(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<MeshRenderer>(), true)))
        {
            var r = obj.TryCast<MeshRenderer>();
            if (r == null || r.transform.IsChildOf(_root.transform)) continue;
            var filter = r.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) continue;
            var b = Transformed(filter.sharedMesh.bounds, r.transform.localToWorldMatrix);
            // Meshes wider than 1500 in x or z are ignored. Every clash is counted, but only the
            // first three are logged.
            if (b.size.x > 1500f || b.size.z > 1500f || !b.Intersects(box)) continue;
            if (count++ < 3)
                Log.Info("[PvP arena] level mesh in the arena's space: " + r.name + " at " + Il2CppUtil.Vec(b.center));
        }
        return count;
    }

    /// <summary>
    /// Takes the arena down two seconds after the local player left it, and puts a
    /// player who fell off back at its rest point.
    /// </summary>
    public static void Tick(float now)
    {
        // Does nothing unless the arena is built and the player is still on its level.
        if (!IsBuilt || GameState.CurrentLevelId != _arena.LevelId) return;
        var player = GameState.LocalPlayer;
        // A dead player neither starts the removal count nor gets put back.
        if (player == null || GameState.SafeHp(player) <= 0f) return;
        var at = GameState.SafePosition(player);
        if (_arena.Inside(at.x, at.y, at.z))
        {
            _seenInside = true;
            _outsideSince = -1f;
        }
        else if (_seenInside && !_arena.FellOff(at.x, at.y, at.z))
        {
            // The first tick outside starts the clock. Removal comes on the first tick more than 2
            // seconds later: outside at 10.0 and still outside at 12.1 removes the arena.
            if (_outsideSince < 0f) _outsideSince = now;
            else if (now - _outsideSince > 2f)
            {
                Log.Info("[PvP arena] " + _arena.Key + " left; removed from the level");
                Removals++;
                Tidy();
                return;
            }
        }
        // Runs after the leave check, so it also catches a player who falls on their first tick
        // outside.
        if (!_arena.FellOff(at.x, at.y, at.z)) return;
        // The player goes back to the spawn marker, or else the rest point, plus half a unit up.
        var back = (_spawn != null && _spawn.Alive() ? _spawn.position : _rest.transform.position) + new Vector3(0f, 0.5f, 0f);
        player.transform.position = back;
        FallCatches++;
        Log.Info("[PvP arena] fell off at " + Il2CppUtil.Vec(at) + "; back at the rest point");
    }

    private static readonly List<GameObject> _copies = new();
    public static int Unculled;

    /// <summary>Keeps the arena's renderers out of dynamic occlusion culling.</summary>
    private static void KeepVisible()
    {
        Unculled = 0;
        // Covers every renderer under the root, inactive ones included.
        foreach (var r in _root.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            r.allowOcclusionWhenDynamic = false;
            Unculled++;
        }
    }

    private static void Tidy()
    {
        // Destroying the root removes every object of the arena. Meshes and materials made for it
        // are not under the root and are destroyed separately below.
        if (_root != null && _root.Alive()) UnityEngine.Object.Destroy(_root);
        _root = null;
        foreach (var m in _shapes.Values) if (m != null) UnityEngine.Object.Destroy(m);
        _shapes.Clear();
        foreach (var m in _caps.Values) if (m != null) UnityEngine.Object.Destroy(m);
        _caps.Clear();
        foreach (var m in _boxMaterials) if (m != null) UnityEngine.Object.Destroy(m);
        _boxMaterials.Clear();
        DropAirParts();
        // The copies were under the root, so only the list is cleared.
        _copies.Clear();
        _rest = null;
        _spawn = null;
        // The definitions, pictures and _diedIn are kept, since they outlive one build.
        _arena = null;
        _seenInside = false;
        _outsideSince = -1f;
    }

    /// <summary>
    /// Puts every enabled arena on the local player's rest point list, once.
    /// </summary>
    public static void EnsureListed()
    {
        // Returns without change when disabled or when the archive has no list.
        if (!Enabled) return;
        var list = PlayerSys.Instance?.Archive?._TransferList;
        if (list == null) return;
        foreach (var arena in PvpArenaRules.All)
        {
            // An arena without a table entry is not listed, so the list never names an unknown
            // rest point.
            if (Define(arena) == null) continue;
            // Skipping IDs already present keeps each arena listed once.
            if (list.Contains(arena.TransferId)) continue;
            list.Add(arena.TransferId);
            Listed++;
        }
    }

    /// <summary>
    /// Send the local player to an arena through the game's own rest point transfer.
    /// </summary>
    /// <returns>True when the transfer was started.</returns>
    public static bool TeleportIn(PvpArenaRules.Arena arena)
    {
        // Returns false when disabled, when no arena is given, or when it has no table entry.
        if (!Enabled || arena == null) return false;
        var model = Define(arena);
        if (model == null) return false;
        // The arena is listed before the transfer so it is already on the player's list when the
        // transfer happens.
        EnsureListed();
        BranchView.TransferByModel(model, null, false, null);
        return true;
    }

    /// <summary>
    /// The rest point to respawn at: the arena's own when the local player died in the
    /// arena, otherwise the one given.
    /// </summary>
    public static GameDef.TransferDefine RespawnTarget(GameDef.TransferDefine model)
    {
        // Keeps the given target unless the player died in an arena and the given target is not
        // already an arena.
        if (!KeepCurrencyOnRespawn || _diedIn == null || model == null
            || PvpArenaRules.IsArenaTransfer(model.ID)) return model;
        var player = GameState.LocalPlayer;
        // Only applies while the local player is dead.
        if (player == null || GameState.SafeHp(player) > 0f) return model;
        // When arenas are disabled, the given target is kept.
        var target = Enabled ? Define(_diedIn) : null;
        if (target == null) return model;
        EnsureListed();
        ArenaRespawns++;
        Log.Info("[PvP arena] died in the arena: respawning in the arena");
        return target;
    }

    /// <summary>
    /// Notes the level's rest point the player came from before a transfer into an
    /// arena (see <see cref="PvpArenaRules.ResumeTransfer"/>).
    /// </summary>
    public static void BeforeTeleport(GameDef.TransferDefine model)
    {
        if (model == null || !PvpArenaRules.IsArenaTransfer(model.ID)) return;
        var archive = PlayerSys.Instance?.Archive;
        // Only a non-arena current ID is noted. Going from one arena to another keeps the level
        // rest point noted before.
        if (archive != null && archive._CurrentTransferID > 0 && !PvpArenaRules.IsArenaTransfer(archive._CurrentTransferID))
            _cameFrom = archive._CurrentTransferID;
        Log.Info("[PvP arena] teleporting in (" + PvpArenaRules.ByTransfer(model.ID).Key + ")");
    }

    /// <summary>
    /// The local player arrived in an arena; reminds them once per session to turn PvP on.
    /// </summary>
    public static void Arrived(GameDef.TransferDefine model)
    {
        // Only arena arrivals are counted and acted on.
        if (model == null || !PvpArenaRules.IsArenaTransfer(model.ID)) return;
        Arrivals++;
        var runtime = CoopRuntime.Instance;
        if (runtime == null) return;
        Log.Msg("[UI] [PvP arena] arrived");
        // Shown at most once per session, only in an active session and only while local PvP is
        // off; OnSessionEnded clears the flag.
        if (runtime.Session.IsActive && !runtime.Session.LocalPvp && !_pvpReminded)
        {
            _pvpReminded = true;
            runtime.UI.Notify("Turn PvP on under Rules in the party menu to fight here.", "[PvP arena] PvP reminder shown", 6.0f);
        }
    }

    private static IEnumerable<ArchiveDef.ArchiveData> Archives()
    {
        // Native pointers remove duplicates, since the live archive may also be one of the stored
        // slots.
        var seen = new HashSet<IntPtr>();
        var pd = PlayerSys.Instance?.Archive;
        if (pd != null && seen.Add(pd.Pointer)) yield return pd;
        var list = ArchiveManager.Instance?.ArchiveVessel?._ArchiveDataList;
        if (list == null) yield break;
        foreach (var d in list)
            if (d != null && seen.Add(d.Pointer)) yield return d;
    }
}
