/*
 * Adds seasonal hats and treats to the game: it copies item and shop table rows, puts them into a
 * shop's stock while their season is on, takes them out of saved shop data around a save, and
 * draws a worn hat as an extra mesh on each character's head. Tick runs two timers: every 2
 * seconds it checks the tables, and every 0.25 seconds, while the co-op runtime reports an active
 * game, it dresses the local player and every ghost. The _dressed map, keyed by native player
 * pointer, records the hat built and the renderers hidden for it, so that Undress can reverse
 * exactly that. ScrubForSave must be paired with RestoreAfterSave, which takes its return value
 * back. Refit and SetHair change an item's fit or hair rule and force every character to be
 * redressed on the next Tick.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

public static partial class HolidayItems
{
    public static int DefinesAdded;       //     item table rows added
    public static int ShopStocked;        //     shop rows added while their season is on
    public static int Bought;
    public static int Scrubs;             //     cleanups before a save
    /// <summary>
    /// Counts hats actually built and placed, not dressing attempts.
    /// </summary>
    public static int Dressed;
    /// <summary>
    /// Counts exceptions caught by Tick as well as dressing passes that stopped for lack of a
    /// material, head bone or assets.
    /// </summary>
    public static int DressFailures;
    /// <summary>
    /// Holds the most recent failure text even after logging stops at five failures.
    /// </summary>
    public static string LastError = "";

    /// <summary>
    /// Treats any of the three Chinese language values as Chinese; with no localization manager it
    /// assumes English, and any exception also yields false.
    /// </summary>
    public static bool IsChinese()
    {
        try
        {
            var lm = LocalizationManager.Instance;
            var l = lm != null ? lm.CurLanguage : SystemLanguage.English;
            return l == SystemLanguage.Chinese || l == SystemLanguage.ChineseSimplified || l == SystemLanguage.ChineseTraditional;
        }
        catch { return false; }
    }

    /// <summary>
    /// Picks the catalog text for the id in Chinese or the other language, as decided on each call.
    /// </summary>
    public static string Text(int id) => HolidayItemCatalog.Text(id, IsChinese());

    /// <summary>
    /// Caches sprites by icon name so each PNG is decoded only once while its sprite stays alive.
    /// </summary>
    private static readonly Dictionary<string, UnityEngine.Sprite> _icons = new();

    /// <summary>
    /// Returns null for icon names that match neither a holiday item nor a treat. The asset file
    /// name is built from the catalog key with dashes removed, so a key "a-b" loads "icon_ab.png".
    /// A cached sprite that Unity has destroyed is rebuilt rather than returned.
    /// </summary>
    public static UnityEngine.Sprite Icon(string name)
    {
        var item = HolidayItemCatalog.ByIcon(name)?.Key ?? HolidayItemCatalog.TreatByIcon(name)?.Key;
        if (item is null) return null;
        if (_icons.TryGetValue(name, out var t) && Il2CppUtil.Alive(t)) return t;

        var bytes = HolidayAssets.Bytes("icon_" + item.Replace("-", "") + ".png");
        if (bytes is null) return null;
        // The 2x2 size is only a starting size; LoadImage resizes the texture to the PNG, and the
        // true argument frees the CPU copy afterwards.
        var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false) { name = name };
        if (!UnityEngine.ImageConversion.LoadImage(tex, bytes, true)) return null;
        // Both texture and sprite are kept across scene loads so the cached entry stays usable.
        UnityEngine.Object.DontDestroyOnLoad(tex);
        // Centered pivot at 100 pixels per unit, covering the whole texture.
        t = UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, tex.width, tex.height), new UnityEngine.Vector2(0.5f, 0.5f), 100f);
        t.name = name;
        UnityEngine.Object.DontDestroyOnLoad(t);
        _icons[name] = t;
        return t;
    }

    //     ---------------- item tables ----------------

    private static void EnsureTreats(GameDef.Config cfg)
    {
        // For each treat missing from the item table, clones its base item's row with the treat's
        // own id, name, icon, memory and description texts. A treat whose base item is absent is
        // skipped entirely, including its shop row.
        var items = cfg._ItemByID;
        if (items is null) return;
        foreach (var t in HolidayItemCatalog.Treats)
        {
            if (!items.ContainsKey(t.Id))
            {
                if (!items.ContainsKey(t.BaseId)) continue;
                var src = items[t.BaseId];
                var def = new GameDef.ItemDefine
                {
                    ID = t.Id, SortID = src.SortID, NameID = t.NameTextId, SortType = src.SortType,
                    RarityLevel = src.RarityLevel, SellPrice = src.SellPrice, SellPrice2 = src.SellPrice2,
                    SellPrice3 = src.SellPrice3, Icon = t.IconName, MaxCount = src.MaxCount,
                    IsInfinite = src.IsInfinite, MaxStorageCount = src.MaxStorageCount,
                    CannotStore = src.CannotStore, AutoSupplyFromStorage = src.AutoSupplyFromStorage,
                    NotInheriting = src.NotInheriting, FragmentDisplaceCount = src.FragmentDisplaceCount,
                    IsCloseView = src.IsCloseView, Type = src.Type, PaperInfo = src.PaperInfo,
                    MemoryDescriptionID = t.MemoryTextId, EffectDescriptionID = src.EffectDescriptionID,
                    DescriptionID = t.DescriptionTextId,
                };
                // The row goes into both the id lookup and the item list, and only this path bumps
                // DefinesAdded.
                items[t.Id] = def;
                cfg.Item?.Add(def);
                DefinesAdded++;
                Log.Info($"[Holiday items] {t.Name} added to the item table as {t.Id} (a copy of {t.BaseId})");
            }
            // The shop row is added even when the item row already existed, so a treat defined
            // elsewhere still gets its shop entry.
            var shopItems = cfg._ShopItemInfoByID;
            if (shopItems is not null && !shopItems.ContainsKey(t.ShopItemId))
            {
                // ItemCount is -1 and every price-item and event field is zero, so the row is
                // priced only by the treat's crystal Price.
                shopItems[t.ShopItemId] = new GameDef.ShopItemInfoDefine
                {
                    ID = t.ShopItemId, ShopID = t.ShopId, GoodsType = default, ItemID = t.Id, ItemCount = -1,
                    Price = t.Price, AdditionalItemId = 0, PriceItemType = default, PriceItemID = 0, PriceItemCount = 0,
                    AddEvent = new GameDef.ShopEventInfo { EventId = 0, EventState = 0 },
                    RemoveEvent = new GameDef.ShopEventInfo { EventId = 0, EventState = 0 },
                };
            }
        }
    }

    //     ---------------- shop stock ----------------

    public static void ShopOpened(int shopId)
    {
        // Does nothing when no shop is open or it has no item dictionary.
        var dic = ShopManager.Instance?.CurrentShop?.ShopItemsDic;
        if (dic != null) Stock(dic, shopId);
    }

    /// <summary>
    /// Reconciles a shop's live stock with the catalog in both directions: adds rows that should be
    /// on sale and removes any that should not, including rows for items of other shops. Hats are
    /// withheld once the player owns one; treats are offered in season regardless of ownership. An
    /// entry is added only if the config already holds its shop row, so table rows must be in place
    /// first.
    /// </summary>
    public static void Stock(Il2CppSystem.Collections.Generic.Dictionary<int, ArchiveDef.ShopItemInfo> dic, int shopId)
    {
        foreach (var it in HolidayItemCatalog.All)
        {
            bool want = it.ShopId == shopId && HolidayItemCatalog.InShop(it, Today) && !Owns(it.Id);
            bool have = dic.ContainsKey(it.ShopItemId);
            if (want && !have)
            {
                var def = GlobalConfig.ConfigData?.GetShopItemInfoByID(it.ShopItemId, null);
                if (def is null) continue;
                dic[it.ShopItemId] = new ArchiveDef.ShopItemInfo
                {
                    _GoodsDefineId = it.ShopItemId, _ItemDefineId = it.Id, _BoughtCount = 0,
                    _ShopItemDefine = def,
                };
                ShopStocked++;
                Log.Info($"[Holiday items] {it.Name} is on sale at shop {shopId} for {it.Price} crystals");
            }
            else if (!want && have)
                dic.Remove(it.ShopItemId);   //  off season: the shop looks exactly as stock
        }
        foreach (var t in HolidayItemCatalog.Treats)
        {
            bool want = t.ShopId == shopId && HolidayItemCatalog.InShop(t, Today);
            bool have = dic.ContainsKey(t.ShopItemId);
            if (want && !have)
            {
                var def = GlobalConfig.ConfigData?.GetShopItemInfoByID(t.ShopItemId, null);
                if (def is null) continue;
                dic[t.ShopItemId] = new ArchiveDef.ShopItemInfo
                {
                    _GoodsDefineId = t.ShopItemId, _ItemDefineId = t.Id, _BoughtCount = 0,
                    _ShopItemDefine = def,
                };
                ShopStocked++;
                Log.Info($"[Holiday items] {t.Name} is on sale at shop {shopId} for {t.Price} crystals");
            }
            else if (!want && have) dic.Remove(t.ShopItemId);
        }
    }

    /// <summary>
    /// Ownership means a headwear entry in the backpack with the same define id; any exception is
    /// taken as not owned.
    /// </summary>
    private static bool Owns(int id)
    {
        try
        {
            var heads = BackPackManager.Instance?.GetHeadwearList();
            if (heads is not null) foreach (var h in heads)  if (h is not null && h.DefineId == id) return true;
        }
        catch { }
        return false;
    }

    //     ---------------- save safety ----------------

    //     Non-null only while at least one holiday row was actually present.
    public static object ScrubForSave()
    {
        List<(Il2CppSystem.Collections.Generic.List<ArchiveDef.ShopItemInfo>, ArchiveDef.ShopItemInfo)> moved = null;
        bool has = false;
        try { has = ShopManager.Instance?.ShopSystemData != null; }
        catch { }
        if (!has) return null;
        try
        {
            var shops = ShopManager.Instance.ShopSystemData._ShopList;
            if (shops == null) return null;
            foreach (var shop in shops)
            {
                var items = shop?._ItemList;
                if (items == null) continue;
                for (int j = items.Count - 1; j >= 0; j--)
                {
                    var p = items[j];
                    if (p == null) continue;
                    if (HolidayItemCatalog.ByShopItem(p._GoodsDefineId) is null
                        && HolidayItemCatalog.TreatByShopItem(p._GoodsDefineId) is null) continue;
                    (moved ??= new()).Add((items, p));
                    items.RemoveAt(j);
                }
            }
        }
        catch (Exception ex) { Log.Warn("[Holiday items] save cleanup: " + ex.Message); }
        if (moved != null) Scrubs++;
        return moved;
    }

    /// <summary>
    /// Appends each removed row back to its own list, so a row can end up at a different position
    /// than before the save. Anything other than ScrubForSave's list, including null, is ignored.
    /// </summary>
    public static void RestoreAfterSave(object state)
    {
        if (state is not List<(Il2CppSystem.Collections.Generic.List<ArchiveDef.ShopItemInfo>, ArchiveDef.ShopItemInfo)> moved) return;
        foreach (var (items, p) in moved)
        {
            try { items.Add(p); }
            catch (Exception ex) { Log.Warn("[Holiday items] save restore: " + ex.Message); }
        }
    }

    //     ---------------- wearing ----------------

    public static DateTime Today => TestDate ?? DateTime.Now;
    /// <summary>
    /// When set, replaces the clock for every season check made through Today.
    /// </summary>
    public static DateTime? TestDate;
    private static nint _config;

    private static float _nextDefineCheck, _nextDress;
    private static int _missingBase;

    /// <summary>
    /// Keyed by the native pointer of a Player, so an entry belongs to that exact character object.
    /// </summary>
    private static readonly Dictionary<nint, Dressing> _dressed = new();
    /// <summary>
    /// Reused scratch list, because keys can't be removed from _dressed while enumerating it.
    /// </summary>
    private static readonly List<nint> _gone = new();

    private sealed class Dressing
    {
        /// <summary>
        /// Pointer of the head equipment root the hat was built for; a new root forces a rebuild.
        /// </summary>
        public nint ItemRoot;
        public int Item;
        public GameObject Hat;
        /// <summary>
        /// Renderers turned off for this hat, re-enabled by Undress.
        /// </summary>
        public readonly List<Renderer> Hidden = new();
    }

    /// <summary>
    /// Table checks run even outside an active game; only dressing is gated on the runtime.
    /// </summary>
    public static void Tick(float now, CoopRuntime rt)
    {
        if (now >= _nextDefineCheck)
        {
            _nextDefineCheck = now + 2f;
            try { EnsureDefines(); }
            catch (Exception ex) { Fail("adding the items to the game's tables", ex); }
        }
        if (now < _nextDress || rt == null || !rt.GameActive) return;
        _nextDress = now + 0.25f;
        try
        {
            Dress(GameState.LocalPlayer);
            foreach (var ghost in rt.Ghosts.All)
                if (ghost?.PlayerComp != null) Dress(ghost.PlayerComp);
            PruneDressed();
        }
        catch (Exception ex) { Fail("dressing a character", ex); }
    }

    /// <summary>
    /// Logs only the first five failures to keep the log from flooding, but always updates
    /// LastError.
    /// </summary>
    private static void Fail(string what, Exception ex)
    {
        DressFailures++;
        LastError = what + ": " + ex.Message;
        if (DressFailures <= 5) Log.Warn("[Holiday items] " + LastError);
    }

    /// <summary>
    /// Leaves a character as it is when the same item is still worn on the same root and its hat is
    /// alive. Otherwise it removes any old hat first, then hides renderers and builds a new one.
    /// The entry is stored before the build, so a failed build leaves an entry without a hat.
    /// </summary>
    private static void Dress(Player p)
    {
        if (p == null) return;
        var head = p.EquipmentHeadInfo;
        int defineId = head is not null ? head.EquipmentDefineId : -1;
        var item = HolidayItemCatalog.ByDefine(defineId);
        var root = head?.Root;
        _dressed.TryGetValue(p.Pointer, out var d);
        if (item is null || root == null || !Il2CppUtil.Alive(root))
        {
            if (d is not null) Undress(p.Pointer, d);
            return;
        }
        if (d is not null && d.Item == item.Id && d.ItemRoot == root.Pointer && Il2CppUtil.Alive(d.Hat)) return;
        if (d is not null) Undress(p.Pointer, d);
        d = new Dressing { Item = item.Id, ItemRoot = root.Pointer };
        _dressed[p.Pointer] = d;

        Material source = null;
        SkinnedMeshRenderer reference = null;
        // A renderer listed by name in HideRenderers supplies the material and skinning reference;
        // with HideAll set, unlisted renderers are hidden too but never supply them. Only the
        // first listed renderer with a material or skinned type is used.
        void Consider(Renderer r)
        {
            if (r == null) return;
            bool listed = Array.IndexOf(item.HideRenderers, r.name) >= 0;
            if (!listed && !item.HideAll) return;
            if (listed)
            {
                source ??= r.sharedMaterial;
                reference ??= r.TryCast<SkinnedMeshRenderer>();
            }
            r.enabled = false;
            d.Hidden.Add(r);
        }

        if (head.SkinnedMeshRenderer is not null)
            foreach (var r in head.SkinnedMeshRenderer) Consider(r);
        if (head.ExtendRenderer is not null)
            foreach (var r in head.ExtendRenderer) Consider(r);
        // With no listed renderer, the material falls back to the first non-null skinned head
        // renderer.
        if (source == null && head.SkinnedMeshRenderer is not null)
        {
            foreach (var r in head.SkinnedMeshRenderer)
            {
                if (r == null) continue;
                source = r.sharedMaterial;
                break;
            }
        }

        var bodyRoot = GameState.SafeRoot(p);
        var headBone = HeadBone(reference, bodyRoot);
        if (source == null || headBone == null)
        {
            DressFailures++;
            LastError = "no material or head bone";
            return;
        }
        var assets = HolidayAssets.For(item, source);
        if (assets is null)
        {
            DressFailures++;
            return;
        }
        var hat = new GameObject("ModHoliday_" + item.Key);
        // Uses the layer of the first hidden renderer, or the head bone's layer when nothing was
        // hidden.
        hat.layer = d.Hidden.Count > 0 ? d.Hidden[0].gameObject.layer : headBone.gameObject.layer;
        AddPart(hat, assets.Mesh, assets.Material, d);
        if (assets.Lining != null)
        {
            var lining = new GameObject("Lining") { layer = hat.layer };
            lining.transform.SetParent(hat.transform, false);
            AddPart(lining, assets.Lining, assets.LiningMaterial, d);
        }
        Place(hat.transform, headBone, reference, bodyRoot, item);
        d.Hat = hat;
        Dressed++;
        Log.Info($"[Holiday items] {item.Name} put on a {(GameState.IsLocalPlayer(p) ? "local" : "teammate's")} character");
    }

    private static void AddPart(GameObject go, Mesh mesh, Material mat, Dressing d)
    {
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        // Copies shadow and rendering-layer settings from the first hidden renderer so the hat
        // draws like the equipment it replaces.
        if (d.Hidden.Count > 0)
        {
            mr.shadowCastingMode = d.Hidden[0].shadowCastingMode;
            mr.renderingLayerMask = d.Hidden[0].renderingLayerMask;
        }
    }

    /// <summary>
    /// Looks for the bone named "Bip001 Head" among the reference renderer's bones, then among all
    /// transforms under the body root, inactive ones included.
    /// </summary>
    private static Transform HeadBone(SkinnedMeshRenderer reference, Transform bodyRoot)
    {
        try
        {
            var bones = reference?.bones;
            if (bones is not null)
                foreach (var b in bones)
                    if (b != null && b.name == "Bip001 Head") return b;
        }
        catch { }
        if (bodyRoot == null) return null;
        foreach (var t in bodyRoot.GetComponentsInChildren<Transform>(true))
            if (t.name == "Bip001 Head") return t;
        return null;
    }

    /// <summary>
    /// Orients the hat by the body's horizontal facing, then applies the item's pitch about X and
    /// yaw about Y. When the head is among the reference renderer's bones, the head frame is taken
    /// from the bind pose rather than the current animation frame, so the fit offsets don't depend
    /// on the pose at dressing time.
    /// </summary>
    private static void Place(Transform hat, Transform head, SkinnedMeshRenderer reference, Transform bodyRoot, HolidayItemCatalog.Item item)
    {
        var flat = bodyRoot != null ? bodyRoot.forward : head.forward;
        flat.y = 0f;
        // A facing that points almost straight up or down has no usable horizontal part, so world
        // forward is used.
        if (flat.sqrMagnitude < 0.0001f) flat = Vector3.forward;
        flat.Normalize();
        var rotation = Quaternion.LookRotation(flat, Vector3.up) * Quaternion.Euler(item.Pitch, 0f, 0f) * Quaternion.Euler(0f, item.Yaw, 0f);
        var headMatrix = head.localToWorldMatrix;
        try
        {
            var bones = reference?.bones;
            var binds = reference?.sharedMesh?.bindposes;
            if (bones is not null && binds is not null)
            {
                for (int i = 0; i < bones.Length && i < binds.Length; i++)
                {
                    if (bones[i] != null && bones[i].Pointer == head.Pointer)
                    {
                        headMatrix = reference.transform.localToWorldMatrix * binds[i].inverse;
                        break;
                    }
                }
            }
        }
        catch { }
        // Example: Height 0.1 and Forward 0 put the hat 0.1 units above the head origin along
        // world up.
        var position = headMatrix.MultiplyPoint3x4(Vector3.zero) + Vector3.up * item.Height + flat * item.Forward;
        var inverse = headMatrix.inverse;
        // Parenting to the head bone makes the hat follow head animation; the offset is converted
        // into the head frame through the inverse matrix.
        hat.SetParent(head, false);
        hat.localPosition = inverse.MultiplyPoint3x4(position);
        hat.localRotation = inverse.rotation * rotation;
        hat.localScale = Vector3.one * item.Scale;
    }

    /// <summary>
    /// Each step has its own try, so one destroyed renderer doesn't stop the rest from being
    /// re-enabled.
    /// </summary>
    private static void Undress(nint player, Dressing d)
    {
        _dressed.Remove(player);
        try
        {
            if (Il2CppUtil.Alive(d.Hat)) UnityEngine.Object.Destroy(d.Hat);
        }
        catch { }
        foreach (var r in d.Hidden)
        {
            try
            {
                if (Il2CppUtil.Alive(r)) r.enabled = true;
            }
            catch { }
        }
    }

    /// <summary>
    /// Forgets entries whose hat no longer exists, so the next Dress pass builds a fresh one for
    /// that player.
    /// </summary>
    private static void PruneDressed()
    {
        if (_dressed.Count == 0) return;
        _gone.Clear();
        foreach (var kv in _dressed)
            if (!Il2CppUtil.Alive(kv.Value.Hat)) _gone.Add(kv.Key);
        foreach (var key in _gone) _dressed.Remove(key);
    }

    private static void UndressAll()
    {
        // Copies the entries first because Undress removes from _dressed.
        foreach (var kv in new List<KeyValuePair<nint, Dressing>>(_dressed))
            Undress(kv.Key, kv.Value);
    }

    /// <summary>
    /// Changes the catalog item in place, so the values apply to every character wearing it.
    /// Clearing _nextDress makes the next Tick redress at once.
    /// </summary>
    public static void Refit(HolidayItemCatalog.Item item, float scale, float height, float forward, float? pitch = null)
    {
        item.Scale = scale;
        item.Height = height;
        item.Forward = forward;
        if (pitch.HasValue) item.Pitch = pitch.Value;
        UndressAll();
        _nextDress = 0f;
    }

    /// <summary>
    /// Showing hair clears HideAll, so only the renderers named in HideRenderers are hidden.
    /// </summary>
    public static void SetHair(HolidayItemCatalog.Item item, bool shown)
    {
        item.HideAll = !shown;
        UndressAll();
        _nextDress = 0f;
    }

    /// <summary>
    /// Builds a one-line diagnostic per player: head define id, head root name and instance id,
    /// enabled renderers whose names look like hats, helmets, hair or holiday hats, each with its
    /// top ancestor under the body root, and the dressing entry. Players are separated by " | ".
    /// </summary>
    public static string DescribeHeads(CoopRuntime rt)
    {
        var sb = new StringBuilder();
        void One(string who, Player p)
        {
            if (p == null) return;
            var head = p.EquipmentHeadInfo;
            var line = sb.Append(who).Append(": define=").Append(head is not null ? head.EquipmentDefineId : -1).Append(" root=");
            line.Append(!Il2CppUtil.Alive(head?.Root)
                ? "none"
                : $"{head.Root.name}#{head.Root.GetInstanceID()}{(head.Root.gameObject.activeInHierarchy ? "" : "(inactive)")}");
            var root = GameState.SafeRoot(p);
            if (root != null)
            {
                sb.Append(" drawn=[");
                foreach (var r in root.GetComponentsInChildren<Renderer>(false))
                {
                    if (r == null || !r.enabled) continue;
                    var name = r.name;
                    if (name.IndexOf("Hat", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("helm", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("hair", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.StartsWith("ModHoliday_"))
                    {
                        // Walks up to the child directly under the body root to show which
                        // attached object the renderer belongs to.
                        var top = r.transform;
                        while (top.parent != null && top.parent != root) top = top.parent;
                        sb.Append(name).Append('@').Append(top.name).Append('#').Append(top.GetInstanceID()).Append(' ');
                    }
                }
                sb.Append(']');
            }
            if (_dressed.TryGetValue(p.Pointer, out var d))
                sb.Append(" dressed=").Append(d.Item).Append(Il2CppUtil.Alive(d.Hat) ? "" : "(gone)");
            sb.Append(" | ");
        }

        One("local", GameState.LocalPlayer);
        if (rt != null)
        {
            foreach (var ghost in rt.Ghosts.All)
                if (ghost?.PlayerComp != null) One("peer " + ghost.Peer.Id.ToString(), ghost.PlayerComp);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The season flag is measured with the witch hat alone.
    /// </summary>
    public static string Describe() =>
        $"holidayItems(defines={DefinesAdded} stocked={ShopStocked} scrubs={Scrubs} dressed={Dressed} wearing={_dressed.Count} " +
        $"failures={DressFailures} inSeason={HolidayItemCatalog.InShop(HolidayItemCatalog.WitchHat, Today)} error='{LastError}')";
}
