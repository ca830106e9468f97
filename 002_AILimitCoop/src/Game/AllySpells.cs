/*
 * Adds the catalog spells to the game at run time and carries their effect across co-op play. Tick
 * attaches Receive to incoming ally-spell messages once, and every two seconds clones spell, buff
 * and shop defines into the global config tables and runs the slot restore. A cast reaches
 * TookEffect, which buffs the caster and same-faction NPCs nearby, shows the look buff on nearby
 * remote players and sends the cast to the party; Receive does the same work from the other side.
 * ScrubForSave strips the spells' shop listings and slot entries and returns an undo record that
 * RestoreAfterSave puts back, while the slot layout of each save is kept in a text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using AILimitCoop.Net;
using AILimitCoop.Util;
using BepInEx;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AILimitCoop.Game
{
    public static partial class AllySpells
    {
        /// <summary>
        /// Counters and last messages shown by Describe; Failures also caps the warnings written by
        /// Fail.
        /// </summary>
        public static int DefinesAdded, ShopStocked, Casts, SentToParty, Received, Applied, NpcsBuffed, Scrubs, Failures;
        public static string LastCast = "", LastError = "";
        /// <summary>
        /// Tick does no table work before this time; it starts at 0, so the first call runs at
        /// once.
        /// </summary>
        private static float _nextDefineCheck;
        /// <summary>
        /// Runtime from the latest Tick; the casting paths fall back to CoopRuntime.Instance while
        /// it is null, but Receive uses only this field.
        /// </summary>
        private static CoopRuntime _rt;
        private static bool _subscribed;
        public static int LooksShown;
        /// <summary>
        /// Makes sure only the first NPC buff error is passed to Fail.
        /// </summary>
        private static bool _npcErrorLogged;

        public static void Tick(float now, CoopRuntime rt)
        {
            _rt = rt;
            // The handler is attached only after a session exists, and only once because of
            // _subscribed.
            if (!_subscribed && rt?.Session != null)
            {
                rt.Session.OnAllySpell += Receive;
                _subscribed = true;
            }
            // Throttles the table checks to one every 2 seconds of the caller's clock.
            if (now < _nextDefineCheck) return;
            _nextDefineCheck = now + 2f;
            // Each step has its own try so a failure in one does not skip the other.
            try { EnsureDefines(); }
            catch (Exception ex) { Fail("adding the spells to the game's tables", ex); }
            try { RestoreSlotsAfterLoad(); }
            catch (Exception ex) { Fail("putting the spells back in their slots", ex); }
        }

        /// <summary>
        /// LastError always holds the latest failure, but only the first five are logged.
        /// </summary>
        private static void Fail(string what, Exception ex)
        {
            Failures++;
            LastError = what + ": " + ex.Message;
            if (Failures <= 5) Log.Warn("[Ally spells] " + LastError);
        }

        /// <summary>
        /// Adds each define only when its id is missing and its source exists, so repeated Ticks
        /// add nothing once the tables hold them; returns early until the config tables are loaded.
        /// </summary>
        private static void EnsureDefines()
        {
            var cfg = GlobalConfig.ConfigData;
            var byId = cfg?._MagicByID;
            var buffs = cfg?._BuffByID;
            if (byId == null || buffs == null) return;

            foreach (AllySpellCatalog.Spell spell in AllySpellCatalog.All)
            {
                // Copies every listed field of the base spell except the id, text ids and icon,
                // e.g. define 2 becomes 990401.
                if (!byId.ContainsKey(spell.Id) && byId.ContainsKey(spell.BaseId))
                {
                    GameDef.MagicDefine basis = byId[spell.BaseId];
                    var def = new GameDef.MagicDefine
                    {
                        ID = spell.Id,
                        SortID = basis.SortID,
                        Type = basis.Type,
                        FactionsType = basis.FactionsType,
                        NameID = spell.NameTextId,
                        DescriptionID = spell.DescriptionTextId,
                        MemoryDescriptionID = spell.MemoryTextId,
                        FragmentDisplaceCount = basis.FragmentDisplaceCount,
                        Consumption = basis.Consumption,
                        Icon = spell.IconName,
                        nPower = basis.nPower,
                        nPowerRogue = basis.nPowerRogue,
                        DisorderValue = basis.DisorderValue,
                        NeedStrength = basis.NeedStrength,
                        NeedSkill = basis.NeedSkill,
                        NeedMental = basis.NeedMental,
                        Rarity = basis.Rarity,
                        DLCMagic = basis.DLCMagic,
                    };
                    // Written to both the by-id dictionary and the Magic list so the two stay in
                    // step.
                    byId[spell.Id] = def;
                    cfg.Magic?.Add(def);
                    DefinesAdded++;
                    Log.Info($"[Ally spells] {spell.Name} added to the spell table as {spell.Id} (a copy of {spell.BaseId})");
                }

                // Each spell gets two buff defines: the real one under BuffId and the look one
                // under LookBuffId.
                foreach (bool look in new[] { false, true })
                {
                    int id = look ? spell.LookBuffId : spell.BuffId;
                    // Skipped when the id already exists or when the template buff is missing.
                    if (buffs.ContainsKey(id) || !buffs.ContainsKey(spell.BuffTemplateId)) continue;
                    GameDef.BuffDefine basis = buffs[spell.BuffTemplateId];
                    // CanSave is false on both copies.
                    var def = new GameDef.BuffDefine
                    {
                        ID = id,
                        BuffID = basis.BuffID,
                        Name = spell.Name,
                        CantAdd = basis.CantAdd,
                        Detach = basis.Detach,
                        Overlap = basis.Overlap,
                        DissipateTime = basis.DissipateTime,
                        MyBuffType = basis.MyBuffType,
                        CanSave = false,
                    };
                    // Heal buffs last 8 s and tick every 0.04 s; the look copy carries 0 per tick,
                    // and the real one starts at 0.0016 until GiveBuff rewrites it.
                    if (spell.Kind == AllySpellCatalog.Kind.Heal)
                    {
                        def.Time = AllySpellCatalog.HealSeconds;
                        def.Frequency = AllySpellCatalog.HealTickSeconds;
                        def.Value = look ? 0f : AllySpellCatalog.HealPerTick;
                        def.Icon = basis.Icon;
                        def.IsTimeBuff = true;
                    }
                    else
                    {
                        // Attack and Defense buffs last 30 s with no ticks; the look copy carries
                        // a multiplier of 1, and the real one starts at 1.10.
                        def.Time = AllySpellCatalog.BuffSeconds;
                        def.Frequency = 0f;
                        def.Value = look ? 1f : AllySpellCatalog.BuffMultiplier;
                        def.Icon = "icon_buff_attack_up";
                        def.IsTimeBuff = true;
                    }
                    buffs[id] = def;
                    cfg.Buff?.Add(def);
                    DefinesAdded++;
                }

                // Shop define for the spell, priced in money with zeroed events; ShopOpened reads
                // it back through GetShopItemInfoByID.
                var items = cfg._ShopItemInfoByID;
                if (items == null || items.ContainsKey(spell.ShopItemId)) continue;
                items[spell.ShopItemId] = new GameDef.ShopItemInfoDefine
                {
                    ID = spell.ShopItemId,
                    ShopID = spell.ShopId,
                    GoodsType = GameDef.ItemType.Magic,
                    ItemID = spell.Id,
                    ItemCount = 1,
                    Price = spell.Price,
                    AdditionalItemId = 0,
                    PriceItemType = GameDef.ItemType.Money,
                    PriceItemID = 0,
                    PriceItemCount = 0,
                    AddEvent = new GameDef.ShopEventInfo { EventId = 0, EventState = 0 },
                    RemoveEvent = new GameDef.ShopEventInfo { EventId = 0, EventState = 0 },
                };
            }
        }

        /// <summary>
        /// Picks the Chinese strings for any of the three Chinese language settings, and English
        /// when the language is unknown or reading it throws; returns null for ids outside the
        /// catalog.
        /// </summary>
        public static string Text(int id)
        {
            bool chinese = false;
            try
            {
                SystemLanguage language = LocalizationManager.Instance?.CurLanguage ?? SystemLanguage.English;
                chinese = language == SystemLanguage.Chinese || language == SystemLanguage.ChineseSimplified
                       || language == SystemLanguage.ChineseTraditional;
            }
            catch { }
            return AllySpellCatalog.Text(id, chinese);
        }

        /// <summary>
        /// Sprites by icon name, filled by Icon.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Builds and caches a sprite from an embedded PNG named
        /// "AILimitCoop.AllySpells.&lt;name&gt;.png", but only for names the catalog owns.
        /// </summary>
        public static Sprite Icon(string name)
        {
            if (AllySpellCatalog.ByIcon(name) == null) return null;
            // A cached sprite is reused only while its native object is still alive; otherwise it
            // is rebuilt.
            if (_icons.TryGetValue(name, out Sprite cached) && Il2CppUtil.Alive(cached)) return cached;
            using (Stream stream = typeof(AllySpells).Assembly.GetManifestResourceStream("AILimitCoop.AllySpells." + name + ".png"))
            {
                if (stream == null) { Log.Warn("[Ally spells] missing embedded icon " + name); return null; }
                // Stream.Read may return fewer bytes than asked, so the loop reads until the
                // buffer is full or the stream ends.
                var bytes = new byte[stream.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    int n = stream.Read(bytes, read, bytes.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                // The 2x2 size is a placeholder, since LoadImage resizes the texture to the PNG;
                // passing true marks it no longer readable.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
                if (!ImageConversion.LoadImage(texture, bytes, true)) return null;
                // Texture and sprite are both kept across scene loads so the cached sprite stays
                // usable.
                UnityEngine.Object.DontDestroyOnLoad(texture);
                // Whole texture, centred pivot, 100 pixels per world unit.
                var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f);
                sprite.name = name;
                UnityEngine.Object.DontDestroyOnLoad(sprite);
                _icons[name] = sprite;
                return sprite;
            }
        }

        /// <summary>
        /// Keeps the open shop's stock in line with ownership: an unowned spell is added if
        /// missing, and an owned one is taken off if listed.
        /// </summary>
        public static void ShopOpened(int shopId)
        {
            var stock = ShopManager.Instance?.CurrentShop?.ShopItemsDic;
            if (stock == null) return;
            foreach (AllySpellCatalog.Spell spell in AllySpellCatalog.All)
            {
                if (spell.ShopId != shopId) continue;
                bool wanted = !Owns(spell.Id);
                bool listed = stock.ContainsKey(spell.ShopItemId);
                if (wanted && !listed)
                {
                    // Returns nothing until EnsureDefines has added the shop define, in which case
                    // the spell is skipped this time.
                    GameDef.ShopItemInfoDefine item = GlobalConfig.ConfigData?.GetShopItemInfoByID(spell.ShopItemId, null);
                    if (item == null) continue;
                    stock[spell.ShopItemId] = new ArchiveDef.ShopItemInfo
                    {
                        _GoodsDefineId = spell.ShopItemId,
                        _ItemDefineId = spell.Id,
                        _BoughtCount = 0,
                        _ShopItemDefine = item,
                    };
                    ShopStocked++;
                    Log.Info($"[Ally spells] {spell.Name} is on sale at shop {shopId} for {spell.Price} crystals");
                }
                else if (!wanted && listed)
                    stock.Remove(spell.ShopItemId);
            }
        }

        /// <summary>
        /// Any error counts as not owned, which leaves the spell on sale.
        /// </summary>
        public static bool Owns(int id)
        {
            try { return MagicSystem.ContainsMagic(id); } catch { return false; }
        }

        /// <summary>
        /// First asks for the current spell define, and any catalog spell found there is returned
        /// whatever baseId is. Failing that, it looks up the unique id in the active slot and
        /// matches it in the backpack.
        /// </summary>
        public static AllySpellCatalog.Spell Casting(int baseId)
        {
            try
            {
                GameDef.MagicDefine now = MagicSystem.CurrentMagicDefine;
                AllySpellCatalog.Spell ours = now == null ? null : AllySpellCatalog.ById(now.ID);
                if (ours != null) return ours;
            }
            catch { }
            try
            {
                int uid = MagicSystem.GetMagicSlot(MagicSystem.GetCurrentValidMagicSlot());
                var magic = BackPackManager.Instance?.GetMagicList();
                if (magic != null)
                    foreach (ArchiveDef.MagicInfo info in magic)
                    {
                        if (info == null || info.UniqueId != uid) continue;
                        AllySpellCatalog.Spell ours = AllySpellCatalog.ById(info.DefineId);
                        // The first entry with that unique id decides: a catalog spell only if its
                        // BaseId equals baseId, otherwise null.
                        return ours != null && ours.BaseId == baseId ? ours : null;
                    }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Magic attribute of the local player held to 0..400; 0 when there is no player or the
        /// call throws.
        /// </summary>
        public static float LocalSpellPower()
        {
            try
            {
                Player player = GameState.LocalPlayer;
                return player != null ? AllySpellCatalog.ClampPower(player.CalculateAttrByType(AttrType.Magic)) : 0f;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Writes the power-scaled value into the shared real buff define just before adding the
        /// buff, so each cast overwrites it; e.g. a heal at power 200 sets 0.0015 per tick.
        /// </summary>
        private static void GiveBuff(BuffController bc, AllySpellCatalog.Spell spell, float power)
        {
            if (bc == null) return;
            var defines = GlobalConfig.ConfigData?._BuffByID;
            if (defines != null && defines.ContainsKey(spell.BuffId))
                defines[spell.BuffId].Value = spell.Kind == AllySpellCatalog.Kind.Heal
                    ? AllySpellCatalog.HealPerTickFor(power)
                    : AllySpellCatalog.BuffMultiplierFor(power);
            bc.AddBuff(spell.BuffId);
        }

        /// <summary>
        /// Casts is counted even when there is no local player.
        /// </summary>
        public static void TookEffect(AllySpellCatalog.Spell spell, bool hadOathBuff)
        {
            Casts++;
            Player player = GameState.LocalPlayer;
            if (player == null) return;
            try
            {
                float power = LocalSpellPower();
                if (spell.Kind == AllySpellCatalog.Kind.Heal) GiveBuff(player._MyBuffController, spell, power);
                if (spell.Kind == AllySpellCatalog.Kind.Buff)
                {
                    BuffController bc = player._MyBuffController;
                    // Buff 90 is stopped only if the player did not have it before this cast, so
                    // one that was already running is kept.
                    if (!hadOathBuff) bc?.StopBuff(AllySpellCatalog.OathBuffId);
                    GiveBuff(bc, spell, power);
                }
                Vector3 at = player.transform.position;
                int buffed = BuffNpcs(spell, at, power);
                // Passing byte.MaxValue as the excluded peer skips no ghost unless one has that
                // id.
                ShowOnOthers(spell, at, byte.MaxValue);
                CoopRuntime rt = _rt ?? CoopRuntime.Instance;
                bool sent = false;
                // Sent only while connected; the message carries the caster's power, so receivers
                // are scaled by it, not by their own.
                if (rt?.Session != null && rt.Session.IsConnected)
                {
                    rt.Session.SendAllySpell(new AllySpellMsg
                    {
                        LevelId = GameState.CurrentLevelId,
                        Kind = (byte)spell.Kind,
                        X = at.x, Y = at.y, Z = at.z,
                        Power = power,
                    });
                    SentToParty++;
                    sent = true;
                }
                LastCast = $"{spell.Name} power={power:0} npcs={buffed} sent={sent}";
                Log.Info($"[Ally spells] {spell.Name} cast: {buffed} friendly NPC(s) in range{(sent ? ", sent to the party" : "")}");
            }
            catch (Exception ex) { Fail("casting " + spell.Name, ex); }
        }

        /// <summary>
        /// Counts and buffs monsters of the player's faction that are alive, have HP, are not
        /// hidden and are within 12 units of the cast point.
        /// </summary>
        private static int BuffNpcs(AllySpellCatalog.Spell spell, Vector3 at, float power)
        {
            Player player = GameState.LocalPlayer;
            if (player == null) return 0;
            GameDef.FactionType faction;
            try { faction = player.GetFaction(); } catch { return 0; }
            int buffed = 0;
            foreach (Monster m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
            {
                // Each monster has its own try so one bad entry does not stop the rest.
                try
                {
                    if (!Il2CppUtil.Alive(m) || GameState.SafeHp(m) <= 0f || m.IsHide()) continue;
                    if (m.GetFaction() != faction) continue;
                    if (!AllySpellCatalog.InRange((GameState.SafePosition(m) - at).sqrMagnitude, true)) continue;
                    GiveBuff(m._MyBuffController, spell, power);
                    buffed++;
                    NpcsBuffed++;
                }
                catch (Exception ex) { if (!_npcErrorLogged) { _npcErrorLogged = true; Fail("buffing a friendly NPC", ex); } }
            }
            return buffed;
        }

        /// <summary>
        /// Puts the look buff on remote players that are alive, visible and within range, skipping
        /// exceptPeer; each ghost's errors are silently skipped.
        /// </summary>
        private static void ShowOnOthers(AllySpellCatalog.Spell spell, Vector3 at, byte exceptPeer)
        {
            CoopRuntime rt = _rt ?? CoopRuntime.Instance;
            if (rt == null) return;
            foreach (RemotePlayer ghost in rt.Ghosts.All)
            {
                try
                {
                    if (ghost?.PlayerComp == null || !Il2CppUtil.Alive(ghost.PlayerComp) || !Il2CppUtil.Alive(ghost.Tf) || ghost.IsDead) continue;
                    if (ghost.Peer.Id == exceptPeer || !ghost.IsVisible) continue;
                    if (!AllySpellCatalog.InRange((ghost.Tf.position - at).sqrMagnitude, true)) continue;
                    ghost.PlayerComp._MyBuffController?.AddBuff(spell.LookBuffId);
                    LooksShown++;
                }
                catch { }
            }
        }

        /// <summary>
        /// Received counts every message, including ones then ignored for an unknown kind, no local
        /// player or an inactive game.
        /// </summary>
        private static void Receive(AllySpellMsg msg)
        {
            Received++;
            try
            {
                AllySpellCatalog.Spell spell = AllySpellCatalog.ByKind((AllySpellCatalog.Kind)msg.Kind);
                Player player = GameState.LocalPlayer;
                if (spell == null || player == null || !(_rt?.GameActive ?? false)) return;
                var at = Il2CppUtil.MakeVec3(msg.X, msg.Y, msg.Z);
                bool sameLevel = msg.LevelId == GameState.CurrentLevelId;
                // Looks are shown before the HP check, so a dead local player still sees them on
                // ghosts.
                if (sameLevel) ShowOnOthers(spell, at, byte.MaxValue);
                if (GameState.SafeHp(player) <= 0f) return;
                // With a different level, InRange is false, so only looks on the same level and
                // buffs within 12 units take effect.
                if (!AllySpellCatalog.InRange((player.transform.position - at).sqrMagnitude, sameLevel)) return;
                // The sender's power is clamped inside the formulas, so a NaN or out-of-range
                // value ends up within 0..400.
                GiveBuff(player._MyBuffController, spell, msg.Power);
                Applied++;
                Log.Info($"[Ally spells] {spell.Name} from another player reached this player (power {AllySpellCatalog.ClampPower(msg.Power):0})");
            }
            catch (Exception ex) { Fail("receiving an ally spell", ex); }
        }

        /// <summary>
        /// What ScrubForSave removed: each shop item with the list it came from, and each slot
        /// index with the unique id it held, plus that slot list.
        /// </summary>
        private sealed class Undo
        {
            public List<(Il2CppSystem.Collections.Generic.List<ArchiveDef.ShopItemInfo> List, ArchiveDef.ShopItemInfo Item)> Goods;
            public List<(int Slot, int UniqueId)> Slots;
            public Il2CppSystem.Collections.Generic.List<int> SlotList;
        }

        /// <summary>
        /// Returns an undo record for RestoreAfterSave, or null when nothing was removed.
        /// </summary>
        public static object ScrubForSave()
        {
            var undo = new Undo();
            bool live = false;
            // The shop part runs only when shop system data exists; the slot part runs either way.
            try { live = ShopManager.Instance?.ShopSystemData != null; } catch { }
            if (live)
            {
                try
                {
                    var shops = ShopManager.Instance.ShopSystemData._ShopList;
                    if (shops != null)
                        foreach (ArchiveDef.Shop shop in shops)
                        {
                            var items = shop?._ItemList;
                            if (items == null) continue;
                            // Iterates backwards so RemoveAt does not shift entries still to be
                            // checked.
                            for (int i = items.Count - 1; i >= 0; i--)
                            {
                                ArchiveDef.ShopItemInfo it = items[i];
                                if (it == null || AllySpellCatalog.ByShopItem(it._GoodsDefineId) == null) continue;
                                undo.Goods ??= new List<(Il2CppSystem.Collections.Generic.List<ArchiveDef.ShopItemInfo>, ArchiveDef.ShopItemInfo)>();
                                undo.Goods.Add((items, it));
                                items.RemoveAt(i);
                            }
                        }
                }
                catch (Exception ex) { Log.Warn("[Ally spells] save cleanup (shop): " + ex.Message); }
            }
            try
            {
                Il2CppSystem.Collections.Generic.List<int> slots = PlayerSys.Instance?.Archive?._MagicSlots;
                Il2CppSystem.Collections.Generic.List<ArchiveDef.MagicInfo> magic = BackPackManager.Instance?.GetMagicList();
                if (slots != null && magic != null)
                {
                    var defineByUid = new Dictionary<int, int>();
                    foreach (ArchiveDef.MagicInfo info in magic)
                        if (info != null && AllySpellCatalog.ById(info.DefineId) != null) defineByUid[info.UniqueId] = info.DefineId;
                    // The current layout is written to the slot file before the slots are blanked.
                    RememberSlots(slots, defineByUid);
                    if (defineByUid.Count > 0)
                        for (int slot = 0; slot < slots.Count; slot++)
                            if (defineByUid.ContainsKey(slots[slot]))
                            {
                                undo.Slots ??= new List<(int Slot, int UniqueId)>();
                                undo.Slots.Add((slot, slots[slot]));
                                undo.SlotList = slots;
                                // -1 leaves the slot empty; the unique id stays in undo.Slots.
                                slots[slot] = -1;
                            }
                }
            }
            catch (Exception ex) { Log.Warn("[Ally spells] save cleanup (slots): " + ex.Message); }
            if (undo.Goods == null && undo.Slots == null) return null;
            Scrubs++;
            return undo;
        }

        /// <summary>
        /// Remembered slot index for each save index, spell define and unique id.
        /// </summary>
        private static readonly Dictionary<(int Save, int DefineId, int UniqueId), int> _slots = new Dictionary<(int, int, int), int>();
        private static bool _slotsLoaded;
        /// <summary>
        /// Native pointer of the archive whose slots have already been restored; RememberSlots and
        /// RestoreState compare the current archive with it.
        /// </summary>
        private static nint _restoredArchive;
        private static nint _pendingArchive;
        private static float _pendingSince;
        public static int SlotsRestored;

        /// <summary>
        /// Kept in the BepInEx config folder.
        /// </summary>
        private static string SlotFile { get { return Path.Combine(Paths.ConfigPath, "com.ailimit.coop.allyspells.txt"); } }

        /// <summary>
        /// -1 when the index cannot be read, which makes RememberSlots do nothing.
        /// </summary>
        private static int SaveIndex()
        {
            try { return ArchiveManager.DefaultDataIndex; } catch { return -1; }
        }

        private static void LoadSlotFile()
        {
            if (_slotsLoaded) return;
            // The flag is set before reading, so a file that fails to load is not retried.
            _slotsLoaded = true;
            try
            {
                if (!File.Exists(SlotFile)) return;
                foreach (string line in File.ReadAllLines(SlotFile))
                {
                    string[] parts = line.Split(' ');
                    // Each line holds four space-separated integers: save, define, unique id and
                    // slot; any other line is skipped.
                    if (parts.Length != 4 || !int.TryParse(parts[0], out int save) || !int.TryParse(parts[1], out int define)
                        || !int.TryParse(parts[2], out int unique) || !int.TryParse(parts[3], out int slot)) continue;
                    // Keeps only catalog defines and slots 0..15, e.g. "0 990401 7 2" maps save 0,
                    // define 990401, unique 7 to slot 2; a later duplicate line wins.
                    if (AllySpellCatalog.ById(define) != null && slot >= 0 && slot < 16) _slots[(save, define, unique)] = slot;
                }
            }
            catch (Exception ex) { Log.Warn("[Ally spells] slot file: " + ex.Message); }
        }

        /// <summary>
        /// Merges the current slot layout into _slots and rewrites the file only when that changes
        /// the map.
        /// </summary>
        private static void RememberSlots(Il2CppSystem.Collections.Generic.List<int> slots, Dictionary<int, int> defineByUid)
        {
            int save = SaveIndex();
            if (save < 0) return;
            LoadSlotFile();
            var before = new Dictionary<(int Save, int DefineId, int UniqueId), int>(_slots);
            ArchiveDef.ArchiveData archive = PlayerSys.Instance?.Archive;
            // Once this archive has been restored, old entries for this save are dropped so the
            // current layout replaces them; before that they are kept, so a save made first cannot
            // drop them.
            if (archive != null && archive.Pointer == _restoredArchive)
            {
                var stale = new List<(int, int, int)>();
                foreach (var item in _slots.Keys) if (item.Save == save) stale.Add(item);
                foreach (var key in stale) _slots.Remove(key);
            }
            for (int slot = 0; slot < slots.Count; slot++)
                if (defineByUid.TryGetValue(slots[slot], out int define)) _slots[(save, define, slots[slot])] = slot;
            // Compares against the snapshot taken at the start; e.g. unique 7 moving from slot 2
            // to slot 3 changes a value and triggers a write.
            bool same = before.Count == _slots.Count;
            if (same) foreach (var pair in _slots) if (!before.TryGetValue(pair.Key, out int old) || old != pair.Value) { same = false; break; }
            if (same) return;
            try
            {
                var lines = new List<string>();
                foreach (var pair in _slots) lines.Add($"{pair.Key.Save} {pair.Key.DefineId} {pair.Key.UniqueId} {pair.Value}");
                File.WriteAllLines(SlotFile, lines);
            }
            catch (Exception ex) { Log.Warn("[Ally spells] slot file: " + ex.Message); }
        }

        /// <summary>
        /// Undoes ScrubForSave; a null or foreign state is ignored, and each item has its own try.
        /// </summary>
        public static void RestoreAfterSave(object state)
        {
            var undo = state as Undo;
            if (undo == null) return;
            // Items are added back at the end of their lists, so a removed item that was not last
            // comes back in a new position.
            if (undo.Goods != null)
                foreach (var (list, item) in undo.Goods)
                    try { list.Add(item); }
                    catch (Exception ex) { Log.Warn("[Ally spells] save restore (shop): " + ex.Message); }
            // Slot ids go back at their recorded indexes in the same list object.
            if (undo.Slots != null && undo.SlotList != null)
                foreach (var (slot, uniqueId) in undo.Slots)
                    try { undo.SlotList[slot] = uniqueId; }
                    catch (Exception ex) { Log.Warn("[Ally spells] save restore (slots): " + ex.Message); }
        }

        /// <summary>
        /// Diagnostic text: save index, remembered entries, whether the current archive was
        /// restored, and owned unique and define ids.
        /// </summary>
        private static string RestoreState()
        {
            var sb = new StringBuilder();
            try
            {
                LoadSlotFile();
                sb.Append($"save={SaveIndex()} remembered=");
                foreach (var pair in _slots)
                    sb.Append($"{pair.Key.Save}:{pair.Key.DefineId}:u{pair.Key.UniqueId}->{pair.Value},");
                ArchiveDef.ArchiveData this_run = PlayerSys.Instance?.Archive;
                sb.Append($" done={this_run != null && this_run.Pointer == _restoredArchive} owned=");
                var magic = BackPackManager.Instance?.GetMagicList();
                if (magic != null)
                    foreach (ArchiveDef.MagicInfo info in magic)
                        if (info != null) sb.Append($"u{info.UniqueId}:d{info.DefineId},");
            }
            catch (Exception ex) { sb.Append(" err " + ex.Message); }
            return sb.ToString();
        }

        /// <summary>
        /// One-line status with every counter, the restore state and the last cast and error.
        /// </summary>
        public static string Describe()
        {
            return $"allySpells(defines={DefinesAdded} stocked={ShopStocked} casts={Casts} sent={SentToParty} received={Received} applied={Applied} " +
                   $"npcs={NpcsBuffed} looks={LooksShown} scrubs={Scrubs} slotsRestored={SlotsRestored} restore({RestoreState()}) failures={Failures} last='{LastCast}' error='{LastError}')";
        }
    }
}
