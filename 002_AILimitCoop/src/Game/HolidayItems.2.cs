/*
 * Brings the catalog items into the running game and onto characters. Tick runs two timers: a
 * table check every two seconds and, during a session, a dress pass at most four times a second
 * over the local player and each ghost, then pruning. ShopOpened adds or drops item rows in the
 * open shop's sale dictionary; ScrubForSave removes them from every shop's saved list and
 * RestoreAfterSave puts the held rows back, so the two bracket a save. Dress keeps one Dressing
 * per player pointer in _dressed, hides the replaced renderers and builds the hat; Undress
 * reverses it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AILimitCoop.Util;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using HolidayItem = AILimitCoop.Game.HolidayItemCatalog.Item;

namespace AILimitCoop.Game
{
    /// <summary>
    ///     The mod's own equipment: puts the seasonal items into the game's tables
    ///     and shop, keeps their shop rows out of the save, and draws them on the
    ///     characters wearing them.
    /// </summary>
    public static partial class HolidayItems
    {
        /// <summary>
        /// Most recent failure text, shown by Describe; written by Fail and by Dress when no
        /// material or head bone is found.
        /// </summary>
        public static string LastError = "";

        /// <summary>
        /// Counters reported by Describe.
        /// </summary>
        public static int DefinesAdded;
        public static int ShopStocked;
        public static int Bought;
        public static int Scrubs;
        public static int Dressed;
        public static int DressFailures;

        private static nint _config;
        /// <summary>
        /// Next times, on Tick's clock, for the table check and the dress pass; Refit and SetHair
        /// zero _nextDress to force a pass.
        /// </summary>
        private static float _nextDefineCheck;
        private static float _nextDress;
        private static int _missingBase;

        public static void Tick(float now, CoopRuntime rt)
        {
            if (now >= _nextDefineCheck)
            {
                // The next time is set before the call, so a throwing call waits two seconds
                // before retrying instead of failing every tick.
                _nextDefineCheck = now + 2.0f;
                try { EnsureDefines(); }
                catch (Exception ex) { Fail("adding the items to the game's tables", ex); }
            }

            // At most four times a second and only while a session is running.
            if (now < _nextDress || rt == null || !rt.GameActive)
            {
                return;
            }
            _nextDress = now + 0.25f;
            try
            {
                Dress(GameState.LocalPlayer);
                foreach (RemotePlayer r in rt.Ghosts.All)
                {
                    if (r?.PlayerComp != null)
                    {
                        Dress(r.PlayerComp);
                    }
                }

                // Dropping entries whose hat is gone lets the next pass rebuild those hats instead
                // of keeping stale records.
                PruneDressed();
            }
            catch (Exception ex) { Fail("dressing a character", ex); }
        }

        private static void Fail(string what, Exception ex)
        {
            // Table errors land in DressFailures too; only the first five are logged, so a fault
            // repeating every tick stops flooding the log and survives only in LastError.
            DressFailures++;
            LastError = what + ": " + ex.Message;
            if (DressFailures <= 5)
            {
                Log.Warn("[Holiday items] " + LastError);
            }
        }

        /// <summary>The text for a text id the mod added, in the game's current language.</summary>
        public static string Text(int id)
        {
            // Falls back to the English text when the manager is missing or reading the language
            // throws.
            bool zh = false;
            try
            {
                SystemLanguage l =
                    LocalizationManager.Instance?.CurLanguage ?? SystemLanguage.English;
                zh = l == SystemLanguage.ChineseSimplified ||
                     l == SystemLanguage.Chinese ||
                     l == SystemLanguage.ChineseTraditional;
            }
            catch
            {
            }
            return HolidayItemCatalog.Text(id, zh);
        }

        /// <summary>
        ///     The icon sprite for an item's icon name, made once from the embedded
        ///     picture. Returns null where the name is not ours or the picture will not load.
        /// </summary>
        public static Sprite Icon(string name)
        {
            // Names that are not ours return null before the cache, so _icons only ever holds our
            // sprites.
            HolidayItem item = HolidayItemCatalog.ByIcon(name);
            if (item == null)
            {
                return null;
            }

            // A cached sprite that is no longer alive is rebuilt instead of returned.
            if (_icons.TryGetValue(name, out Sprite s) && s.Alive())
            {
                return s;
            }

            // The file name comes from Key, not IconName: "witch-hat" gives "icon_witchhat.png".
            byte[] png = HolidayAssets.Bytes("icon_" + item.Key.Replace("-", "") + ".png");
            if (png == null)
            {
                return null;
            }

            // LoadImage resizes the 2x2 texture to the picture's size; the true argument marks it
            // non-readable after upload.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
            if (!ImageConversion.LoadImage(t, png, true))
            {
                return null;
            }

            // Texture and sprite both survive scene loads, which keeps cached entries usable
            // across scenes.
            UnityEngine.Object.DontDestroyOnLoad(t);
            // The rect spans the whole image, the pivot is its centre and 100 pixels make one
            // unit.
            s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f),
                              100f);
            s.name = name;
            UnityEngine.Object.DontDestroyOnLoad(s);
            _icons[name] = s;
            return s;
        }

        private static readonly Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>();

        /// <summary>
        ///     A shop has been opened: put the items in season that the player does
        ///     not own yet into its sale list, and take out those that should no
        ///     longer be there.
        /// </summary>
        public static void ShopOpened(int shopId)
        {
            // Edits the current shop's sale dictionary; shopId only picks which items apply, so it
            // must be that shop's id.
            ShopInfo info = ShopManager.Instance?.CurrentShop;
            Il2CppSystem.Collections.Generic.Dictionary<int, ArchiveDef.ShopItemInfo> sale =
                info?.ShopItemsDic;
            if (sale == null)
            {
                return;
            }

            foreach (HolidayItem item in HolidayItemCatalog.All)
            {
                if (item.ShopId != shopId)
                {
                    continue;
                }

                // An owned item counts as out of season, so a bought hat leaves the list the next
                // time the shop opens.
                bool inSeason = HolidayItemCatalog.InShop(item, DateTime.Now) && !Owns(item.Id);
                bool onSale = sale.ContainsKey(item.ShopItemId);

                if (inSeason && !onSale)
                {
                    // The game's config must already hold a shop define for the row id; without it
                    // the item is skipped quietly.
                    GameDef.ShopItemInfoDefine data =
                        GlobalConfig.ConfigData?.GetShopItemInfoByID(item.ShopItemId, null);
                    if (data == null)
                    {
                        continue;
                    }

                    // A fresh row with a bought count of zero is made each time the item is
                    // stocked.
                    var row = new ArchiveDef.ShopItemInfo
                    {
                        _GoodsDefineId = item.ShopItemId,
                        _ItemDefineId = item.Id,
                        _BoughtCount = 0,
                        _ShopItemDefine = data
                    };
                    sale[item.ShopItemId] = row;
                    ShopStocked++;
                    Log.Info($"[Holiday items] {item.Name} is on sale at shop {shopId} for {item.Price} crystals");
                }
                else if (!inSeason && onSale)
                {
                    // Out of season or already owned: the row leaves the sale list.
                    sale.Remove(item.ShopItemId);
                }
            }
        }

        /// <summary>Whether the player's backpack already holds the headwear.</summary>
        private static bool Owns(int id)
        {
            // Any exception reads as not owned, which keeps the item on sale.
            try
            {
                Il2CppSystem.Collections.Generic.List<ArchiveDef.HeadwearInfo> ours =
                    BackPackManager.Instance?.GetHeadwearList();
                if (ours != null)
                {
                    foreach (ArchiveDef.HeadwearInfo h in ours)
                    {
                        if (h != null && h.DefineId == id)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        ///     Takes the mod's rows out of every shop's item list before the game
        ///     saves, and returns them so RestoreAfterSave can put them back.
        /// </summary>
        public static object ScrubForSave()
        {
            // Pairs each removed row with the list it came from; stays null, and is returned as
            // null, when no row matched.
            List<(Il2CppSystem.Collections.Generic.List<ArchiveDef.ShopItemInfo>, ArchiveDef.ShopItemInfo)> held = null;
            bool live = false;
            try { live = ShopManager.Instance?.ShopSystemData != null; }
            catch {}
            if (!live)
            {
                return null;
            }

            try
            {
                Il2CppSystem.Collections.Generic.List<ArchiveDef.Shop> shops =
                    ShopManager.Instance.ShopSystemData._ShopList;
                if (shops == null)
                {
                    return null;
                }

                foreach (ArchiveDef.Shop shop in shops)
                {
                    Il2CppSystem.Collections.Generic.List<ArchiveDef.ShopItemInfo> rows = shop?._ItemList;
                    if (rows == null)
                    {
                        continue;
                    }

                    // Walking backwards keeps RemoveAt from shifting indices not yet visited: with
                    // ours at 0 and 2 in a list of three, 2 goes, 1 stays, 0 goes.
                    for (
                        int j = rows.Count - 1;
                        j >= 0;
                        j--
                    )
                    {
                        ArchiveDef.ShopItemInfo info = rows[j];
                        // Rows are recognised by their goods id through ByShopItem.
                        if (info == null || HolidayItemCatalog.ByShopItem(info._GoodsDefineId) == null)
                        {
                            continue;
                        }

                        (held ?? (held = new List<ValueTuple<
                                                Il2CppSystem.Collections.Generic.List<ArchiveDef.ShopItemInfo>,
                                                ArchiveDef.ShopItemInfo>>()))
                            .Add((rows, info));
                        rows.RemoveAt(j);
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows removed before the exception are still returned in held, so the restore can
                // put them back.
                Log.Warn("[Holiday items] save cleanup: " + ex.Message);
            }

            // Scrubs counts saves that removed at least one row.
            if (held != null)
            {
                Scrubs++;
            }

            return held;
        }

        public static void RestoreAfterSave(object state)
        {
            // Anything else, including the null ScrubForSave returns when nothing was removed, is
            // ignored.
            if (!(state
                      is List<(Il2CppSystem.Collections.Generic.List<ArchiveDef.ShopItemInfo>,
                            ArchiveDef.ShopItemInfo)>
                      held))
            {
                return;
            }

            foreach ((Il2CppSystem.Collections.Generic.List<ArchiveDef.ShopItemInfo> rows,
                      ArchiveDef.ShopItemInfo row) in held)
            {
                try
                {
                    // Each row goes back at the end of its list, not at its old index; each add
                    // has its own try so one failure does not stop the rest.
                    rows.Add(row);
                }
                catch (Exception ex)
                {
                    Log.Warn("[Holiday items] save restore: " + ex.Message);
                }
                }
        }

        // One entry per player object, keyed by its pointer.
        private static readonly Dictionary<nint, Dressing> _dressed = new Dictionary<nint, Dressing>();
        /// <summary>
        /// Scratch list reused by PruneDressed, so removal happens after the dictionary walk rather
        /// than during it.
        /// </summary>
        private static readonly List<nint> _gone = new List<nint>();

        /// <summary>
        ///     Clothe one character with the item its head slot holds, and take the
        ///     item off again once it is no longer worn.
        /// </summary>
        private static void Dress(Player p)
        {
            if (p == null)
            {
                return;
            }

            EquipmentAvatarInfo info = p.EquipmentHeadInfo;
            // -1 when the character has no head info, which matches no item.
            int worn = info?.EquipmentDefineId ?? -1;

            HolidayItem item = HolidayItemCatalog.ByDefine(worn);
            GameObject dress = info?.Root;
            _dressed.TryGetValue(p.Pointer, out Dressing had);

            // A missing or no-longer-alive slot root is treated like an empty slot.
            bool sealedSet = (object)dress == null || !dress.Alive();
            if (item == null || sealedSet)
            {
                if (had != null)
                {
                    Undress(p.Pointer, had);
                }

                return;
            }

            // Same item, same slot root and a live hat mean nothing changed; a new root for the
            // same item forces a rebuild on it.
            if (had != null && had.Item == item.Id && had.ItemRoot == dress.Pointer && had.Hat.Alive())
            {
                return;
            }

            if (had != null)
            {
                Undress(p.Pointer, had);
            }

            // The entry is stored before the hat is built, so renderers hidden below stay recorded
            // for Undress even if a later step returns early.
            had =
                new Dressing
                {
                    Item = item.Id, ItemRoot = dress.Pointer
                };
            _dressed[p.Pointer] = had;

            Material source = null;
            SkinnedMeshRenderer reference = null;

            // Renderers named in HideRenderers are hidden and supply the source material and
            // skinned reference, first one found; with HideAll every other renderer is hidden too
            // but supplies nothing.
            void Consider(Renderer r)
            {
                if (r == null)
                {
                    return;
                }

                bool cover = Array.IndexOf(item.HideRenderers, r.name) >= 0;
                if (!cover && !item.HideAll)
                {
                    return;
                }

                if (cover)
                {
                    source ??= r.sharedMaterial;
                    reference ??= r.TryCast<SkinnedMeshRenderer>();
                }

                r.enabled = false;
                had.Hidden.Add(r);
            }

            if (info.SkinnedMeshRenderer != null)
            {
                foreach (SkinnedMeshRenderer r in info.SkinnedMeshRenderer)
                {
                    Consider(r);
                }
            }

            if (info.ExtendRenderer != null)
            {
                foreach (Renderer r in info.ExtendRenderer)
                {
                    Consider(r);
                }
            }

            // With no named renderer found, the first non-null skinned renderer lends its material
            // even though it stays visible.
            if (source == null && info.SkinnedMeshRenderer != null)
            {
                foreach (SkinnedMeshRenderer r in info.SkinnedMeshRenderer)
                {
                    if (r != null)
                    {
                        source = r.sharedMaterial;
                        break;
                    }
                }
            }

            Transform bodyRoot = GameState.SafeRoot(p);
            Transform head = HeadBone(reference, bodyRoot);
            // The entry stays in _dressed with no hat and its renderers still hidden.
            if (source == null || head == null)
            {
                DressFailures++;
                LastError = "no material or head bone";
                return;
            }

            // A null result counts a failure but leaves LastError as it was.
            HolidayAssets a = HolidayAssets.For(item, source);
            if (a == null)
            {
                DressFailures++;
                return;
            }

            // The layer comes from the first hidden renderer, else from the head bone, so the hat
            // renders on the layer of what it replaces.
            var go = new GameObject("ModHoliday_" + item.Key)
            {
                layer = had.Hidden.Count > 0 ? had.Hidden[0].gameObject.layer : head.gameObject.layer
            };
            // The lining is a child with the same layer and its own mesh and material.
            AddPart(go, a.Mesh, a.Material, had);
            if (a.Lining != null)
            {
                var lining = new GameObject("Lining") { layer = go.layer };
                lining.transform.SetParent(go.transform, false);
                AddPart(lining, a.Lining, a.LiningMaterial, had);
            }

            Place(go.transform, head, reference, bodyRoot, item);
            had.Hat = go;
            Dressed++;
            Log.Info(
                $"[Holiday items] {item.Name} put on a {(GameState.IsLocalPlayer(p) ? "local" : "teammate's")} character");
        }

        /// <summary>
        /// Shadow mode and rendering layer mask are copied from the first hidden renderer; with
        /// none hidden the new renderer keeps its defaults.
        /// </summary>
        private static void AddPart(GameObject go, Mesh mesh, Material mat, Dressing d)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            if (d.Hidden.Count > 0)
            {
                r.shadowCastingMode = d.Hidden[0].shadowCastingMode;
                r.renderingLayerMask = d.Hidden[0].renderingLayerMask;
            }
        }

        // The head bone, looked up among the reference renderer's bones first and
        // the body's transforms after that.
        private static Transform HeadBone(SkinnedMeshRenderer reference, Transform bodyRoot)
        {
            // The bone name must match exactly; any exception while reading bones falls through to
            // the transform search.
            try
            {
                Il2CppReferenceArray<Transform> bones = reference?.bones;
                if (bones != null)
                {
                    foreach (Transform t in bones)
                    {
                        if (t != null && t.name == "Bip001 Head")
                        {
                            return t;
                        }
                    }
                }
            }
            catch
            {
            }

            if (bodyRoot == null)
            {
                return null;
            }

            // Inactive transforms are included, and the first match in hierarchy order wins.
            foreach (Transform t in bodyRoot.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Bip001 Head")
                {
                    return t;
                }
            }

            return null;
        }

        /// <summary>
        ///     Parent the hat to the head bone and place it by the item's height,
        ///     forward offset, yaw and scale.
        /// </summary>
        private static void Place(Transform hat, Transform head, SkinnedMeshRenderer reference, Transform bodyRoot, HolidayItem item)
        {
            // Facing is flattened onto the horizontal plane; a squared length under 0.0001 (length
            // under 0.01) falls back to world forward.
            Vector3 forward = bodyRoot != null ? bodyRoot.forward : head.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = Vector3.forward;
            }

            forward.Normalize();

            // Yaw turns the hat about world up after it is aligned with the facing.
            Quaternion rot = Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(0f, item.Yaw, 0f);

            // Starts from the head's live matrix; when the head is among the reference's bones,
            // its bind-pose matrix replaces it, so placement follows the rest pose rather than the
            // current animation frame.
            Matrix4x4 headWorld = head.localToWorldMatrix;
            try
            {
                Il2CppReferenceArray<Transform> bones = reference?.bones;
                Il2CppStructArray<Matrix4x4> poses = reference?.sharedMesh?.bindposes;
                if (bones != null && poses != null)
                {
                    for (int i = 0; i < bones.Length && i < poses.Length; i++)
                    {
                        if (bones[i] != null && bones[i].Pointer == head.Pointer)
                        {
                            // the head's matrix taken from the renderer's bind pose
                            headWorld = reference.transform.localToWorldMatrix * poses[i].inverse;
                            break;
                        }
                    }
                }
            }
            catch
            {
            }

            // Example: head origin at (0, 1.6, 0) facing +Z with the witch hat's Height 0.19 and
            // Forward 0 gives (0, 1.79, 0).
            Vector3 worldPos = headWorld.MultiplyPoint3x4(Vector3.zero) + Vector3.up * item.Height +
                               forward * item.Forward;
            // The inverse maps the world point and rotation into the head's frame before
            // parenting.
            Matrix4x4 back = headWorld.inverse;

            // Parenting without keeping world position lets the local values below set the pose;
            // the scale is local, so the head's own scale multiplies it.
            hat.SetParent(head, false);
            hat.localPosition = back.MultiplyPoint3x4(worldPos);
            hat.localRotation = back.rotation * rot;
            hat.localScale = Vector3.one * item.Scale;
        }

        private static void Undress(nint player, Dressing d)
        {
            // The entry is removed first, so a throw while destroying the hat cannot leave it
            // behind.
            _dressed.Remove(player);
            try
            {
                if (d.Hat.Alive())
                {
                    Renderer.Destroy(d.Hat);
                }
            }
            catch
            {
            }

            // Each renderer is re-enabled in its own try, so one failure does not leave the rest
            // hidden.
            foreach (Renderer r in d.Hidden)
            {
                try
                {
                    if (r.Alive())
                    {
                        r.enabled = true;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>Drops the entries whose hat no longer exists.</summary>
        private static void PruneDressed()
        {
            if (_dressed.Count == 0)
            {
                return;
            }

            _gone.Clear();
            foreach (KeyValuePair<nint, Dressing> kv in _dressed)
            {
                if (!kv.Value.Hat.Alive())
                {
                    _gone.Add(kv.Key);
                }
            }

            foreach (nint p in _gone)
            {
                _dressed.Remove(p);
            }
        }

        /// <summary>
        ///     Set the placement values, then take every hat off so the next dress
        ///     pass puts them on again with the new ones.
        /// </summary>
        public static void Refit(HolidayItem item, float scale, float height, float forward)
        {
            // The values are written into the shared catalog item, so every character and every
            // later pass uses them.
            item.Scale = scale;
            item.Height = height;
            item.Forward = forward;
            UndressAll();
            // Zero makes the next Tick run the dress pass at once.
            _nextDress = 0f;
        }

        /// <summary>A description of every character's head slot and drawn head renderers.</summary>
        public static string DescribeHeads(CoopRuntime rt)
        {
            // Builds one segment per character, e.g. "local: define=990301 root=... drawn=[...]
            // dressed=990301 | ".
            var sb = new StringBuilder();
            void One(string who, Player p)
            {
                if (p == null)
                {
                    return;
                }

                EquipmentAvatarInfo info = p.EquipmentHeadInfo;
                sb.Append(who)
                  .Append(": define=")
                  .Append(info?.EquipmentDefineId ?? -1)
                  .Append(" root=")
                  .Append(info?.Root.Alive() != true
                              ? "none"
                              : info.Root.name + "#" + info.Root.GetInstanceID() +
                                (info.Root.gameObject.activeInHierarchy ? "" : "(inactive)"));
                Transform body = GameState.SafeRoot(p);
                if (body != null)
                {
                    sb.Append(" drawn=[");
                    // Only renderers on active objects that are enabled are listed.
                    foreach (Renderer r in body.GetComponentsInChildren<Renderer>(false))
                    {
                        if (r == null || !r.enabled)
                        {
                            continue;
                        }

                        string n = r.name;
                        // Keeps names containing hat, helm or hair in any case, plus the hat
                        // objects themselves; the hat's child lining, named "Lining", is not
                        // listed.
                        if (n.IndexOf("Hat", StringComparison.OrdinalIgnoreCase) < 0 &&
                            n.IndexOf("helm", StringComparison.OrdinalIgnoreCase) < 0 &&
                            n.IndexOf("hair", StringComparison.OrdinalIgnoreCase) < 0 && !n.StartsWith("ModHoliday_"))
                        {
                            continue;
                        }

                        Transform t = r.transform;
                        // Climbs to the direct child of the body, naming which part of the body
                        // holds the renderer.
                        while (t.parent != null && t.parent != body)
                        {
                            t = t.parent;
                        }

                        sb.Append(n).Append('@').Append(t.name).Append('#').Append(t.GetInstanceID()).Append(' ');
                    }

                    sb.Append(']');
                }

                if (_dressed.TryGetValue(p.Pointer, out Dressing d))
                {
                    sb.Append(" dressed=").Append(d.Item).Append(d.Hat.Alive() ? "" : "(gone)");
                }

                sb.Append(" | ");
            }

            One("local", GameState.LocalPlayer);
            if (rt != null)
            {
                foreach (RemotePlayer r in rt.Ghosts.All)
                {
                    if (r?.PlayerComp != null)
                    {
                        One("peer " + r.Peer.Id, r.PlayerComp);
                    }
                }
            }

            return sb.ToString();
        }

        public static void SetHair(HolidayItem item, bool shown)
        {
            // Hair and other head renderers are hidden when shown is false; then every hat is
            // taken off and the next pass rebuilds with the new setting.
            item.HideAll = !shown;
            UndressAll();
            _nextDress = 0f;
        }

        private static void UndressAll()
        {
            // Undress() removes entries; iterating a snapshot keeps the
            // iteration away from that removal.
            foreach (KeyValuePair<nint, Dressing> kv in new List<KeyValuePair<nint, Dressing>>(_dressed))
            {
                Undress(kv.Key, kv.Value);
            }
        }

        public static string Describe()
        {
            // inSeason reports the witch hat's window only.
            return
                $"holidayItems(defines={DefinesAdded} stocked={ShopStocked} scrubs={Scrubs} dressed={Dressed} wearing={_dressed.Count} " +
                $"failures={DressFailures} inSeason={HolidayItemCatalog.InShop(HolidayItemCatalog.WitchHat, DateTime.Now)} error='{LastError}')";
        }

        /// <summary>One character's hat and the renderers it was made to take the place of.</summary>
        private sealed class Dressing
        {
            public nint ItemRoot;   // the head slot's root object the hat was made for
            /// <summary>
            /// Item id compared in Dress to tell whether the worn item changed.
            /// </summary>
            public int               Item;
            /// <summary>
            /// Unset until the build in Dress completes.
            /// </summary>
            public GameObject        Hat;
            /// <summary>
            /// Renderers switched off for this hat, switched back on by Undress; the first also
            /// lends its layer, shadow mode and rendering layer mask to the hat.
            /// </summary>
            public readonly List<Renderer> Hidden = new List<Renderer>();
        }
    }
}
