/*
 * Installs Harmony prefixes, postfixes and finalizers on the game's methods and routes their calls
 * into the co-op runtime. Apply walks every nested class that carries a HarmonyPatch attribute and
 * gives it a group through GroupOf. It skips the class if that group is not enabled in
 * CoopConfig.PatchGroups or if IsUnsafeNativeTarget flags the native body, and patches the rest,
 * counting each outcome. Many patches either skip the game's method when its target is a remote
 * player's clone (a ghost) or a remote monster, or hand the call to a subsystem reached through
 * CoopRuntime.Instance, keeping the game's own behaviour when that instance is null. Several hooks
 * carry a value across the game call: a prefix saves it into __state and a finalizer puts it back,
 * so scopes such as BossRewardSync.Current and the PvP lock flags stay balanced even when the
 * game's method throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using AILimitCoop.UI;
using Il2CppInterop.Runtime.InteropTypes;
using Logic.RoguelikeAbility;
using Logic.BossRush;
using UnityEngine;
using BehaviorDesigner.Runtime;
using BehaviorDesigner.Runtime.Tasks;
using HarmonyLib;
using SenseGame;
using LevelEdit;

namespace AILimitCoop.Game
{
    /// <summary>
    /// Harmony patches, classified into groups.
    ///
    /// A patch is applied only when its group, or "All", is listed in PatchGroups, so a risky
    /// hook category can be switched off from the config without a rebuild:
    ///
    ///   Lifecycle  - procedure / scene start-stop, archive save gate, main-player rebinding
    ///   Ghost      - hooks that keep the game from driving a remote player's clone
    ///   Monster    - remote monsters, encounters, rewards, roguelike layout
    ///   Hit        - everything else (hit routing, PvP)
    ///   Overlay    - menu input focus
    /// </summary>
    public static class Hooks
    {
        /// <summary>
        /// Created once in Apply under a fixed Harmony id; every patch class is attached through
        /// this instance.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// Filled only by Apply: Applied counts classes Harmony patched without throwing, and
        /// Failed counts classes whose CreateClassProcessor(...).Patch() threw.
        /// </summary>
        public static int Applied, Failed;

        // Recorded by the patches themselves so live verification can tell "the hook fired and
        // did its job" apart from "the game never called it".
        public static int GhostExecuteSkips;
        /// <summary>
        /// Incremented by the PlayerUtility.IsExecute finalizer each time it swallows an exception
        /// from the execution scan.
        /// </summary>
        public static int ExecuteScanFaults;
        /// <summary>
        /// Apply increments this in two cases, a disabled group and a native target judged unsafe,
        /// so the number alone does not tell which; the Debug and Warn log lines do.
        /// </summary>
        public static int Skipped;
        /// <summary>
        /// Shared by the PlayerShowState, PlayerTimeLineShowState and PlayerDeadState OnEnter
        /// prefixes and by the Player.Sleep prefix; each increment is one call skipped because its
        /// owner was a ghost.
        /// </summary>
        public static int GhostShowStateBlocked;

        /// <summary>
        /// Counts calls that passed the ghost filter and went on to run: Player.OnUpdate here,
        /// Player.OnCustomUpdate and PlayerMachine.CustomUpdate on the next two fields.
        /// </summary>
        public static int LocalPlayerUpdates;
        public static int LocalPlayerCustomUpdates;
        public static int LocalMachineUpdates;
        /// <summary>
        /// Read-throughs of the counters kept on the Player_AddEvent_MagicDiagnostics patch class,
        /// exposed here next to the other diagnostics.
        /// </summary>
        internal static int MagicPressesAccepted => Player_AddEvent_MagicDiagnostics.Accepted;
        internal static int MagicPressesDropped => Player_AddEvent_MagicDiagnostics.Dropped;
        /// <summary>
        /// Mirrors the refusal counter kept by the PortalBase.CheckTarget postfix.
        /// </summary>
        public static int PortalGhostsRefused => Portal_OnlyLocalPlayer.GhostsRefused;

        /// <summary>
        /// Interactive-state ID whose State is returned by the SaveProgress delegate that
        /// InstallRogueProgress installs.
        /// </summary>
        private const int FurnaceProgressState = 310003;

        /// <summary>
        /// True only when a runtime exists, it has a Guardians manager and StandsDown returns true;
        /// a missing runtime or manager reads as false, so the Boss1208 prefixes then let the
        /// game's methods run.
        /// </summary>
        internal static bool GuardianManagerStandsDown() =>
            CoopRuntime.Instance?.Guardians?.StandsDown() == true;

        /// <summary>
        /// Picks the config group for a patch class: an explicit PatchGroup attribute wins,
        /// otherwise the class name prefix decides. Examples traced through the rules:
        /// "ArchiveManager_Save" gives Lifecycle, "PlayerMachine_FootL" gives Ghost,
        /// "Monster_OnUpdate" gives Monster, "Monster_SetTarget" gives Hit.
        /// </summary>
        public static string GroupOf(Type t)
        {
            // An attribute overrides every name rule, so a class named "Player_..." with
            // [PatchGroup("Monster")] lands in Monster, not Ghost.
            var a = (PatchGroupAttribute)Attribute.GetCustomAttribute(t, typeof(PatchGroupAttribute));
            if (a != null) return a.Group;
            // Name rules apply only to classes without the attribute, checked in the order below;
            // the first matching rule returns.
            var n = t.Name;
            if (n.StartsWith("InputVisualizer_")) return "Overlay";
            if (n.StartsWith("ProcedureManager_") || n.StartsWith("LevelLoadManager_") ||
                n.StartsWith("LocalPlayerController_"))
                return "Lifecycle";
            // The read-only save guards live here so they can be switched together with the other
            // lifecycle hooks.
            if (n.StartsWith("ArchiveManager_") || n.StartsWith("PlayerSys_"))
                return "Lifecycle";
            // Player and player-machine hooks keep the game away from remote players' clones.
            if (n.StartsWith("Player_") || n.StartsWith("PlayerMachine_"))
                return "Ghost";
            // Remote-monster rendering/state: required once we receive other clients' monsters.
            if (n.StartsWith("MonsterMachine_") || n.StartsWith("Monster_On") || n == "Monster_DecreaseHp")
                return "Monster";
            // Everything unmatched, e.g. "BossReward_MonsterDrop", "Pvp_AttackFilter",
            // "World_LiftStart" and "PlayerUtility_IsExecute" (which does not start with
            // "Player_"), ends up in Hit.
            return "Hit";
        }

        // The game method a patch class targets, so it can be inspected before patching.
        private static MethodBase ResolveTarget(Type patchClass)
        {
            // Any reflection failure yields null, which IsUnsafeNativeTarget treats as nothing to
            // inspect, so a resolution problem never blocks the patch itself.
            try
            {
                // GetFromType reads the class's HarmonyPatch attributes and Merge folds them into
                // one description holding declaring type, method name and, when the attribute
                // lists them, argument types.
                var hm = HarmonyMethod.Merge(patchClass.GetFromType());
                // A class whose attributes give no type or no method name cannot be looked up
                // here.
                if (hm?.declaringType == null || string.IsNullOrEmpty(hm.methodName))
                    return null;
                // DeclaredMethod searches only members declared on that type; the argument types
                // from the attribute, when present, pick one overload, such as the parameterless
                // SetCannotCache for an empty Type array.
                return AccessTools.DeclaredMethod(hm.declaringType, hm.methodName,
                    hm.argumentTypes, null);
            }
            catch { return null; }
        }

        /// <summary>
        /// Finds the static IntPtr field that the interop wrapper keeps for a method, named
        /// NativeMethodInfoPtr_&lt;method&gt;_&lt;suffix&gt;; IsUnsafeNativeTarget reads the native
        /// code address through it.
        /// </summary>
        private static FieldInfo FindMethodInfoField(MethodBase target)
        {
            var type = target.DeclaringType;
            // A target without a declaring type has no wrapper fields to search.
            if (type == null) return null;

            // The trailing underscore keeps "Load" from matching fields of "LoadAll":
            // "NativeMethodInfoPtr_Load_" is not a prefix of "NativeMethodInfoPtr_LoadAll_...".
            var prefix = "NativeMethodInfoPtr_" + target.Name + "_";
            var candidates = new List<FieldInfo>();
            foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // nint and IntPtr are the same type, so this keeps only pointer fields with the
                // right name prefix.
                if (field.FieldType == typeof(nint) && field.Name.StartsWith(prefix, StringComparison.Ordinal))
                    candidates.Add(field);
            }
            // No matching field: the caller logs this and lets Harmony patch without native
            // inspection.
            if (candidates.Count == 0) return null;
            // One candidate means the method has no overloads among the wrapper fields, so no
            // suffix matching is needed.
            if (candidates.Count == 1) return candidates[0];

            // Overloads: take the field whose suffix names the parameter types in order.
            var parameters = target.GetParameters();
            // Several suffixes can match, e.g. any suffix matches an empty parameter list. The
            // shortest matching suffix names the fewest extra types, so it is preferred.
            FieldInfo best = null;
            foreach (var field in candidates)
            {
                // Only the suffix after the method name is scanned, e.g.
                // "Public_Void_Int32_String_0" for a field of Foo(int, string).
                var suffix = field.Name.Substring(prefix.Length);
                int pos = 0;
                bool match = true;
                foreach (var p in parameters)
                {
                    // ref and out parameters are matched by their element type, so a ref float
                    // parameter is searched as "Single".
                    var pt = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
                    // Generic type names carry a backtick and arity, such as List`1; the wrapper
                    // field spells that with an underscore, so the search uses "List_1".
                    var typeName = pt.Name.Replace("`", "_");
                    // Searching from pos forces the types to appear in declaration order. For
                    // Foo(int, string) the suffix "Public_Void_0" fails at "Int32", while
                    // "Public_Void_Int32_String_0" finds Int32 at 12, moves pos to 17 and then
                    // finds String.
                    int at = suffix.IndexOf(typeName, pos, StringComparison.Ordinal);
                    if (at < 0)
                    {
                        match = false;
                        break;
                    }
                    pos = at + typeName.Length;
                }
                // Among matching fields the shortest full name wins, so with two matches of
                // lengths 40 and 52 the 40-character field is chosen.
                if (match && (best == null || field.Name.Length < best.Name.Length))
                    best = field;
            }
            if (best != null) return best;
            // When no suffix matched, the field that GetFields listed first among the candidates
            // is used instead of giving up.
            return candidates[0];
        }

        /// <summary>
        /// Returns true with a reason when the target's native body should not be patched; every
        /// other outcome, including each failure to inspect, returns false so Harmony still tries.
        /// Side effect: the first patch name to reach a native address is recorded as its owner.
        /// </summary>
        public static bool IsUnsafeNativeTarget(MethodBase target, string patchName, out string reason)
        {
            reason = null;
            // A null target comes from ResolveTarget failing; Harmony then reports its own error
            // when patching.
            if (target == null) return false;   // AccessTools miss: let Harmony fail normally.

            try
            {
                var infoField = FindMethodInfoField(target);
                if (infoField == null)
                {
                    Util.Log.Debug($"[Hooks] no NativeMethodInfoPtr field for {patchName}");
                    return false;
                }

                // The field holds the address of the native method-info record; zero means no
                // record is available, so nothing is read.
                var infoPtr = (IntPtr)infoField.GetValue(null);
                if (infoPtr == IntPtr.Zero) return false;

                // Reads the first pointer-sized value of that record, which this code treats as
                // the entry address of the method's native code.
                var native = System.Runtime.InteropServices.Marshal.ReadIntPtr(infoPtr);
                if (native == IntPtr.Zero) return false;

                // Only the first 8 bytes are read; every check below looks at no more than those
                // bytes.
                var prologue = new byte[8];
                for (int k = 0; k < prologue.Length; k++)
                    prologue[k] = System.Runtime.InteropServices.Marshal.ReadByte(native, k);
                // BitConverter.ToString writes the bytes as hyphen-separated hex pairs, which
                // appear in the trace log and in the empty and tiny reasons.
                var ps = BitConverter.ToString(prologue);
                Util.Log.Trace($"{patchName}: native {native.ToInt64():X} [{ps}]");

                // Two patch classes whose targets resolve to the same native address would both
                // patch one body, so the second one is refused and its reason names the first
                // owner.
                if (_nativeOwners.TryGetValue(native, out var owner))
                {
                    reason = $"shares native code with {owner} at {native.ToInt64():X}";
                    return true;
                }
                // Ownership is recorded before the prologue checks, so an address stays claimed
                // even when the checks below then refuse its first patch.
                _nativeOwners[native] = patchName;

                // The byte patterns tested here and in the next two checks are the ones the reason
                // strings name: a return as the very first instruction, the listed
                // clear-and-return pair, and the two jump forms.
                if (prologue[0] == 0xC3 || prologue[0] == 0xC2)
                {
                    reason = $"empty function ({ps})"; return true;
                }
                if (prologue[0] == 0x33 && prologue[1] == 0xC0 && (prologue[2] == 0xC3 || prologue[2] == 0xC2))
                {
                    reason = "trivial function (xor eax,eax; ret)"; return true;
                }
                if (prologue[0] == 0xE9 || (prologue[0] == 0xFF && prologue[1] == 0x25))
                {
                    reason = "jump thunk"; return true;
                }

                // A 'ret' within the first few bytes marks a body that returns almost immediately.
                for (int k = 1; k < 6; k++)
                {
                    if (prologue[k] == 0xC3 || prologue[k] == 0xC2)
                    {
                        // A body opening with a REX-prefixed instruction is not treated as tiny.
                        bool hasRealBody = prologue[0] == 0x48 || prologue[0] == 0x40 || prologue[0] == 0x4C;
                        if (!hasRealBody)
                        {
                            reason = $"tiny function ({ps})"; return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failed reads are only logged at Debug level; the method then returns false, so
                // the patch is still attempted.
                Util.Log.Debug($"[Hooks] native inspection of {patchName} failed: {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Builds the Harmony instance and applies every enabled, inspectable patch class exactly
        /// once per call, logging a one-line summary with the three counters at the end.
        /// </summary>
        public static void Apply()
        {
            _harmony = new Harmony("com.ailimit.coop");
            // A missing config entry gives an empty string, an empty enabled set, and so every
            // patch class is skipped.
            var groups = CoopConfig.PatchGroups?.Value ?? "";
            // Entries are split on commas, spaces and semicolons and compared case-insensitively,
            // so "Ghost; monster" enables both the Ghost and the Monster groups.
            var enabled = new HashSet<string>(
                groups.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.OrdinalIgnoreCase);

            // Only classes nested in Hooks are considered; FrameHooks and PatchGroupAttribute
            // carry no HarmonyPatch attribute and are passed over by the check below.
            foreach (var type in typeof(Hooks).GetNestedTypes(
                BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (!type.IsClass) continue;
                if (!type.GetCustomAttributes(typeof(HarmonyPatch), true).Any()) continue;

                var group = GroupOf(type);
                // Listing "All" in any letter case enables every group, including Hit, which has
                // no attribute of its own.
                if (!enabled.Contains(group) && !enabled.Contains("All"))
                {
                    Skipped++;
                    Util.Log.Debug($"[Hooks] skipping {type.Name} (group {group} disabled)");
                    continue;
                }

                // Native inspection happens after the group check, so disabled classes never claim
                // an address in _nativeOwners.
                if (IsUnsafeNativeTarget(ResolveTarget(type), type.Name, out var unsafeReason))
                {
                    Skipped++;
                    Util.Log.Warn($"[Hooks] not patching {type.Name}: {unsafeReason}");
                    continue;
                }
                try
                {
                    // A throw is caught per class, so one failing patch is counted and logged
                    // while the remaining classes are still patched.
                    _harmony.CreateClassProcessor(type).Patch();
                    // MenuInputFocus is told about every installed class name, not only the
                    // Overlay ones.
                    MenuInputFocus.HookInstalled(type.Name);
                    Applied++;
                    Util.Log.Trace($"patched {type.Name}");
                }
                catch (Exception e)
                {
                    Failed++;
                    Util.Log.Warn($"[Hooks] patch {type.Name} failed: {e.GetType().Name}: {e.Message}");
                }
            }
            Util.Log.Msg($"[Hooks] {Applied} patches applied, {Failed} failed, {Skipped} skipped (groups: {groups})");
        }

        // ------------------------------------------------------------------
        // Save guard (read-only guest instance)
        // ------------------------------------------------------------------
        private static bool SaveAllowed(string what)
        {
            // With saves allowed this returns true and the game's save method runs; otherwise the
            // prefix returns false and the save is skipped.
            if (!InstanceProfile.ReadOnlySaves) return true;
            // HashSet.Add returns false for a name already present, so each blocked save method is
            // logged once per process, however often the game calls it.
            if (_reportedSaveBlocks.Add(what)) Util.Log.Msg($"[Save] blocked {what} (read-only instance)");
            return false;
        }

        /// <summary>
        /// Gate used by several PlayerMachine prefixes: false for null, for ghosts, and for
        /// machines whose native object is no longer alive; true only for a live local machine.
        /// </summary>
        private static bool MachineUpdateAllowed(PlayerMachine m)
        {
            // The cast to object makes this a plain reference test, so a wrapper whose game object
            // is already destroyed is not filtered here and reaches the Alive check and its log
            // line.
            if ((object)m == null) return false;
            // The pointer is taken before the ghost test because the dead-machine log below is
            // keyed by it.
            var ptr = ((Il2CppObjectBase)m).Pointer;

            if (GhostMachineSafety.IsGhost(m)) return false;
            if (Util.Il2CppUtil.Alive(m)) return true;

            // Each destroyed machine pointer is logged once; later calls for the same pointer
            // return false silently.
            if (_reportedDeadMachines.Add(ptr))
            {
                Util.Log.Debug($"[Hooks] skipping updates of destroyed PlayerMachine {ptr.ToInt64():X} (registered ghost: {GhostRegistry.IsGhostMachine(ptr)})");
            }
            return false;
        }

        // ------------------------------------------------------------------
        // GHOST group: the game must never drive a remote player's clone; these hooks skip
        // calls whose target is a ghost.
        // ------------------------------------------------------------------

        private static bool OwnerIsGhost(Il2CppSystem.Object state, Player owner) =>
            GhostMachineSafety.IsGhostPlayer(owner);

        private static void TraceControl(string what, Player p)
        {
            // Costs nothing unless verbose logging is on; the log line carries the frame number
            // and whether the player is a registered ghost.
            if (!CoopConfig.Verbose.Value || p == null) return;
            bool ghost = GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)p).Pointer);
            Util.Log.Msg($"[Trace] f{Time.frameCount} {what} -> {(ghost ? "GHOST" : "local")} player ({GameState.SafeStateName(p)})");
        }
        private static void TraceInput(string what)
        {
            // Only the InputManager method name and frame number are logged, and only in verbose
            // mode.
            if (CoopConfig.Verbose.Value)
                Util.Log.Msg($"[Trace] f{Time.frameCount} InputManager.{what}");
        }

        /// <summary>
        /// Footstep events run only while the co-op game is active, the machine passes
        /// MachineUpdateAllowed and a local player exists; during a load with no local player,
        /// footsteps are skipped.
        /// </summary>
        private static bool FootstepAllowed(PlayerMachine machine)
        {
            return CoopRuntime.Instance?.GameActive == true &&
                   MachineUpdateAllowed(machine) &&
                   GameState.LocalPlayer != null;
        }

        /// <summary>
        /// Gives RogueLayoutSync read and write access to the run's unlock state and read access to
        /// saved furnace progress, through delegates that look up the game singletons on every
        /// call.
        /// </summary>
        private static bool InstallRogueProgress()
        {
            // Returns -1 when no RoguelikeManager exists, so callers can tell "no run" from a real
            // state value.
            RogueLayoutSync.RunProgress = () =>
                RoguelikeManager.Instance?._RogueliekStageUnlockState ?? -1;
            // A write with no manager present is dropped.
            RogueLayoutSync.SetRunProgress = value =>
            {
                var manager = RoguelikeManager.Instance;
                if ((object)manager != null)
                    manager._RogueliekStageUnlockState = value;
            };
            // Returns -1 without an InteractiveManager, 0 when the manager has no state model for
            // FurnaceProgressState, and the model's State otherwise.
            RogueLayoutSync.SaveProgress = () =>
            {
                var interactive = InteractiveManager.Instance;
                if ((object)interactive != null)
                    return interactive.GetInteractiveStateModelByID(FurnaceProgressState)?.State ?? 0;
                return -1;
            };
            // The return value exists only so this can initialize RogueProgressReady below.
            return true;
        }

        /// <summary>
        /// Builds the RogueLayoutSync key of a roguelike monster root from its stage index and
        /// world position; returns "" for a null root or when reading it throws.
        /// </summary>
        private static string RogueRootOf(MonsterRoot_Rogue root)
        {
            try
            {
                if (root == null) return "";
                // The world position, not the local one, feeds the key, so roots with the same
                // stage index at different places get different keys.
                var pos = root.transform.position;
                return RogueLayoutSync.RootKey(root.StageIndex, pos.x, pos.y, pos.z);
            }
            catch (Exception e)
            {
                Util.Log.Warn($"[Rogue] reading the monster root failed: {e.Message}");
                return "";
            }
        }

        /// <summary>
        /// Records one call of a roguelike helper ability by the local player: bumps HelperRules
        /// counters, refreshes the rules and logs a sampled line; any exception is reduced to a
        /// Debug log.
        /// </summary>
        private static void HelperCalled(Monster helper, Monster target)
        {
            try
            {
                var runtime = CoopRuntime.Instance;
                if (runtime == null || helper == null) return;
                // The helper's instance id decides both whether it is a shared summon and whether
                // this client owns it.
                int id = GameState.MonsterInstanceId(helper);
                bool shared = runtime.Summons.IsSharedHelper(id);
                bool mine = runtime.Authority.IsMine(id);
                HelperRules.Calls++;
                // CallsOnCopies counts calls on helpers this client does not own.
                if (!mine) HelperRules.CallsOnCopies++;
                HelperRules.Refresh(Time.realtimeSinceStartup, true);
                // Logs the first 10 calls, then only every 50th (50, 100, 150, ...), to keep the
                // log small in long runs.
                if (HelperRules.Calls <= 10 || HelperRules.Calls % 50 == 0)
                {
                    // A null target is logged as -1.
                    int targetId = target == null ? -1 : GameState.MonsterInstanceId(target);
                    Util.Log.Info($"[Helper] this player called helper {id} (define {helper._Define?.ID}) against monster {targetId}: shared={shared} mine={mine} ({HelperRules.Calls} so far)");
                }
            }
            catch (Exception e)
            {
                Util.Log.Debug($"[Helper] call: {e.Message}");
            }
        }

        /// <summary>
        /// Native code address to the first patch name that claimed it; filled by
        /// IsUnsafeNativeTarget.
        /// </summary>
        private static readonly Dictionary<nint, string> _nativeOwners = new();
        /// <summary>
        /// Names of save methods already reported as blocked, so each is logged once.
        /// </summary>
        private static readonly HashSet<string> _reportedSaveBlocks = new();
        /// <summary>
        /// Pointers of destroyed PlayerMachines already reported by MachineUpdateAllowed.
        /// </summary>
        private static readonly HashSet<nint> _reportedDeadMachines = new();
        /// <summary>
        /// Initialized with the other static fields of Hooks, so the RogueLayoutSync delegates are
        /// installed no later than the first access to a Hooks static field, which Apply's first
        /// line already makes.
        /// </summary>
        internal static readonly bool RogueProgressReady = InstallRogueProgress();

        /// <summary>
        /// Scales how fast a monster's confidence drains, using the same BreakScaling factor as the
        /// stagger hook below.
        /// </summary>
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Monster), nameof(Monster.ChangeConfidence))]
        static class Difficulty_SyncRateDrain
        {
            /// <summary>
            /// Only negative CC_CUSTOM changes are scaled; gains and other change types pass
            /// unchanged. With a scale of 0.5, a change of -10 becomes -5 before the game applies
            /// it.
            /// </summary>
            static void Prefix(Monster __instance, ref float __0, ActorDefine.ConfidenceChangeType __1)
            {
                if (__0 < 0f && __1 == ActorDefine.ConfidenceChangeType.CC_CUSTOM)
                    __0 *= BreakScaling.Scale(__instance);
            }
        }

        /// <summary>
        /// Scales stagger build-up and counts the stagger breaks that result.
        /// </summary>
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Monster), nameof(Monster.IncreaseTenacityBreak))]
        static class Difficulty_StaggerBuild
        {
            static void Prefix(Monster __instance, ref float __0)
            {
                // Only positive amounts are scaled; zero and negative values reach the game
                // unchanged.
                if (__0 > 0f) __0 *= BreakScaling.Scale(__instance);
            }
            static void Postfix(bool __result)
            {
                // A true result from IncreaseTenacityBreak is counted as one break.
                if (__result) BreakScaling.Breaks++;
            }
        }


        /// <summary>
        /// Tells HolidayItems which shop just opened so its items can be offered there.
        /// </summary>
        [PatchGroup("Lifecycle")]
        [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.SetCurrentShop))]
        static class Holiday_ShopOpen
        {
            static void Postfix(int __0, bool __result)
            {
                // A false result means the shop did not change, so nothing is reported.
                if (!__result) return;
                // An exception from HolidayItems is logged and swallowed so the game's shop
                // opening is not disturbed.
                try { HolidayItems.ShopOpened(__0); }
                catch (Exception e) { Util.Log.Warn($"[Holiday items] shop: {e.Message}"); }
            }
        }

        /// <summary>
        /// Supplies sprites for holiday items whose icon names the game's own sprite tables do not
        /// know.
        /// </summary>
        [PatchGroup("Lifecycle")]
        [HarmonyPatch(typeof(SpriteManager), nameof(SpriteManager.GetSprite))]
        static class Holiday_Icon
        {
            static bool Prefix(string __0, ref Sprite __result)
            {
                // Names unknown to the holiday catalog go straight to the game's lookup.
                if (HolidayItemCatalog.ByIcon(__0) == null) return true;
                Sprite sprite = HolidayItems.Icon(__0);
                // A catalog entry without a loaded sprite also falls back to the game's lookup
                // instead of returning null.
                if (sprite == null) return true;
                __result = sprite;
                return false;
            }
        }

        /// <summary>
        /// Brackets a victory callback of the hunter squad group, named by string because the
        /// target method lives in a nested helper type.
        /// </summary>
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Monster121101NormalActionGroup.__c__DisplayClass77_0), "_GroupDead_b__0")]
        static class Progress_HunterSquadVictory
        {
            static void Prefix() => CoopRuntime.Instance?.Progress.BeginVictory();
            /// <summary>
            /// A finalizer runs even when the game's method throws, so every BeginVictory is paired
            /// with an EndVictory.
            /// </summary>
            static void Finalizer() => CoopRuntime.Instance?.Progress.EndVictory("Hunter Squad");
        }

        /// <summary>
        /// Same victory bracket around the Boss1208 group manager's update callback.
        /// </summary>
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterGroupManager.Boss1208GroupManager.__c__DisplayClass54_0), "_OnUpdate_b__0")]
        static class Progress_Boss1208Victory
        {
            static void Prefix() => CoopRuntime.Instance?.Progress.BeginVictory();
            static void Finalizer() => CoopRuntime.Instance?.Progress.EndVictory("Boss1208 group");
        }

        /// <summary>
        /// While the guardian manager stands down, the game's Boss1208 group update does not run at
        /// all.
        /// </summary>
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterGroupManager.Boss1208GroupManager), "OnUpdate")]
        static class Guardians_OnUpdate
        {
            static bool Prefix() => !GuardianManagerStandsDown();
        }

        /// <summary>
        /// Lets the co-op guardian manager either replace or wrap the game's Boss1208 Combat call.
        /// </summary>
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterGroupManager.Boss1208GroupManager), "Combat")]
        static class Guardians_Combat
        {
            static bool Prefix(MonsterGroupManager.Boss1208GroupManager __instance, out bool __state)
            {
                // __state starts true, so the postfix receives true on the stand-down path as
                // well.
                __state = true;
                // While standing down, the game's Combat runs only if PresentOnly returns true; a
                // null runtime or manager makes the comparison false and skips it.
                if (GuardianManagerStandsDown())
                    return CoopRuntime.Instance?.Guardians?.PresentOnly(__instance) == true;
                // Otherwise the game's Combat always runs; BeforeCombat's answer, true when no
                // manager answered, is carried to AfterCombat.
                __state = CoopRuntime.Instance?.Guardians?.BeforeCombat(__instance) != false;
                return true;
            }

            /// <summary>
            /// Harmony runs postfixes even when a prefix skipped the original, so AfterCombat is
            /// called after every Combat call, skipped or not.
            /// </summary>
            static void Postfix(MonsterGroupManager.Boss1208GroupManager __instance, bool __state)
            {
                CoopRuntime.Instance?.Guardians?.AfterCombat(__instance, __state);
            }
        }

        /// <summary>
        /// After the game resets its Boss1208 group, the co-op manager is told so it can update its
        /// own view.
        /// </summary>
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterGroupManager.Boss1208GroupManager), "ResetManager")]
        static class Guardians_Reset
        {
            static void Postfix(MonsterGroupManager.Boss1208GroupManager __instance)
            {
                CoopRuntime.Instance?.Guardians?.AfterReset(__instance);
            }
        }

        /// <summary>
        /// After the group leaves combat, the co-op manager is notified.
        /// </summary>
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterGroupManager.Boss1208GroupManager), "CombatOut")]
        static class Guardians_CombatOut
        {
            static void Postfix(MonsterGroupManager.Boss1208GroupManager __instance)
            {
                CoopRuntime.Instance?.Guardians?.AfterCombatOut(__instance);
            }
        }

        /// <summary>
        /// Monster activation by the Boss1208 manager is suppressed while the co-op manager stands
        /// down.
        /// </summary>
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterGroupManager.Boss1208GroupManager), "ActiveMonster")]
        static class Guardians_Active
        {
            static bool Prefix() => !GuardianManagerStandsDown();
        }

        /// <summary>
        /// The stage controller step of the Boss1208 manager is suppressed under the same
        /// condition.
        /// </summary>
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterGroupManager.Boss1208GroupManager), "AttackStageController")]
        static class Guardians_Stage
        {
            static bool Prefix() => !GuardianManagerStandsDown();
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(AIUtility), nameof(AIUtility.WriteCannotReliveDeadState))]
        static class Progress_CannotRelive
        {
            static bool Prefix(Monster __0)
            {
                if (!BossEncounterSync.IsUniqueStandIn(__0)) return true;
                CoopRuntime.Instance?.Encounters.NoteUniqueWriteSkipped("its cannot-relive death record");
                return false;
            }
            /// <summary>
            /// __runOriginal is false when the prefix skipped the write, so the progress tracker
            /// hears only of records that were actually written.
            /// </summary>
            static void Postfix(Monster __0, bool __runOriginal)
            {
                if (__runOriginal) CoopRuntime.Instance?.Progress.CannotRelive(__0);
            }
        }

        /// <summary>
        /// Same filter for monster state records added to the InteractiveManager.
        /// </summary>
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(InteractiveManager), nameof(InteractiveManager.AddMonsterState))]
        static class Progress_StateAdded
        {
            static bool Prefix(ArchiveDef.MonsterStateModel __0)
            {
                if (!BossEncounterSync.IsUniqueStandInRecord(__0)) return true;
                CoopRuntime.Instance?.Encounters.NoteUniqueWriteSkipped("a monster state record");
                return false;
            }
            static void Postfix(ArchiveDef.MonsterStateModel __0, bool __runOriginal)
            {
                // Only records that reached the game's AddMonsterState are forwarded to the
                // progress tracker.
                if (__runOriginal) CoopRuntime.Instance?.Progress.StateAdded(__0);
            }
        }

        /// <summary>
        /// Every interactive state change that goes through the saving path is reported to the
        /// progress tracker after it happens.
        /// </summary>
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(InteractiveManager), nameof(InteractiveManager.ChangeInteractiveState))]
        static class Progress_Interactive
        {
            static void Postfix(int __0, int __1) => CoopRuntime.Instance?.Progress.Interactive(__0, __1);
        }

        /// <summary>
        /// No PatchGroup attribute, so GroupOf places this in Hit. Gives scripted drops a reward
        /// context when no other drop hook has set one.
        /// </summary>
        [HarmonyPatch(typeof(AIUtility), nameof(AIUtility.DropItem))]
        static class BossReward_ScriptedDrop
        {
            static void Prefix(int __0, Monster __3, out BossRewardSync.Context __state)
            {
                // The caller's context is saved first so the finalizer can restore it whatever
                // happens below.
                __state = BossRewardSync.Current;
                // If an enclosing drop already set a context, this drop runs under that context
                // unchanged.
                if (__state != null) return;
                // Scripted drops have no drop definition, so the context is built from the monster
                // alone and the item id __0 is stored in Drop.
                var context = BossRewardSync.For(__3, null);
                if (context == null) return;
                context.Drop = __0;
                BossRewardSync.Current = context;
                Util.Log.Info($"[Rewards] scripted boss drop {context.Instance}: define={context.Boss} drop={context.Drop}");
            }
            static void Finalizer(BossRewardSync.Context __state)
            {
                // Restores the saved context, so a context created here lasts only for this one
                // DropItem call.
                BossRewardSync.Current = __state;
            }
        }

        /// <summary>
        /// Lets the co-op room-clear logic decide whether a boss-rush room may be passed, and
        /// reports the passes it allowed.
        /// </summary>
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(BossRushRoom), nameof(BossRushRoom.PassThisBoss))]
        static class BossRush_PassRoom
        {
            static bool Prefix(BossRushRoom __instance, out bool __state)
            {
                // With no runtime the pass is allowed; the decision is stored in __state for the
                // postfix.
                __state = CoopRuntime.Instance?.RoomClear.AllowBossRushPass(__instance) ?? true;
                return __state;
            }
            static void Postfix(BossRushRoom __instance, bool __state)
            {
                // A refused pass is not reported, even though Harmony still runs this postfix.
                if (!__state) return;
                CoopRuntime.Instance?.RoomClear.BossRushPassed(__instance);
                CoopRuntime.Instance?.Life.BossRushRoomPassed(__instance);
            }
        }

        /// <summary>
        /// After the game resets a boss-rush room's boss state, room-clear tracking is told to
        /// reset as well.
        /// </summary>
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(BossRushRoom), "ResetBossState")]
        static class BossRush_ResetRoom
        {
            static void Postfix(BossRushRoom __instance)
            {
                CoopRuntime.Instance?.RoomClear.BossRushReset(__instance);
            }
        }

        /// <summary>
        /// No PatchGroup attribute, so this is in Hit. Controls the normal death drop of a monster
        /// and sets up the reward context for it.
        /// </summary>
        [HarmonyPatch(typeof(MonsterDeadState), nameof(MonsterDeadState.DropItem))]
        static class BossReward_MonsterDrop
        {
            static bool Prefix(MonsterDeadState __instance, out BossRewardSync.Context __state)
            {
                // Saved for the finalizer, which restores it at the end of every call, skipped or
                // not.
                __state = BossRewardSync.Current;
                // The cast to the generic base state type is how this code reads the dead
                // monster's _Owner; on a replica, native completion is suppressed and the drop is
                // skipped.
                if (CoopRuntime.Instance?.Encounters.SuppressReplicaNativeCompletion(((State<Monster, MonsterMachine>)__instance)._Owner) == true)
                    return false;
                // The simulator owns the one authoritative final commit and reward sequence;
                // a replica stand-in must not drop another reward.
                if (BossEncounterSync.IsUniqueStandIn(__instance._Owner))
                {
                    CoopRuntime.Instance?.Encounters.NoteUniqueDropRefused(__instance._Owner);
                    return false;
                }
                // This is the place which still holds both the defeated instance and its exact
                // drop definition.
                BossRewardSync.Current = BossRewardSync.For(__instance._Owner, __instance._MonsterDropDefine);
                // Only boss drops get a context, so the log line below appears for those alone.
                if (BossRewardSync.Current != null)
                {
                    Util.Log.Info($"[Rewards] native boss drop {BossRewardSync.Current.Instance}: define={BossRewardSync.Current.Boss} drop={BossRewardSync.Current.Drop} " +
                        $"pickupEmpty={__instance._MyPickUpInfo?.IsEmpty()} worldEntries={__instance._DropKickInfoList?.Count}");
                }
                // Remember gets the current context even when it is null, together with the pickup
                // and world-drop lists the game is about to fill.
                CoopRuntime.Instance?.Rewards.Remember(BossRewardSync.Current,
                    __instance._MyPickUpInfo, __instance._DropKickInfoList);
                return true;
            }

            /// <summary>
            /// Harmony runs this postfix whether or not the prefix let the drop happen; both calls
            /// receive the dead state.
            /// </summary>
            static void Postfix(MonsterDeadState __instance)
            {
                CoopRuntime.Instance?.Rewards.AfterNativeDeathDrop(__instance);
                CoopRuntime.Instance?.Life.BossDied(__instance?._Owner);
            }

            static void Finalizer(BossRewardSync.Context __state)
            {
                BossRewardSync.Current = __state;
            }
        }

        // Some reward paths enter through CalculateReward instead of the state machine.
        // Provide the same source context before native code asks for the item and
        // capture both native outputs before a following drop can replace them.
        [HarmonyPatch(typeof(CalculateReward), nameof(CalculateReward.DropItem))]
        static class BossReward_CalculateDrop
        {
            /// <summary>
            /// Unlike the scripted hook, this always replaces the current context, with null when
            /// the owner is not a boss, for the duration of the call.
            /// </summary>
            static void Prefix(CalculateReward __instance, out BossRewardSync.Context __state)
            {
                __state = BossRewardSync.Current;
                // OwnerActor?.Value gives null when the reward has no owner, and For is then
                // called with null.
                BossRewardSync.Current = BossRewardSync.For(__instance.OwnerActor?.Value, __instance._MonsterDropDefine);
                CoopRuntime.Instance?.Rewards.Remember(BossRewardSync.Current,
                    __instance._MyPickUpInfo, __instance._DropKickInfoList);
            }

            static void Finalizer(BossRewardSync.Context __state)
            {
                BossRewardSync.Current = __state;
            }
        }

        // Utility drops carry their own define and monster; restore the caller's context afterwards.
        [HarmonyPatch(typeof(DropUtility), nameof(DropUtility.DropItem))]
        static class BossReward_UtilityDrop
        {
            /// <summary>
            /// Utility drops get a context from their own define (__0) and monster (__1), replacing
            /// any enclosing one for the duration of the call.
            /// </summary>
            static void Prefix(GameDef.MonsterDropDefine __0, Monster __1, out BossRewardSync.Context __state)
            {
                __state = BossRewardSync.Current;
                BossRewardSync.Current = BossRewardSync.For(__1, __0);
            }

            static void Finalizer(BossRewardSync.Context __state)
            {
                BossRewardSync.Current = __state;
            }
        }

        // Remember the native pickup and world-drop outputs of a utility drop.
        [HarmonyPatch(typeof(DropUtility), nameof(DropUtility.GeneralDropHandle))]
        static class BossReward_UtilityPrepare
        {
            /// <summary>
            /// Arguments 4 and 5 are the pickup record and world-drop list this prepare step fills;
            /// they are stored under whatever context the enclosing drop hook set.
            /// </summary>
            static void Postfix(BackPackManager.PickUpInfo __4, Il2CppSystem.Collections.Generic.List<DropKickItemManager.DropKickInfo> __5)
            {
                CoopRuntime.Instance?.Rewards.Remember(BossRewardSync.Current, __4, __5);
            }
        }

        /// <summary>
        /// Lets the reward logic rewrite or veto a pickup before the backpack takes it, and finish
        /// afterwards with a message it produced.
        /// </summary>
        [HarmonyPatch(typeof(BackPackManager), nameof(BackPackManager.PickUp))]
        static class BossReward_PickUp
        {
            static bool Prefix(ref BackPackManager.PickUpInfo __0, out Net.BossRewardMsg __state)
            {
                __state = null;
                // BeforePickup may replace the pickup through the ref parameter; with no runtime
                // the pickup runs unchanged and __state stays null.
                return CoopRuntime.Instance?.Rewards.BeforePickup(ref __0, out __state) ?? true;
            }

            static void Postfix(Net.BossRewardMsg __state)
            {
                // Receives the message BeforePickup produced, or null, after the pickup.
                CoopRuntime.Instance?.Rewards.AfterPickup(__state);
            }
        }

        [HarmonyPatch(typeof(DropKickItemManager), nameof(DropKickItemManager.SetItem))]
        static class BossReward_WorldDrop
        {
            static bool Prefix(Il2CppSystem.Collections.Generic.List<DropKickItemManager.DropKickInfo> __0)
            {
                // A false answer stops the game from placing these items in the world.
                return CoopRuntime.Instance?.Rewards.BeforeWorldDrop(__0) ?? true;
            }
        }

        /// <summary>Runs CoopRuntime.Update() at most once per frame.</summary>
        public static class FrameHooks
        {
            /// <summary>
            /// Starting at -1 guarantees the first Tick calls Update, since no frame count is
            /// negative.
            /// </summary>
            public static int LastFrame = -1;
            public static int Ticks;
            /// <summary>
            /// Calls CoopRuntime.Update at most once per frame however many times Tick is called.
            /// Two calls in frame 100: the first sets LastFrame to 100 and updates, the second sees
            /// 100 and returns. Ticks still counts both.
            /// </summary>
            public static void Tick()
            {
                // Only the first three ticks are traced, so the trace shows that ticking started
                // without flooding the log.
                if (Ticks < 3) Util.Log.Trace($"tick {Ticks}");
                Ticks++;
                var f = Time.frameCount;
                if (f == LastFrame) return;
                LastFrame = f;
                CoopRuntime.Instance?.Update();
            }
        }

        /// <summary>
        /// Read by GroupOf; only allowed on classes, where it overrides the name-based group.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class)]
        public sealed class PatchGroupAttribute : Attribute
        {
            public string Group { get; }
            public PatchGroupAttribute(string group) => Group = group;
        }

        // --- Menu input focus -----------------------------------------------
        [PatchGroup("Overlay")]
        [HarmonyPatch(typeof(UnityEngine.InputSystem.InputAction), nameof(UnityEngine.InputSystem.InputAction.Enable))]
        static class MenuFocus_ActionEnable
        {
            /// <summary>
            /// With no runtime the input action enables and disables normally; otherwise
            /// MenuFocus.ActionRequest decides, with true meaning an enable request.
            /// </summary>
            static bool Prefix(UnityEngine.InputSystem.InputAction __instance)
                => CoopRuntime.Instance?.MenuFocus.ActionRequest(__instance, true) ?? true;
        }

        /// <summary>
        /// Disable requests pass through the same decision with false.
        /// </summary>
        [PatchGroup("Overlay")]
        [HarmonyPatch(typeof(UnityEngine.InputSystem.InputAction), nameof(UnityEngine.InputSystem.InputAction.Disable))]
        static class MenuFocus_ActionDisable
        {
            static bool Prefix(UnityEngine.InputSystem.InputAction __instance)
                => CoopRuntime.Instance?.MenuFocus.ActionRequest(__instance, false) ?? true;
        }

        /// <summary>
        /// Whole action maps go through MenuFocus.MapRequest in the same way.
        /// </summary>
        [PatchGroup("Overlay")]
        [HarmonyPatch(typeof(UnityEngine.InputSystem.InputActionMap), nameof(UnityEngine.InputSystem.InputActionMap.Enable))]
        static class MenuFocus_MapEnable
        {
            static bool Prefix(UnityEngine.InputSystem.InputActionMap __instance)
                => CoopRuntime.Instance?.MenuFocus.MapRequest(__instance, true) ?? true;
        }

        /// <summary>
        /// Map disable requests are routed the same way.
        /// </summary>
        [PatchGroup("Overlay")]
        [HarmonyPatch(typeof(UnityEngine.InputSystem.InputActionMap), nameof(UnityEngine.InputSystem.InputActionMap.Disable))]
        static class MenuFocus_MapDisable
        {
            static bool Prefix(UnityEngine.InputSystem.InputActionMap __instance)
                => CoopRuntime.Instance?.MenuFocus.MapRequest(__instance, false) ?? true;
        }

        /// <summary>
        /// Entire input action assets are routed to MenuFocus.AssetRequest.
        /// </summary>
        [PatchGroup("Overlay")]
        [HarmonyPatch(typeof(UnityEngine.InputSystem.InputActionAsset), nameof(UnityEngine.InputSystem.InputActionAsset.Enable))]
        static class MenuFocus_AssetEnable
        {
            static bool Prefix(UnityEngine.InputSystem.InputActionAsset __instance)
                => CoopRuntime.Instance?.MenuFocus.AssetRequest(__instance, true) ?? true;
        }

        /// <summary>
        /// Asset disable requests go to the same method with false.
        /// </summary>
        [PatchGroup("Overlay")]
        [HarmonyPatch(typeof(UnityEngine.InputSystem.InputActionAsset), nameof(UnityEngine.InputSystem.InputActionAsset.Disable))]
        static class MenuFocus_AssetDisable
        {
            static bool Prefix(UnityEngine.InputSystem.InputActionAsset __instance)
                => CoopRuntime.Instance?.MenuFocus.AssetRequest(__instance, false) ?? true;
        }

        /// <summary>
        /// While the co-op menu blocks game input, the UI event system's update is skipped, so the
        /// game's own UI does not react.
        /// </summary>
        [PatchGroup("Overlay")]
        [HarmonyPatch(typeof(UnityEngine.EventSystems.EventSystem), nameof(UnityEngine.EventSystems.EventSystem.Update))]
        static class MenuFocus_EventSystem
        {
            static bool Prefix() => !MenuInputFocus.BlocksGame;
        }

        /// <summary>
        /// Wraps the camera's late fixed update in an input override from MenuInputFocus and lets
        /// PvP lock-on steer the camera first.
        /// </summary>
        [PatchGroup("Overlay")]
        [HarmonyPatch(typeof(CameraManager), nameof(CameraManager.OnLateFixedUpdate))]
        static class MenuFocus_CameraUpdate
        {
            static void Prefix(CameraManager __instance, out ScopedInputOverride __state)
            {
                __state = MenuInputFocus.BeginCameraUpdate();
                // PvP steering runs before the camera's own update, so the camera works from the
                // steered state.
                PvpLock.SteerCamera(__instance);
            }

            /// <summary>
            /// The override is disposed in a finalizer so it ends even if the camera update throws;
            /// ?. covers a null scope.
            /// </summary>
            static void Finalizer(ScopedInputOverride __state) => __state?.Dispose();
        }

        [PatchGroup("Overlay")]
        [HarmonyPatch(typeof(InputManager), nameof(InputManager.Close))]
        static class MenuFocus_InputClose
        {
            /// <summary>
            /// Releases the co-op menu's hold on input before the game closes its InputManager.
            /// </summary>
            static void Prefix()
            {
                // A failure is logged and swallowed so that InputManager.Close still runs.
                try { CoopRuntime.Instance?.MenuFocus.Release(); }
                catch (Exception e) { Util.Log.Warn($"[Menu input] teardown restore: {e.Message}"); }
            }
        }

        // --- Procedure / scene lifecycle ------------------------------------
        [HarmonyPatch(typeof(ProcedureManager), nameof(ProcedureManager.OnLoadNewScene))]
        static class ProcedureManager_OnLoadNewScene
        {
            /// <summary>
            /// After the game loads a new scene, the runtime is notified.
            /// </summary>
            static void Postfix() => CoopRuntime.Instance?.OnGameLoadNewScene();
        }

        [HarmonyPatch(typeof(ProcedureManager), nameof(ProcedureManager.StartGameInitAllLogic))]
        static class ProcedureManager_StartGame
        {
            /// <summary>
            /// After the game has run its start-of-game initialization, the runtime starts its own
            /// game state.
            /// </summary>
            static void Postfix() => CoopRuntime.Instance?.OnGameStart();
        }

        [HarmonyPatch(typeof(ProcedureManager), nameof(ProcedureManager.CloseAllLogic))]
        static class ProcedureManager_Close
        {
            /// <summary>
            /// After the game closes all its logic, the runtime tears down its side.
            /// </summary>
            static void Postfix() => CoopRuntime.Instance?.OnGameClose();
        }

        // --- Level reloads / scene resets -----------------------------------
        [HarmonyPatch(typeof(LevelLoadManager), nameof(LevelLoadManager.Load))]
        static class LevelLoadManager_Load
        {
            /// <summary>
            /// Before any level load: encounters, boss presentation and the roguelike layout are
            /// reset or prepared, in that order, with the target level id __0.
            /// </summary>
            static void Prefix(int __0)
            {
                CoopRuntime.Instance?.Encounters.BeforeLevelLoad();
                CoopRuntime.Instance?.Presentation.OnSceneReset();
                CoopRuntime.Instance?.RogueLayout.LevelLoading(__0);
                Util.Log.Info($"[Game] LevelLoadManager.Load({__0})");
                // Cached game-state lookups from this frame may point into the level being
                // unloaded, so they are dropped.
                GameState.InvalidateFrameCache(); // mid load may be transient
            }
        }

        [HarmonyPatch(typeof(LevelLoadManager), nameof(LevelLoadManager.ResetScene))]
        static class LevelLoadManager_ResetScene
        {
            /// <summary>
            /// __0 is the isDead flag; a death reset is skipped outright while the party-life logic
            /// defers death resets.
            /// </summary>
            static bool Prefix(bool __0)
            {
                var runtime = CoopRuntime.Instance;
                if (__0 && runtime?.Life.DeferringDeathReset == true)
                    return false;
                // Monster state is prepared for reset only when the game's reset will actually
                // run.
                runtime?.BeforeMonsterReset();
                return true;
            }

            static void Postfix(bool __0, bool __1, bool __runOriginal)
            {
                // Nothing is reported when the prefix skipped the reset.
                if (!__runOriginal) return;
                Util.Log.Info($"[Game] LevelLoadManager.ResetScene(isDead: {__0}, needReload: {__1})");
                // The runtime is told whether this reset came from a death.
                CoopRuntime.Instance?.OnLocalSceneReset(__0);
            }
        }

        [HarmonyPatch(typeof(LevelLoadManager), nameof(LevelLoadManager.Rest))]
        static class Party_Rest
        {
            /// <summary>
            /// Resting resets monsters, so monster state is prepared first.
            /// </summary>
            static void Prefix()
            {
                CoopRuntime.Instance?.BeforeMonsterReset();
            }

            static void Postfix()
            {
                var runtime = CoopRuntime.Instance;
                if (runtime == null) return;
                // A rest is treated as a non-death scene reset, then party life hears of the rest.
                runtime.OnLocalSceneReset(false);
                runtime.Life.Rested();
            }
        }

        [HarmonyPatch(typeof(LevelRoot), nameof(LevelRoot.ResetMonster))]
        static class Party_ResetMonsters
        {
            /// <summary>
            /// Any level-root monster reset also prepares the co-op monster state first.
            /// </summary>
            static void Prefix()
            {
                CoopRuntime.Instance?.BeforeMonsterReset();
            }
        }

        [HarmonyPatch(typeof(PlayerDeadState), nameof(PlayerDeadState.ShowDeadView))]
        static class Party_DeathView
        {
            /// <summary>
            /// The death view is never shown for a ghost; for a local death, party life may veto
            /// it, and a null runtime allows it.
            /// </summary>
            static bool Prefix(PlayerDeadState __instance)
            {
                return !GhostMachineSafety.IsGhostPlayer(__instance._Owner)
                    && CoopRuntime.Instance?.Life.AllowDeathView(__instance) != false;
            }
        }

        // --- Local player rebinding -----------------------------------------
        [HarmonyPatch(typeof(LocalPlayerController), nameof(LocalPlayerController.SetMainActor))]
        static class LocalPlayerController_SetMainActor
        {
            // Never let a remote player become the controller's main actor.
            static bool Prefix(Player __0)
            {
                // A ghost must never become the controller's main actor; the call is skipped and
                // logged as a warning.
                if (GhostMachineSafety.IsGhostPlayer(__0))
                {
                    Util.Log.Warn("[Hooks] blocked SetMainActor(ghost)");
                    return false;
                }
                // The log shows only whether the argument was null, not which player.
                Util.Log.Info($"[Game] SetMainActor({(__0 == null ? "null" : "player")})");
                return true;
            }
            /// <summary>
            /// Harmony runs this after every SetMainActor call, blocked or not, dropping cached
            /// lookups that may name the previous main actor.
            /// </summary>
            static void Postfix() => GameState.InvalidateFrameCache();
        }

        // --- Read-only instance save guard -----------------------------------
        [HarmonyPatch(typeof(ArchiveManager), nameof(ArchiveManager.Save))]
        static class ArchiveManager_Save
        {
            /// <summary>
            /// Each of these save entry points calls SaveAllowed with its own name, so on a
            /// read-only instance every one is skipped and logged once.
            /// </summary>
            static bool Prefix() => SaveAllowed("ArchiveManager.Save");
        }

        [HarmonyPatch(typeof(ArchiveManager), nameof(ArchiveManager.SaveAllArchiveData))]
        static class ArchiveManager_SaveAll
        {
            static bool Prefix() => SaveAllowed("ArchiveManager.SaveAllArchiveData");
        }

        [HarmonyPatch(typeof(ArchiveManager), nameof(ArchiveManager.DoSaveAllArchiveData))]
        static class ArchiveManager_DoSaveAll
        {
            static bool Prefix() => SaveAllowed("ArchiveManager.DoSaveAllArchiveData");
        }

        [HarmonyPatch(typeof(ArchiveManager), nameof(ArchiveManager.SaveBackUpArchiveData))]
        static class ArchiveManager_SaveBackup
        {
            static bool Prefix() => SaveAllowed("ArchiveManager.SaveBackUpArchiveData");
        }

        [HarmonyPatch(typeof(ArchiveManager), nameof(ArchiveManager.DoSaveBackUpArchiveData))]
        static class ArchiveManager_DoSaveBackup
        {
            static bool Prefix() => SaveAllowed("ArchiveManager.DoSaveBackUpArchiveData");
        }

        [HarmonyPatch(typeof(ArchiveManager), nameof(ArchiveManager.SaveDLCDefenseFiles))]
        static class ArchiveManager_SaveDlc
        {
            static bool Prefix() => SaveAllowed("ArchiveManager.SaveDLCDefenseFiles");
        }

        [HarmonyPatch(typeof(PlayerSys), nameof(PlayerSys.SaveArchive))]
        static class PlayerSys_SaveArchive
        {
            static bool Prefix() => SaveAllowed("PlayerSys.SaveArchive");
        }

        [HarmonyPatch(typeof(PlayerSys), nameof(PlayerSys.SpecialSaveArchive))]
        static class PlayerSys_SpecialSaveArchive
        {
            static bool Prefix() => SaveAllowed("PlayerSys.SpecialSaveArchive");
        }

        // --- GHOST: keep the game's input and update paths off remote players' clones ----

        [HarmonyPatch(typeof(Player), nameof(Player.RegisterInputEvent))]
        static class Player_RegisterInputEvent
        {
            /// <summary>
            /// A ghost's Player does not register input events, so local input never reaches a
            /// remote player's clone.
            /// </summary>
            static bool Prefix(Player __instance) =>
                !GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer);

            /// <summary>
            /// Traced after every call; for a ghost the trace still shows the attempt even though
            /// the method did not run.
            /// </summary>
            static void Postfix(Player __instance) => TraceControl("RegisterInputEvent", __instance);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnUpdate))]
        static class Player_OnUpdate
        {
            /// <summary>
            /// Ghost players get no per-frame update from the game; their state comes from the
            /// network instead.
            /// </summary>
            static bool Prefix(Player __instance)
            {
                var ptr = ((Il2CppObjectBase)__instance).Pointer;
                if (GhostRegistry.IsGhostPlayer(ptr)) return false;
                // Counted only for players that passed the ghost check.
                LocalPlayerUpdates++;
                return true;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnFixedUpdate))]
        static class Player_OnFixedUpdate
        {
            /// <summary>
            /// Fixed updates are skipped for ghosts, for the same reason as OnUpdate.
            /// </summary>
            static bool Prefix(Player __instance) =>
                !GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnLateFixedUpdate))]
        static class Player_OnLateFixedUpdate
        {
            /// <summary>
            /// Late fixed updates are skipped for ghosts.
            /// </summary>
            static bool Prefix(Player __instance) =>
                !GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnCustomUpdate))]
        static class Player_OnCustomUpdate
        {
            /// <summary>
            /// Custom updates are skipped for ghosts and counted for local players.
            /// </summary>
            static bool Prefix(Player __instance)
            {
                var ptr = ((Il2CppObjectBase)__instance).Pointer;
                if (GhostRegistry.IsGhostPlayer(ptr)) return false;
                LocalPlayerCustomUpdates++;
                return true;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.DecreaseHp))]
        static class Player_DecreaseHp
        {
            /// <summary>
            /// Damage to a ghost is dropped by skipping the game's method; for the local player the
            /// amount is recorded for PvP before it is applied.
            /// </summary>
            static bool Prefix(Player __instance, ref float __0)
            {
                if (GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer)) return false;
                // Only the local player's damage is recorded; a non-ghost that is not local takes
                // damage without being recorded.
                if (GameState.IsLocalPlayer(__instance)) PvpCombat.NoteDamage(__0);
                return true;
            }
        }

        // SetMainAudioPlayer can snap the listener onto a transform rooted under a ghost's
        // player. Block the call (keeping the local player's audio) whenever the target
        // resolves under a ghost player.
        [HarmonyPatch(typeof(AudioManager), nameof(AudioManager.SetMainAudioPlayer))]
        static class AudioManager_SetMainAudioPlayer
        {
            static bool Prefix(Transform __0)
            {
                // With no ghosts registered, or a null target, nothing can resolve to a ghost, so
                // the game's method runs without a lookup.
                if (__0 == null || GhostRegistry.Count == 0) return true;
                try
                {
                    // GetComponentInParent searches the transform and its parents, so a bone deep
                    // inside a ghost's hierarchy still resolves to the ghost's Player.
                    var p = __0.GetComponentInParent<Player>();
                    if (p != null && GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)p).Pointer))
                    {
                        Util.Log.Debug("[Hooks] blocked SetMainAudioPlayer(ghost)");
                        return false;
                    }
                }
                catch { }
                // Exceptions from the lookup are swallowed and the listener switch goes ahead.
                return true;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
        static class Player_OnDestroy
        {
            /// <summary>
            /// The game's OnDestroy logic does not run for ghost players.
            /// </summary>
            static bool Prefix(Player __instance) =>
                !GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.CustomDestroy))]
        static class PlayerMachine_CustomDestroy
        {
            /// <summary>
            /// A ghost's player machine skips the game's custom destroy logic.
            /// </summary>
            static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.CustomUpdate))]
        static class PlayerMachine_CustomUpdate
        {
            /// <summary>
            /// Uses MachineUpdateAllowed, so destroyed machines are skipped as well as ghosts.
            /// </summary>
            static bool Prefix(PlayerMachine __instance)
            {
                if (!MachineUpdateAllowed(__instance)) return false;
                LocalMachineUpdates++;
                return true;
            }
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.LateStateUpdate))]
        static class PlayerMachine_LateStateUpdate
        {
            /// <summary>
            /// Late state updates use the same gate.
            /// </summary>
            static bool Prefix(PlayerMachine __instance) => MachineUpdateAllowed(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.PreStateLateUpdate))]
        static class PlayerMachine_PreStateLateUpdate
        {
            /// <summary>
            /// The out value is assigned before the early return, because the finalizer below runs
            /// even when the update is skipped and then gets false.
            /// </summary>
            static bool Prefix(PlayerMachine __instance, out bool __state)
            {
                __state = false;
                if (!MachineUpdateAllowed(__instance)) return false;
                // PvpLock.EnterMove returns whether it entered a move scope; that value is passed
                // to ExitMove.
                __state = PvpLock.EnterMove();
                return true;
            }

            /// <summary>
            /// Runs after every call, skipped or thrown, so each EnterMove is matched by an
            /// ExitMove with the same flag.
            /// </summary>
            static void Finalizer(bool __state) => PvpLock.ExitMove(__state);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.LateStateLateUpdate))]
        static class PlayerMachine_LateStateLateUpdate
        {
            /// <summary>
            /// Late-state late updates use the same gate.
            /// </summary>
            static bool Prefix(PlayerMachine __instance) => MachineUpdateAllowed(__instance);

            /// <summary>
            /// Harmony runs this postfix even when the prefix skipped the update.
            /// </summary>
            static void Postfix(PlayerMachine __instance) => PvpLock.AfterLateUpdate(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), "LateStateLateFixedUpdate")]
        static class PlayerMachine_LateStateLateFixedUpdate
        {
            /// <summary>
            /// Targeted by string name; gated the same way.
            /// </summary>
            static bool Prefix(PlayerMachine __instance) => MachineUpdateAllowed(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), "OnAnimatorMove")]
        static class PlayerMachine_OnAnimatorMove
        {
            /// <summary>
            /// Root-motion moves from the animator are not applied to a ghost's machine.
            /// </summary>
            static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        // Suppress the execution-candidate scan for ghost players. Returning false skips the
        // original and hands back no candidate, so no execution prompt.
        [HarmonyPatch(typeof(PlayerUtility), nameof(PlayerUtility.IsExecute))]
        static class PlayerUtility_IsExecute
        {
            /// <summary>
            /// For a ghost the scan is skipped and reports no candidate: the by-ref flag __2 is
            /// cleared and the returned monster is null.
            /// </summary>
            static bool Prefix(Player __0, ref bool __2, ref Monster __result)
            {
                if (!GhostMachineSafety.IsGhostPlayer(__0)) return true;
                GhostExecuteSkips++;
                __2 = false;
                __result = null;
                return false;
            }

            // A fault in the scan is swallowed: it costs one frame of the prompt, never the session.
            static Exception Finalizer(Exception __exception, ref bool __2, ref Monster __result)
            {
                // Returning null from a Harmony finalizer suppresses the exception. Success
                // returns null at once; after a fault the outputs are cleared so the caller sees
                // no candidate instead of half-written values.
                if (__exception == null) return null;
                ExecuteScanFaults++;
                __2 = false;
                __result = null;
                return null;
            }
        }

        /// <summary>
        /// Each overload of SetCannotCache, SetCanCache and SetCache is patched separately,
        /// selected by its exact parameter types, and all of them skip ghosts.
        /// </summary>
        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Player), nameof(Player.SetCannotCache), new Type[]
        {
            typeof(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<GameDef.InputSettingType>)
        })]
        static class Player_SetCannotCacheList
        {
            static bool Prefix(Player __instance) =>
                !GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer);
        }

        /// <summary>
        /// The empty Type array selects the parameterless overload.
        /// </summary>
        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Player), nameof(Player.SetCannotCache), new Type[] { })]
        static class Player_SetCannotCache
        {
            static bool Prefix(Player __instance) =>
                !GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Player), nameof(Player.SetCanCache), new Type[]
        {
            typeof(bool),
            typeof(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<GameDef.InputSettingType>)
        })]
        static class Player_SetCanCacheList
        {
            static bool Prefix(Player __instance) =>
                !GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Player), nameof(Player.SetCache))]
        static class Player_SetCache
        {
            static bool Prefix(Player __instance) =>
                !GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer);
        }

        /// <summary>
        /// Root-motion switching is not applied to a ghost's Player.
        /// </summary>
        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Player), nameof(Player.SetMoveByRootMotion))]
        static class Player_SetMoveByRootMotion
        {
            static bool Prefix(Player __instance) =>
                !GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer);
        }

        /// <summary>
        /// Wraps the game's HUD fade to black in a CinematicInput scope; the state from Begin goes
        /// to End.
        /// </summary>
        [PatchGroup("Lifecycle")]
        [HarmonyPatch(typeof(BlackScreen), nameof(BlackScreen.OnChangeBlackScreenWithHud))]
        static class BlackScreen_HudFade
        {
            /// <summary>
            /// __0 is the fade direction flag passed by the game; Begin decides whether it opened a
            /// scope and reports that through __state.
            /// </summary>
            static void Prefix(BlackScreen __instance, bool __0, out bool __state) =>
                CinematicInput.Begin(__instance, __0, out __state);
            /// <summary>
            /// A finalizer closes the scope even if the fade throws.
            /// </summary>
            static void Finalizer(bool __state) => CinematicInput.End(__state);
        }

        [PatchGroup("Lifecycle")]
        [HarmonyPatch(typeof(InputManager), nameof(InputManager.AddControlType))]
        static class InputManager_AddControl
        {
            /// <summary>
            /// Lets CinematicInput refuse control types the game adds while a cinematic fade is
            /// active.
            /// </summary>
            static bool Prefix(GameDef.InputControlType __0) => CinematicInput.AllowAdd(__0);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(PlayerShowState), nameof(PlayerShowState.OnEnter))]
        static class PlayerShowState_OnEnter
        {
            /// <summary>
            /// Harmony runs this postfix whether or not the prefix below skipped OnEnter.
            /// </summary>
            static void Postfix(PlayerShowState __instance) => ChestInteractionSafety.Enter(__instance);

            /// <summary>
            /// Show states owned by a ghost are not entered, and each refusal is counted.
            /// </summary>
            static bool Prefix(PlayerShowState __instance)
            {
                if (!OwnerIsGhost(__instance, __instance._Owner)) return true;
                GhostShowStateBlocked++;
                return false;
            }
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(PlayerTimeLineShowState), nameof(PlayerTimeLineShowState.OnEnter))]
        static class PlayerTimeLineShowState_OnEnter
        {
            /// <summary>
            /// Timeline show states of ghosts are refused the same way.
            /// </summary>
            static bool Prefix(PlayerTimeLineShowState __instance)
            {
                if (!OwnerIsGhost(__instance, __instance._Owner)) return true;
                GhostShowStateBlocked++;
                return false;
            }
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(PlayerDeadState), nameof(PlayerDeadState.OnEnter))]
        static class PlayerDeadState_OnEnter
        {
            /// <summary>
            /// For ghosts nothing is reported; for others the death reaches party life, and for the
            /// local player's real deaths the PvP systems too.
            /// </summary>
            static void Postfix(PlayerDeadState __instance)
            {
                if (OwnerIsGhost(__instance, __instance._Owner)) return;
                // _FakeDead deaths of the local player skip the PvP death handling but still reach
                // Life.Enter below.
                if (GameState.IsLocalPlayer(__instance._Owner) && !__instance._FakeDead)
                {
                    PvpArena.NoteLocalDeath(__instance._Owner);
                    PvpCombat.OnLocalDeath();
                }

                CoopRuntime.Instance?.Life.Enter(__instance);
            }

            /// <summary>
            /// Dead-state entry is skipped for ghosts and counted with the show-state refusals.
            /// </summary>
            static bool Prefix(PlayerDeadState __instance)
            {
                if (!OwnerIsGhost(__instance, __instance._Owner)) return true;
                GhostShowStateBlocked++;
                return false;
            }
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Player), nameof(Player.Sleep))]
        static class Player_Sleep
        {
            /// <summary>
            /// A ghost's Player is never put to sleep by the game; the refusal is counted.
            /// </summary>
            static bool Prefix(Player __instance)
            {
                if (!GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer)) return true;
                GhostShowStateBlocked++;
                return false;
            }
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Player), nameof(Player.SetAllCanControl))]
        static class Trace_SetAllCanControl
        {
            /// <summary>
            /// Control-state changes are skipped for ghosts and traced afterwards in verbose mode;
            /// this pattern repeats for the control and movement hooks below.
            /// </summary>
            static bool Prefix(Player __instance) =>
                !GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer);

            static void Postfix(Player __instance) => TraceControl("SetAllCanControl", __instance);
        }

        /// <summary>
        /// This overload takes a Param; the list overload is patched by the next class.
        /// </summary>
        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Player), nameof(Player.SetCanControl), new Type[] { typeof(Param) })]
        static class Trace_SetCanControl
        {
            static bool Prefix(Player __instance) =>
                !GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer);

            static void Postfix(Player __instance) => TraceControl("SetCanControl(param)", __instance);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Player), nameof(Player.SetCanControl), new Type[]
        {
            typeof(bool), typeof(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<GameDef.InputSettingType>)
        })]
        static class Trace_SetCanControlList
        {
            static bool Prefix(Player __instance) =>
                !GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer);

            static void Postfix(Player __instance, bool __0) => TraceControl($"SetCanControl(ex={__0}, list)", __instance);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Player), nameof(Player.SetCannotControl), new Type[] { typeof(Param) })]
        static class Trace_SetCannotControl
        {
            static bool Prefix(Player __instance) =>
                !GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer);

            static void Postfix(Player __instance) => TraceControl("SetCannotControl(param)", __instance);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Player), nameof(Player.SetCannotControl), new Type[]
        {
            typeof(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<GameDef.InputSettingType>)
        })]
        static class Trace_SetCannotControlList
        {
            static bool Prefix(Player __instance) =>
                !GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer);

            static void Postfix(Player __instance) => TraceControl("SetCannotControl(list)", __instance);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Player), nameof(Player.SetCannotMove))]
        static class Trace_SetCannotMove
        {
            static bool Prefix(Player __instance) =>
                !GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer);

            static void Postfix(Player __instance) => TraceControl("SetCannotMove", __instance);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Player), nameof(Player.SetMoveByInputOrNav))]
        static class Trace_SetMoveByInputOrNav
        {
            static bool Prefix(Player __instance) =>
                !GhostRegistry.IsGhostPlayer(((Il2CppObjectBase)__instance).Pointer);

            static void Postfix(Player __instance) => TraceControl("SetMoveByInputOrNav", __instance);
        }

        /// <summary>
        /// Unregistering input is only traced, not blocked, so a ghost can still drop input
        /// registrations.
        /// </summary>
        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Player), nameof(Player.UnRegisterInputEvent))]
        static class Trace_UnRegisterInputEvent
        {
            static void Postfix(Player __instance) => TraceControl("UnRegisterInputEvent", __instance);
        }

        /// <summary>
        /// InputManager UI lock and unlock calls, and input initialization, are only traced.
        /// </summary>
        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(InputManager), nameof(InputManager.LockUIInput))]
        static class Trace_LockUIInput
        {
            static void Postfix() => TraceInput("LockUIInput");
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(InputManager), nameof(InputManager.UnLockUIInput))]
        static class Trace_UnLockUIInput
        {
            static void Postfix() => TraceInput("UnLockUIInput");
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(InputManager), nameof(InputManager.InitPlayerInput))]
        static class Trace_InitPlayerInput
        {
            static void Postfix() => TraceInput("InitPlayerInput");
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.FootL))]
        static class PlayerMachine_FootL
        {
            /// <summary>
            /// Left footstep events pass through FootstepAllowed; the right and action footsteps
            /// further down use the same gate.
            /// </summary>
            static bool Prefix(PlayerMachine __instance) => FootstepAllowed(__instance);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(PlayerShowState), nameof(PlayerShowState.OnExit))]
        static class PlayerShowState_OnExit
        {
            /// <summary>
            /// A ghost's show state does not run its exit logic.
            /// </summary>
            static bool Prefix(PlayerShowState __instance) => !OwnerIsGhost(__instance, __instance._Owner);
            /// <summary>
            /// Harmony runs this postfix whether or not the prefix skipped the exit.
            /// </summary>
            static void Postfix(PlayerShowState __instance) => ChestInteractionSafety.Exit(__instance);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Chest), nameof(Chest.OnTriggerEnter))]
        static class Chest_Enter
        {
            /// <summary>
            /// Chest trigger enter, stay and exit, for both chest types below, are filtered by
            /// ChestInteractionSafety.AllowTrigger using the collider that touched the chest.
            /// </summary>
            static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Chest), nameof(Chest.OnTriggerStay))]
        static class Chest_Stay
        {
            static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Chest), nameof(Chest.OnTriggerExit))]
        static class Chest_Exit
        {
            static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(WeaponChest), nameof(WeaponChest.OnTriggerEnter))]
        static class WeaponChest_Enter
        {
            static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(WeaponChest), nameof(WeaponChest.OnTriggerStay))]
        static class WeaponChest_Stay
        {
            static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(WeaponChest), nameof(WeaponChest.OnTriggerExit))]
        static class WeaponChest_Exit
        {
            static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Chest), nameof(Chest.OnOpenChest))]
        static class Chest_Open
        {
            /// <summary>
            /// Opening is decided from the chest's open task, not from the player who triggered it.
            /// </summary>
            static bool Prefix(Chest __instance) => ChestInteractionSafety.AllowOpen(__instance._OpenTask);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(WeaponChest), nameof(WeaponChest.OnOpenChest))]
        static class WeaponChest_Open
        {
            /// <summary>
            /// Weapon chests are filtered the same way.
            /// </summary>
            static bool Prefix(WeaponChest __instance) => ChestInteractionSafety.AllowOpen(__instance._OpenTask);
        }

        // The lock-on button: remember whether the local player already had a lock target and
        // the camera's facing at the press, then let PvP lock-on follow up.
        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.TargetCallBack))]
        static class PlayerMachine_TargetCallBack
        {
            static bool Prefix(PlayerMachine __instance, out bool __state)
            {
                // Defaults to "no earlier lock" so a skipped or failed read gives false to the
                // postfix.
                __state = false;
                // Lock presses on ghosts or destroyed machines never reach the game.
                if (!MachineUpdateAllowed(__instance)) return false;
                try
                {
                    var p = ((StateMachine<Player, PlayerMachine>)__instance).Owner;
                    // True only for the local player while it already had a lock target before
                    // this press.
                    __state = p != null &&
                              GameState.IsLocalPlayer(p) &&
                              p._LockTarget != null;
                }
                catch { }
                // Cleared before the camera read, so a failed read cannot leave a camera direction
                // from an earlier press in place.
                PvpLock.HasCameraForward = false;
                try
                {
                    // The camera's look-at transform gives the facing to record; a dead or missing
                    // transform leaves HasCameraForward false.
                    var cam = ProcedureMonoSingleton<CameraManager>.Instance?._CameraLookAtInfoTrans;
                    if (Util.Il2CppUtil.Alive(cam))
                    {
                        PvpLock.CameraForwardAtPress = cam.forward;
                        PvpLock.HasCameraForward = true;
                    }
                }
                catch { }
                return true;
            }

            static void Postfix(PlayerMachine __instance, bool __state)
            {
                try
                {
                    var p = ((StateMachine<Player, PlayerMachine>)__instance).Owner;
                    // Follow-up runs only for the local player in a session with local PvP
                    // enabled.
                    if (p == null || !GameState.IsLocalPlayer(p) ||
                        HitRelay.Runtime?.Session.LocalPvp != true)
                        return;
                    // Receives whether a lock existed before the press, so PvpLock can tell a
                    // fresh lock from a release.
                    PvpLock.AfterLockButton(p, __state);
                }
                catch (Exception e) { Util.Log.Debug($"[PvP lock] button: {e.Message}"); }
            }
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(CameraManager), nameof(CameraManager.SetFirstTarget))]
        static class CameraManager_FirstTargetSafety
        {
            static void Prefix(CameraManager __instance, ref bool __0)
            {
                // Only a request to set a first target is ever turned off, when NativeCombatSafety
                // says the camera is not ready; a false argument is never turned on.
                if (__0 && !NativeCombatSafety.CameraTargetReady(__instance)) __0 = false;
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Monster10101NormalActionGroup), nameof(Monster10101NormalActionGroup.OnLateUpdate))]
        static class Monster10101_LateUpdateSafety
        {
            /// <summary>
            /// NativeCombatSafety decides from the monster that owns this action group whether its
            /// late update may run; a null action group passes a null owner.
            /// </summary>
            static bool Prefix(Monster10101NormalActionGroup __instance) =>
                NativeCombatSafety.EnemyLateUpdate(__instance?._Owner);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.InteractiveEvent))]
        static class PlayerMachine_InteractiveEvent
        {
            /// <summary>
            /// The interaction and event callbacks below are not run on a ghost's player machine.
            /// </summary>
            static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.ShowEventCallBack))]
        static class PlayerMachine_ShowEventCallBack
        {
            static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.InterActiveEventCallBack))]
        static class PlayerMachine_InterActiveEventCallBack
        {
            static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.ClimbEventCallBack))]
        static class PlayerMachine_ClimbEventCallBack
        {
            static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.SlideEventCallBack))]
        static class PlayerMachine_SlideEventCallBack
        {
            static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.ShowTimeLineEventCallBack))]
        static class PlayerMachine_ShowTimeLineEventCallBack
        {
            static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.ModifiCameraParamByMonsterEventCallBack))]
        static class PlayerMachine_ModifiCameraParamByMonsterEventCallBack
        {
            static bool Prefix(PlayerMachine __instance, Monster __0, bool __1)
            {
                // A ghost's camera event is dropped; for the local machine the encounter logic may
                // still veto camera changes caused by a monster (__0, __1).
                if (GhostMachineSafety.IsGhost(__instance)) return false;
                return CoopRuntime.Instance?.Encounters.BeforeCameraEvent(__0, __1) ?? true;
            }
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.ModifiCameraParamByLockTargetCallBack))]
        static class PlayerMachine_ModifiCameraParamByLockTargetCallBack
        {
            static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.TransferCallBack))]
        static class PlayerMachine_TransferCallBack
        {
            static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.ChangeWeaponAction))]
        static class PlayerMachine_ChangeWeaponAction
        {
            static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.FootR))]
        static class PlayerMachine_FootR
        {
            /// <summary>
            /// Right and action footsteps use the same gate as the left footstep.
            /// </summary>
            static bool Prefix(PlayerMachine __instance) => FootstepAllowed(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.ActionFootL))]
        static class PlayerMachine_ActionFootL
        {
            static bool Prefix(PlayerMachine __instance) => FootstepAllowed(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.ActionFootR))]
        static class PlayerMachine_ActionFootR
        {
            static bool Prefix(PlayerMachine __instance) => FootstepAllowed(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.RollEvent))]
        static class PlayerMachine_RollEvent
        {
            static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        [HarmonyPatch(typeof(PlayerMachine), "Random")]
        static class PlayerMachine_Random
        {
            /// <summary>
            /// Targeted by string name; random picks on a ghost's machine are skipped.
            /// </summary>
            static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        // --- Remote monsters: the owning client drives them ----------------------------
        [HarmonyPatch(typeof(MonsterMachine), nameof(MonsterMachine.RollEvent))]
        static class MonsterMachine_RollEvent
        {
            /// <summary>
            /// Monsters owned by another client are driven from network state; their machine event
            /// hooks below are skipped, looked up by the machine's native pointer.
            /// </summary>
            static bool Prefix(MonsterMachine __instance) =>
                !RemoteMonsterRegistry.IsRemoteMachine(((Il2CppObjectBase)__instance).Pointer);
        }

        [HarmonyPatch(typeof(MonsterMachine), nameof(MonsterMachine.FootL))]
        static class MonsterMachine_FootL
        {
            static bool Prefix(MonsterMachine __instance) =>
                !RemoteMonsterRegistry.IsRemoteMachine(((Il2CppObjectBase)__instance).Pointer);
        }

        [HarmonyPatch(typeof(MonsterMachine), nameof(MonsterMachine.FootR))]
        static class MonsterMachine_FootR
        {
            static bool Prefix(MonsterMachine __instance) =>
                !RemoteMonsterRegistry.IsRemoteMachine(((Il2CppObjectBase)__instance).Pointer);
        }

        [HarmonyPatch(typeof(MonsterMachine), nameof(MonsterMachine.CustomUpdate))]
        static class MonsterMachine_CustomUpdate
        {
            static bool Prefix(MonsterMachine __instance) =>
                !RemoteMonsterRegistry.IsRemoteMachine(((Il2CppObjectBase)__instance).Pointer);
        }

        [HarmonyPatch(typeof(MonsterMachine), nameof(MonsterMachine.PreStateLateUpdate))]
        static class MonsterMachine_PreStateLateUpdate
        {
            static bool Prefix(MonsterMachine __instance) =>
                !RemoteMonsterRegistry.IsRemoteMachine(((Il2CppObjectBase)__instance).Pointer);
        }

        [HarmonyPatch(typeof(MonsterMachine), nameof(MonsterMachine.LateStateLateUpdate))]
        static class MonsterMachine_LateStateLateUpdate
        {
            static bool Prefix(MonsterMachine __instance) =>
                !RemoteMonsterRegistry.IsRemoteMachine(((Il2CppObjectBase)__instance).Pointer);
        }

        [HarmonyPatch(typeof(MonsterMachine), "LateStateLateFixedUpdate")]
        static class MonsterMachine_LateStateLateFixedUpdate
        {
            static bool Prefix(MonsterMachine __instance) =>
                !RemoteMonsterRegistry.IsRemoteMachine(((Il2CppObjectBase)__instance).Pointer);
        }

        [HarmonyPatch(typeof(MonsterMachine), "OnAnimatorMove")]
        static class MonsterMachine_OnAnimatorMove
        {
            static bool Prefix(MonsterMachine __instance) =>
                !RemoteMonsterRegistry.IsRemoteMachine(((Il2CppObjectBase)__instance).Pointer);
        }

        [HarmonyPatch(typeof(Monster), nameof(Monster.OnUpdate))]
        static class Monster_OnUpdate
        {
            /// <summary>
            /// Monster component updates are skipped for remote monsters, keyed by the Monster's
            /// own pointer rather than its machine's.
            /// </summary>
            static bool Prefix(Monster __instance) =>
                !RemoteMonsterRegistry.IsRemote(((Il2CppObjectBase)__instance).Pointer);
        }

        [HarmonyPatch(typeof(Monster), nameof(Monster.OnFixedUpdate))]
        static class Monster_OnFixedUpdate
        {
            static bool Prefix(Monster __instance) =>
                !RemoteMonsterRegistry.IsRemote(((Il2CppObjectBase)__instance).Pointer);
        }

        [HarmonyPatch(typeof(Monster), nameof(Monster.OnLateFixedUpdate))]
        static class Monster_OnLateFixedUpdate
        {
            static bool Prefix(Monster __instance) =>
                !RemoteMonsterRegistry.IsRemote(((Il2CppObjectBase)__instance).Pointer);
        }

        [HarmonyPatch(typeof(Monster), nameof(Monster.OnCustomUpdate))]
        static class Monster_OnCustomUpdate
        {
            static bool Prefix(Monster __instance) =>
                !RemoteMonsterRegistry.IsRemote(((Il2CppObjectBase)__instance).Pointer);
        }

        [HarmonyPatch(typeof(Monster), nameof(Monster.OnRelieveLateUpdate))]
        static class Monster_OnRelieveLateUpdate
        {
            static bool Prefix(Monster __instance) =>
                !RemoteMonsterRegistry.IsRemote(((Il2CppObjectBase)__instance).Pointer);
        }

        [HarmonyPatch(typeof(Monster), nameof(Monster.DecreaseHp))]
        static class Monster_DecreaseHp
        {
            static void Prefix(Monster __instance, ref float __0, ActorDefine.DeadType __1, ref bool __2)
            {
                // While MonsterSyncClient applies network HP, every value passes through
                // untouched.
                if (MonsterSyncClient.ApplyingNetHp) return;
                if (!RemoteMonsterRegistry.IsRemote(((Il2CppObjectBase)__instance).Pointer))
                {
                    // Only positive damage to a locally simulated monster updates health scaling;
                    // every local hit, including zero, is then noted for execution damage.
                    if (__0 > 0f) CoopRuntime.Instance?.HealthScaling.UpdateSimulator(__instance, true);
                    HitRelay.NoteExecutionDamage(__instance, __0, __1);
                    return;
                }
                // A remote monster's health comes from its owner: local damage is dropped.
                __0 = 0f;
                __2 = false;
            }
        }

        // --- Executions and back stabs ---------------------------------------
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterActionGroupParent), nameof(MonsterActionGroupParent.BeExecuted))]
        static class Execution_Start
        {
            /// <summary>
            /// Execution start on a monster is reported with the executing transform and the
            /// duration value before the game runs it.
            /// </summary>
            static void Prefix(MonsterActionGroupParent __instance, Transform __0, float __1) =>
                HitRelay.OnBeExecuted(__instance, __0, __1);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(HurtUtility), nameof(HurtUtility.GetDeductHpValueByExecutedWeapon))]
        static class Execution_Damage
        {
            /// <summary>
            /// When HitRelay supplies the executed-weapon damage through __result, the game's own
            /// calculation is skipped.
            /// </summary>
            static bool Prefix(IActor __1, GameDef.DamageSourceType __2, ref int __result) =>
                !HitRelay.TakeExecutionDamage(__1, __2, ref __result);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterActionGroupParent), nameof(MonsterActionGroupParent.BeBackStabbed))]
        static class BackStab_Start
        {
            /// <summary>
            /// Back-stab start on a monster is reported before the game runs it.
            /// </summary>
            static void Prefix(MonsterActionGroupParent __instance, GameDef.GethitMaterialType __0, float __1) =>
                HitRelay.OnBeBackStabbed(__instance, __0, __1);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(PlayerActionGroupParent), nameof(PlayerActionGroupParent.BackStab))]
        static class BackStab_PlayerStart
        {
            /// <summary>
            /// Only the local player's back stabs are reported, with whether the game accepted
            /// them; exceptions are swallowed.
            /// </summary>
            static void Postfix(PlayerActionGroupParent __instance, Monster __0, bool __result)
            {
                try
                {
                    if (GameState.IsLocalPlayer(__instance._Owner))
                        HitRelay.OnPlayerBackStab(__0, __result);
                }
                catch { }
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterActionGroupParent), nameof(MonsterActionGroupParent.PlayBeBackStabbedEffet))]
        static class BackStab_Effect
        {
            /// <summary>
            /// HitRelay may replace the transform where the back-stab effect plays; both effect
            /// variants use the same call.
            /// </summary>
            static void Prefix(MonsterActionGroupParent __instance, ref Transform __0) =>
                HitRelay.MoveBackStabEffect(__instance, ref __0);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterActionGroupParent), nameof(MonsterActionGroupParent.PlayBeBackStabbedEffet2))]
        static class BackStab_Effect2
        {
            static void Prefix(MonsterActionGroupParent __instance, ref Transform __0) =>
                HitRelay.MoveBackStabEffect(__instance, ref __0);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(PlayerActionGroupParent), nameof(PlayerActionGroupParent.Execute))]
        static class Execution_PlayerStart
        {
            /// <summary>
            /// Executions by the local player are reported with the target (__1) and the game's
            /// result.
            /// </summary>
            static void Postfix(PlayerActionGroupParent __instance, Monster __1, bool __result)
            {
                try
                {
                    if (GameState.IsLocalPlayer(__instance._Owner))
                        HitRelay.OnPlayerExecute(__1, __result);
                }
                catch { }
            }
        }

        // A visible remote player's body resolves to its Player component, so hits land on it.
        [HarmonyPatch(typeof(ActorManager), nameof(ActorManager.GetActorByGameObject))]
        static class Monster_RemoteActorLookup
        {
            static bool Prefix(GameObject __0, ref IActor __result)
            {
                // Lookup is by the GameObject's native pointer; a null object or an unknown
                // pointer falls through to the game.
                var remote = __0 == null ? null : GhostRegistry.ByObject(((Il2CppObjectBase)__0).Pointer);
                // Only visible ghosts with a Player component are substituted; hidden ones resolve
                // as the game decides.
                if (remote?.PlayerComp == null || !remote.IsVisible) return true;
                // The ghost's Player is returned as the actor, so the hit routes to it instead of
                // to whatever the game would find.
                __result = remote.PlayerComp.Cast<IActor>();
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetHp))]
        static class Player_RemoteHp
        {
            static bool Prefix(Player __instance, ref float __result)
            {
                // One-shot override: the first GetHp on the marked body reports 1 and clears the
                // mark, so only that single alive check sees it.
                if (Boss_LorePhase.AliveCheckBody == ((Il2CppObjectBase)__instance).Pointer)
                {
                    Boss_LorePhase.AliveCheckBody = IntPtr.Zero;
                    __result = 1f;
                    return false;
                }
                var remote = GhostRegistry.ByPlayer(((Il2CppObjectBase)__instance).Pointer);
                if (remote == null) return true;
                // A remote player reads as 0 HP when dead or not visible, else the HP last
                // received for it; the local game's value is never read for ghosts.
                __result = remote.IsDead || !remote.IsVisible ? 0f : remote.Hp;
                return false;
            }
        }

        [HarmonyPatch(typeof(Monster1202NormalActionGroup), nameof(Monster1202NormalActionGroup.ChangeToStateSecond))]
        static class Boss_LorePhase
        {
            /// <summary>
            /// Per-thread marker of a local body that should read as alive during one Lore phase
            /// change; zero means none.
            /// </summary>
            [ThreadStatic]
            public static nint AliveCheckBody;

            static bool Prefix(Monster1202NormalActionGroup __instance, out nint __state)
            {
                // The previous marker is saved so the finalizer can restore it even if GetHp never
                // consumed it.
                __state = AliveCheckBody;
                var runtime = CoopRuntime.Instance;
                // Without a connected session and monster sync, the game changes phase on its own.
                if (runtime == null || !runtime.Session.IsConnected || !CoopConfig.SyncMonsters.Value)
                    return true;
                var boss = __instance._Owner;
                // A boss not owned by this client does not change phase here; its owner drives
                // that.
                if (boss == null || !runtime.Authority.IsMine(GameState.MonsterInstanceId(boss)))
                    return false;
                // Unless the local player is spectating, the game's own alive check is used
                // unchanged.
                if (!runtime.Life.IsSpectating || GameState.LocalPlayer == null)
                    return true;
                var teammate = runtime.Threat.RecoveryTarget(boss);
                // The teammate must be alive and within 90 units of the boss: 8100 is 90 squared,
                // compared with the squared distance.
                if (teammate == null || GameState.SafeHp(teammate) <= 0f ||
                    (GameState.SafePosition(teammate) - GameState.SafePosition(boss)).sqrMagnitude > 8100f)
                    return true;
                // A nearby living teammate keeps the fight going: report the spectating local
                // body as alive for the duration of the phase change.
                AliveCheckBody = ((Il2CppObjectBase)GameState.LocalPlayer).Pointer;
                Util.Log.Info("[Party life] allowing Lore phase transition with a living teammate");
                return true;
            }

            static void Postfix(Monster1202NormalActionGroup __instance, bool __runOriginal)
            {
                // Only after a real phase change in a connected session.
                if (!__runOriginal || CoopRuntime.Instance?.Session.IsConnected != true) return;
                var root = GameState.CurrentLevelRoot;
                // The next stage monster is found by its define id; when it is not in the current
                // level root, nothing is carried over.
                if (root != null && root.TryGetMonsterByDefineId(__instance.NextStageDefineId, out var next))
                {
                    // Threat and encounter state are moved from the old phase monster to the new
                    // one.
                    CoopRuntime.Instance.Threat.InheritPhase(__instance._Owner, next);
                    CoopRuntime.Instance.Encounters.PhaseChanged(__instance._Owner, next);
                }
            }

            /// <summary>
            /// Restores the saved marker, so a marker set above and never read does not leak into
            /// later GetHp calls.
            /// </summary>
            static void Finalizer(nint __state) => AliveCheckBody = __state;
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Monster1205NormalActionGroup), "_Dead_b__67_1")]
        static class Phase_Raise1205
        {
            /// <summary>
            /// Each of these prefixes calls PhaseRaiseSafety before the game raises the next phase,
            /// passing the monster's action group.
            /// </summary>
            static void Prefix(Monster1205NormalActionGroup __instance) => PhaseRaiseSafety.BeforeNativeRaise(__instance);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Monster120601NormalActionGroup), "_ChangeToStateSecond_b__67_1")]
        static class Phase_Raise120601
        {
            static void Prefix(Monster120601NormalActionGroup __instance) => PhaseRaiseSafety.BeforeNativeRaise(__instance);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Monster120701NormalActionGroup), "_ChangeToStateSecond_b__75_1")]
        static class Phase_Raise120701
        {
            static void Prefix(Monster120701NormalActionGroup __instance) => PhaseRaiseSafety.BeforeNativeRaise(__instance);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterActionGroupParent.__c__DisplayClass174_0), "_MonsterSimpleChangeStage_b__1")]
        static class Phase_RaiseSimpleChangeStage
        {
            /// <summary>
            /// The helper object passed here holds the action group in its __4__this field.
            /// </summary>
            static void Prefix(MonsterActionGroupParent.__c__DisplayClass174_0 __instance) =>
                PhaseRaiseSafety.BeforeNativeRaise(__instance.__4__this);
        }

        [HarmonyPatch(typeof(MonsterMoveState), nameof(MonsterMoveState.OnEnter))]
        static class Monster_MoveReady
        {
            static void Postfix(MonsterMoveState __instance)
            {
                // Pending threat changes are committed when a monster enters its move state;
                // failures are only logged at Debug.
                try { CoopRuntime.Instance?.Threat.CommitPending(__instance._Owner); }
                catch (Exception e) { Util.Log.Debug($"[Threat] move entry: {e.Message}"); }
            }
        }

        [HarmonyPatch(typeof(AILimitGameManager), nameof(AILimitGameManager.MenuPauseGame))]
        static class Multiplayer_MenuPause
        {
            /// <summary>
            /// While RogueTrialSync mirrors a trial, the menu pause is skipped altogether.
            /// </summary>
            static bool Prefix() => !RogueTrialSync.Mirroring;

            static void Postfix(AILimitGameManager __instance, bool __0)
            {
                // After-pause handling runs only for pauses that were allowed.
                if (!RogueTrialSync.Mirroring) CoopMenuPause.AfterPause(__instance, __0);
            }
        }

        [HarmonyPatch(typeof(AILimitGameManager), nameof(AILimitGameManager.MenuResumeGame))]
        static class Multiplayer_MenuResume
        {
            /// <summary>
            /// Runs before every resume.
            /// </summary>
            static void Prefix() => CoopMenuPause.BeforeResume();
        }

        [HarmonyPatch(typeof(Monster), nameof(Monster.SetTarget))]
        static class Monster_SetTarget
        {
            /// <summary>
            /// The threat logic may refuse a target the game picked; with no runtime the game's
            /// choice stands.
            /// </summary>
            static bool Prefix(Monster __instance, IActor __0) =>
                CoopRuntime.Instance?.Threat.AllowNativeTarget(__instance, __0) ?? true;
        }

        [HarmonyPatch(typeof(Monster), nameof(Monster.Sleep))]
        static class Monster_Sleep
        {
            /// <summary>
            /// Only calls with a true argument can be vetoed; the threat logic keeps such a monster
            /// awake when KeepAwake returns true.
            /// </summary>
            static bool Prefix(Monster __instance, bool __0) =>
                !__0 || CoopRuntime.Instance?.Threat.KeepAwake(__instance) != true;
        }

        // --- Hit routing ------------------------------------------------------
        [HarmonyPatch(typeof(BaseGetHit), nameof(BaseGetHit.CommomGethit))]
        static class BaseGetHit_CommomGethit
        {
            static bool Prefix(BaseGetHit __instance, Transform __0, ActorDefine.FightType __1, Vector3 __2, Vector3 __3,
                Vector3 __4, FinalAttackInfo __5, out HitRelay.ThreatHit __state)
            {
                // Threat data is captured before routing, so FinishThreat gets it even when the
                // game's hit is skipped.
                __state = HitRelay.CaptureThreat(__instance, __0);
                // HitRelay decides whether the game's common hit handling runs.
                return HitRelay.OnCommonGetHit(__instance, __0, __1, __2, __3, __4, __5);
            }

            /// <summary>
            /// Harmony runs this whether or not the hit ran, so every capture is finished.
            /// </summary>
            static void Postfix(HitRelay.ThreatHit __state) => HitRelay.FinishThreat(__state);
        }

        [HarmonyPatch(typeof(AttackCheckUtility.HitBoxRunTime), nameof(AttackCheckUtility.HitBoxRunTime.Start))]
        static class HitBoxRunTime_Start
        {
            static void Postfix(AttackCheckUtility.HitBoxRunTime __instance)
            {
                // Any started hit box, and below any added sector check, reports its owner;
                // exceptions are swallowed.
                try { HitRelay.OnAttackBoxStarted(__instance._Owner); }
                catch { }
            }
        }

        [HarmonyPatch(typeof(AttackCheckUtility), nameof(AttackCheckUtility.AddSectorAttackCheckInfo))]
        static class AttackCheckUtility_AddSector
        {
            static void Postfix(AttackCheckUtility __instance)
            {
                try { HitRelay.OnAttackBoxStarted(__instance._Owner); }
                catch { }
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(HurtUtility), nameof(HurtUtility.HurtActorPostProcessor))]
        static class HurtUtility_HurtActorPostProcessor
        {
            static void Prefix(IActor __0, BaseGetHit __1, AttackInfo __2, GameDef.DamageParamDefine __3,
                ActorDefine.FightType __4, Vector3 __5, Vector3 __6, Vector3 __7, float __8)
            {
                // Opens a capture with the full hurt arguments, then records weak-point hits.
                AttackDefenseCapture.Begin(__0, __1, __2, __3, __4, __5, __6, __7, __8);
                WeakPointSync.NoteHit(__0, __1);
            }

            /// <summary>
            /// The capture is closed in a postfix, after the game's post-processing.
            /// </summary>
            static void Postfix() => AttackDefenseCapture.End();
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(AttackCheckUtility), nameof(AttackCheckUtility.OnLateFixedUpdate))]
        static class AttackCheckUtility_OnLateFixedUpdate
        {
            /// <summary>
            /// Melee checks in the attack-check late update run inside a melee scope; a finalizer
            /// ends it even on an exception.
            /// </summary>
            static void Prefix() => AttackDefenseCapture.BeginMelee();
            static void Finalizer() => AttackDefenseCapture.EndMelee();
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Bullets.BulletFactory), nameof(Bullets.BulletFactory.Hurt))]
        static class BulletFactory_Hurt
        {
            static void Prefix(Bullets.BulletFactory __instance, out AttackDefenseCapture.ProjectileScope __state)
            {
                // The bullet's facing is read when available; on failure the zero vector is
                // passed.
                var forward = default(Vector3);
                try
                {
                    var t = __instance?.transform;
                    if (t != null) forward = t.forward;
                }
                catch { }
                // The scope returned here is ended by the finalizer with the same value.
                __state = AttackDefenseCapture.BeginProjectile(Net.AttackPath.BulletFactory, forward);
            }

            static void Finalizer(AttackDefenseCapture.ProjectileScope __state) =>
                AttackDefenseCapture.EndProjectile(__state);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(FlyingObject), nameof(FlyingObject.HurtEnemy))]
        static class FlyingObject_HurtEnemy
        {
            static void Prefix(out AttackDefenseCapture.ProjectileScope __state)
            {
                // Flying objects open a projectile scope with no facing.
                __state = AttackDefenseCapture.BeginProjectile(Net.AttackPath.FlyingObject, default(Vector3));
            }

            static void Finalizer(AttackDefenseCapture.ProjectileScope __state) =>
                AttackDefenseCapture.EndProjectile(__state);
        }

        // --- Boss encounters --------------------------------------------------
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(BossShowInfoManager), nameof(BossShowInfoManager.OnMonsterTrigger))]
        static class Encounter_IntroTrigger
        {
            static bool Prefix(BossShowInfoManager __instance, bool __0, int __1)
            {
                // A false from BeforeIntroTrigger skips the intro; otherwise the general check
                // decides, and a null runtime lets it run.
                if (CoopRuntime.Instance?.Encounters.BeforeIntroTrigger(__0, __1) == false) return false;
                return CoopRuntime.Instance?.Encounters.BeforeGeneralIntroTrigger(__instance, __0, __1) ?? true;
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(BossShowInfoManager), nameof(BossShowInfoManager.OnEnable))]
        static class Encounter_DiscoverBossCutscenes
        {
            /// <summary>
            /// Each enabled boss info manager is registered so its cutscenes are known.
            /// </summary>
            static void Postfix(BossShowInfoManager __instance) =>
                CoopRuntime.Instance?.Encounters.RegisterBossCutscenes(__instance);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(TimelineDirector), nameof(TimelineDirector.PlayTimeline))]
        static class Encounter_TimelineBegin
        {
            /// <summary>
            /// The encounter logic may refuse to start a timeline.
            /// </summary>
            static bool Prefix(TimelineDirector __instance) =>
                CoopRuntime.Instance?.Encounters.BeforeTimeline(__instance) ?? true;
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(TimelineDirector), nameof(TimelineDirector.StopTimeline))]
        static class Encounter_TimelineEnd
        {
            /// <summary>
            /// Every stopped timeline is reported.
            /// </summary>
            static void Postfix(TimelineDirector __instance) =>
                CoopRuntime.Instance?.Encounters.TimelineEnded(__instance);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(TimeLineView), nameof(TimeLineView.SkipTimeLine))]
        static class Encounter_SkipVote
        {
            /// <summary>
            /// A skip request is passed to the encounter logic, which may hold it back.
            /// </summary>
            static bool Prefix(TimeLineView __instance) =>
                CoopRuntime.Instance?.Encounters.BeforeSkip(__instance) ?? true;
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Monster120202NormalActionGroup), nameof(Monster120202NormalActionGroup.OnRealDead))]
        static class Encounter_LoreVictory
        {
            /// <summary>
            /// On a replica, the boss's OnRealDead is skipped; the final result comes from the
            /// simulator.
            /// </summary>
            static bool Prefix(Monster120202NormalActionGroup __instance) =>
                CoopRuntime.Instance?.Encounters.SuppressReplicaNativeCompletion(__instance._Owner) != true;

            static void Postfix(Monster120202NormalActionGroup __instance, bool __runOriginal)
            {
                // NativeFinal is reported only when the game's completion actually ran.
                if (__runOriginal) CoopRuntime.Instance?.Encounters.NativeFinal(__instance._Owner);
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Monster1203NormalActionGroup), nameof(Monster1203NormalActionGroup.OnRealDead))]
        static class Encounter_PatriarchVictory
        {
            static bool Prefix(Monster1203NormalActionGroup __instance) =>
                CoopRuntime.Instance?.Encounters.SuppressReplicaNativeCompletion(__instance._Owner) != true;

            static void Postfix(Monster1203NormalActionGroup __instance, bool __runOriginal)
            {
                if (__runOriginal) CoopRuntime.Instance?.Encounters.NativeFinal(__instance._Owner);
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterDeadState), nameof(MonsterDeadState.UpdateModlState))]
        static class Encounter_ProgressGuard
        {
            /// <summary>
            /// Model-state updates of dead monsters are skipped on replicas.
            /// </summary>
            static bool Prefix(MonsterDeadState __instance) =>
                CoopRuntime.Instance?.Encounters.SuppressReplicaNativeCompletion(((State<Monster, MonsterMachine>)__instance)._Owner) != true;
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterGroupManager.Boss1212GroupManager), "Awake121204")]
        static class Encounter_EunomiaPhase
        {
            /// <summary>
            /// Group phase logic for group 1212 runs only where SuppressReplicaGroup does not
            /// return true.
            /// </summary>
            static bool Prefix() => CoopRuntime.Instance?.Encounters.SuppressReplicaGroup(1212) != true;

            static void Postfix(MonsterGroupManager.Boss1212GroupManager __instance, bool __runOriginal)
            {
                // A phase change that ran is reported with the group id, the group's boss and the
                // next phase id.
                if (__runOriginal)
                    CoopRuntime.Instance?.Encounters.GroupPhaseChanged(1212, __instance._Boss121201, 121204);
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterGroupManager.Boss1212GroupManager), "KillAll")]
        static class Encounter_EunomiaPhaseRecord
        {
            static bool Prefix() => CoopRuntime.Instance?.Encounters.SuppressReplicaGroup(1212) != true;

            static void Postfix(bool __runOriginal)
            {
                // Logged only when KillAll ran.
                if (__runOriginal)
                    Util.Log.Info("[Encounter] Eunomia: native phase-one record (KillAll) completed on the simulator");
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterGroupManager.Boss1212GroupManager), "Awake121204Count", MethodType.Setter)]
        static class Encounter_EunomiaPhaseCounter
        {
            /// <summary>
            /// Property setter patch: writes to the phase counter are blocked on the same replicas.
            /// </summary>
            static bool Prefix() => CoopRuntime.Instance?.Encounters.SuppressReplicaGroup(1212) != true;
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Monster121204NormalActionGroup), nameof(Monster121204NormalActionGroup.OnRealDead))]
        static class Encounter_EunomiaVictory
        {
            static bool Prefix(Monster121204NormalActionGroup __instance) =>
                CoopRuntime.Instance?.Encounters.SuppressReplicaNativeCompletion(__instance._Owner) != true;

            static void Postfix(Monster121204NormalActionGroup __instance, bool __runOriginal)
            {
                if (__runOriginal) CoopRuntime.Instance?.Encounters.NativeFinal(__instance._Owner);
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(UI_BossHPList), nameof(UI_BossHPList.ShowBossHP))]
        static class Presentation_BossBar
        {
            /// <summary>
            /// Every boss bar shown or hidden by the game is mirrored to the presentation logic.
            /// </summary>
            static void Postfix(IActor __0, bool __1) => CoopRuntime.Instance?.Presentation.NativeBar(__0, __1);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(UI_BossHPList), nameof(UI_BossHPList.ResetAllBossState))]
        static class Presentation_BossBarReset
        {
            /// <summary>
            /// A reset of all boss bars is forwarded.
            /// </summary>
            static void Postfix() => CoopRuntime.Instance?.Presentation.NativeBarsReset();
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(AISleep), nameof(AISleep.BossActorActive))]
        static class Presentation_NativeActivation
        {
            static bool Prefix(AISleep __instance)
            {
                var runtime = CoopRuntime.Instance;
                // With no runtime, or when the encounter logic allows it, the boss wakes as the
                // game decides.
                if (runtime == null || runtime.Encounters.AllowNativeActivation(__instance.OwnerActor?.Value))
                    return true;
                // A refused activation is still handed to the encounter logic so it can prepare
                // the suppressed boss.
                runtime.Encounters.SuppressedActivationSetup(__instance);
                return false;
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(AISleep), nameof(AISleep.OnUpdate))]
        static class Encounters_SleepRelease
        {
            static bool Prefix(AISleep __instance, ref TaskStatus __result)
            {
                // Neither mechanism armed: the sleep task runs as usual without a runtime lookup.
                if (!BossWakeAssist.Armed && !MonsterThreat.SleepArmed) return true;
                var runtime = CoopRuntime.Instance;
                if (runtime == null) return true;
                // BossWake is tried first; the threat release for ghosts is tried only when that
                // did not release the monster.
                bool released = BossWakeAssist.Armed && runtime.BossWake.ReleaseForTeammate(__instance);
                if (!released && MonsterThreat.SleepArmed)
                    released = runtime.Threat.ReleaseSleepForGhost(__instance);
                if (!released) return true;
                // Success ends the sleep task for the behaviour tree without running the game's
                // sleep update.
                __result = TaskStatus.Success;
                return false;
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(AreaDoorManager), nameof(AreaDoorManager.ShowBossDoor))]
        static class Presentation_BossDoor
        {
            /// <summary>
            /// Boss door visibility changes (__0, __1) are mirrored to presentation after the game
            /// applies them.
            /// </summary>
            static void Postfix(bool __0, int __1) => CoopRuntime.Instance?.Presentation.NativeDoor(__0, __1);
        }

        // --- Effects and projectiles -------------------------------------------
        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(EventPlayerPlayEffect), nameof(EventPlayerPlayEffect.OnUpdate))]
        static class Player_EffectTaskProbe
        {
            /// <summary>
            /// Number of effect task results already logged; logging stops after 40.
            /// </summary>
            static int _seen;

            static void Postfix(EventPlayerPlayEffect __instance, TaskStatus __result)
            {
                try
                {
                    if (_seen >= 40) return;
                    _seen++;
                    Util.Log.Info($"[EffectTask] EventPlayerPlayEffect type={__instance.EffectType} result={__result}");
                }
                catch { }
            }
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(Player), nameof(Player.PlayEffectByTransform))]
        static class Player_PlayEffectByTransform
        {
            /// <summary>
            /// Player effects are reported before they play, so PlayerFx sees every effect the
            /// local game starts.
            /// </summary>
            static void Prefix(Player __instance, Param __0) =>
                CoopRuntime.Instance?.PlayerFx?.OnEffect(__instance, __0);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Monster), nameof(Monster.PlayEffectByTransform))]
        static class Monster_PlayEffectByTransform
        {
            /// <summary>
            /// Monster effects are reported the same way to EnemyFx.
            /// </summary>
            static void Prefix(Monster __instance, Param __0) =>
                CoopRuntime.Instance?.EnemyFx?.OnEffect(__instance, __0);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Monster), nameof(Monster.Do))]
        static class Monster_Do
        {
            static bool Prefix(Monster __instance, Il2CppSystem.Action<Param> __0, float __1, Param __2)
            {
                var fx = CoopRuntime.Instance?.EnemyFx;
                // EnemyFx may block a delayed action; with no EnemyFx the action runs.
                return fx == null || fx.OnDo(__instance, __0, __1, __2);
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(EventPlayAudio), nameof(EventPlayAudio.OnUpdate))]
        static class EventPlayAudio_OnUpdate
        {
            /// <summary>
            /// Behaviour-tree audio events are reported after they run.
            /// </summary>
            static void Postfix(EventPlayAudio __instance) => CoopRuntime.Instance?.EnemyFx?.OnTreeAudio(__instance);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterActionGroupParent), nameof(MonsterActionGroupParent.AttackDo))]
        static class MonsterActionGroupParent_AttackDo
        {
            /// <summary>
            /// Every attack action of a monster action group is reported after it starts.
            /// </summary>
            static void Postfix(MonsterActionGroupParent __instance, GameDef.ActionGroupDefine __0) =>
                CoopRuntime.Instance?.EnemyFx?.OnAttack(__instance, __0);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Bullets.BulletFactory), nameof(Bullets.BulletFactory.StartToUpdate))]
        static class BulletFactory_StartToUpdate
        {
            static void Postfix(Bullets.BulletFactory __instance)
            {
                var runtime = CoopRuntime.Instance;
                if (runtime == null || (object)__instance == null) return;
                // The bullet's owner is read through its backing field.
                var owner = __instance.__Owner_k__BackingField;
                Player player = null;
                // A failed cast counts as "not a player", so the bullet goes to EnemyFx.
                try { player = ((Il2CppObjectBase)owner)?.TryCast<Player>(); }
                catch { }
                if (player != null)
                {
                    // Player bullets go to PlayerShots only; all other bullets go to EnemyFx.
                    runtime.PlayerShots?.OnBulletStart(__instance, player);
                    return;
                }
                runtime.EnemyFx?.OnBulletStart(__instance);
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(DelayUtility), nameof(DelayUtility.DeleteAllAttackAction))]
        static class DelayUtility_DeleteAllAttackAction
        {
            /// <summary>
            /// Cancelled attack actions are reported before the game deletes them.
            /// </summary>
            static void Prefix(DelayUtility __instance) => CoopRuntime.Instance?.EnemyFx?.OnCancel(__instance);
        }

        // --- Local-only buttons ---------------------------------------------------
        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.L1DownCallBack))]
        static class PlayerMachine_LocalModifierDown
        {
            /// <summary>
            /// The modifier, item and weapon button callbacks below never run on a ghost's machine.
            /// </summary>
            internal static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.L1UpCallBack))]
        static class PlayerMachine_LocalModifierUp
        {
            internal static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.UpCallBack))]
        static class PlayerMachine_LocalItemUp
        {
            internal static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.TriangleCallBack))]
        static class PlayerMachine_LocalItemTriangle
        {
            internal static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.RightCallBack))]
        static class PlayerMachine_LocalWeaponRight
        {
            internal static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
        }

        // PortalBase.CheckTarget decides who may use a portal; only this game's own player can.
        [PatchGroup("Ghost")]
        [HarmonyPatch(typeof(PortalBase), nameof(PortalBase.CheckTarget))]
        static class Portal_OnlyLocalPlayer
        {
            /// <summary>
            /// Counts teammate characters refused by CheckTarget.
            /// </summary>
            public static int GhostsRefused;

            static void Postfix(GameObject __0, ref bool __result)
            {
                // Only a positive answer can be narrowed; a refusal from the game stays a refusal.
                if (!__result || __0 == null) return;
                try
                {
                    var player = __0.GetComponent<Player>();
                    // Objects without a Player component, and the local player, keep the game's
                    // answer.
                    if (player == null || GameState.IsLocalPlayer(player)) return;
                    __result = false;
                    // The post-increment compares the old value, so only the first refusal is
                    // logged.
                    if (GhostsRefused++ == 0)
                        Util.Log.Info("[Portal] a teammate's character reached a portal in this game; only this game's own player can use it");
                }
                catch { }
            }
        }

        // --- Roguelike layout -------------------------------------------------
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(LevelRoot_Rogue), nameof(LevelRoot_Rogue.SetSubScenesTransform))]
        static class Rogue_SubScenes
        {
            static void Prefix(out object __state)
            {
                // Boxes the saved Random state into __state when TryBeginFloors opened a scope,
                // and stores null when it did not.
                Util.Log.Info("[Rogue] hook: the game is assembling the DLC subscenes");
                UnityEngine.Random.State saved = default;
                // A UnityEngine.Random.State struct in an object parameter lets null mean "no
                // scope opened" without a second flag.
                __state = CoopRuntime.Instance?.RogueLayout.TryBeginFloors(out saved) == true ? (object)saved : null;
            }

            static void Postfix(object __state)
            {
                // EndFloors runs only when a state was boxed, so a scope is closed only if one was
                // opened.
                if (__state is UnityEngine.Random.State saved)
                    CoopRuntime.Instance?.RogueLayout.EndFloors(saved);
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(LevelRoot_Rogue), nameof(LevelRoot_Rogue.SetLevelRoot))]
        static class Rogue_LevelRoot
        {
            static void Prefix(out object __state)
            {
                Util.Log.Info("[Rogue] hook: the game is assembling a level's floors");
                UnityEngine.Random.State saved = default;
                // Same scoped randomness as the subscene hook, around the level's floor assembly.
                __state = CoopRuntime.Instance?.RogueLayout.TryBeginFloors(out saved) == true ? (object)saved : null;
            }

            static void Postfix(object __state)
            {
                if (__state is UnityEngine.Random.State saved)
                    CoopRuntime.Instance?.RogueLayout.EndFloors(saved);
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(RoguelikeManager), nameof(RoguelikeManager.InitRoguelikeData))]
        static class Rogue_RunStart
        {
            static void Prefix(out object __state)
            {
                UnityEngine.Random.State saved = default;
                // Opens a scoped randomness block for the run's start with the arguments 6, 0 and
                // 11002 and the description that is logged.
                __state = CoopRuntime.Instance?.RogueLayout.TryBeginScoped(6, 0, 11002,
                    "the run's start (random portal route, stage 2/3 bosses)", out saved) == true ? (object)saved : null;
            }

            static void Postfix(RoguelikeManager __instance, object __state)
            {
                // The scope is ended before RunInitialized, which runs for every successful start,
                // scoped or not.
                if (__state is UnityEngine.Random.State saved)
                    CoopRuntime.Instance?.RogueLayout.EndScoped(saved);
                CoopRuntime.Instance?.RogueLayout.RunInitialized(__instance);
            }

            static void Finalizer(Exception __exception)
            {
                // When InitRoguelikeData throws, Harmony skips the postfix, so open build scopes
                // are aborted here.
                if (__exception != null) CoopRuntime.Instance?.RogueLayout.AbortBuildScopes();
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(RoguelikeTriggerShow), nameof(RoguelikeTriggerShow.Awake))]
        static class Rogue_TriggerShow
        {
            static void Prefix(RoguelikeTriggerShow __instance, out object __state)
            {
                __state = null;
                var layout = CoopRuntime.Instance?.RogueLayout;
                if (layout == null || __instance == null) return;
                // Scene key from the trigger's hierarchy path and position, so each client names
                // the same trigger the same way.
                int key = SceneKey(__instance.transform);
                // While loading, or when no current level id is positive, the level the layout is
                // loading is used instead.
                int level = GameState.IsLoadingLevel || GameState.CurrentLevelId <= 0
                    ? layout.LoadingLevel
                    : GameState.CurrentLevelId;
                __state = layout.TryBeginScoped(4, key, level, "random trigger appearance (chaos rift)", out var saved)
                    ? (object)saved
                    : null;
            }

            static void Postfix(object __state)
            {
                if (__state is UnityEngine.Random.State saved)
                    CoopRuntime.Instance?.RogueLayout.EndScoped(saved);
            }

            // Identifies a trigger by its hierarchy path and local position, the same on every client.
            static int SceneKey(Transform t)
            {
                // Depth 0 is the trigger itself; up to 8 names are added, ending at the root if it
                // is closer.
                if (t == null) return 0;
                var sb = new StringBuilder();
                var node = t;
                for (int depth = 0; depth < 8 && node != null; depth++, node = node.parent)
                    sb.Append(node.name).Append('/');
                var p = t.localPosition;
                // Local position in tenths, rounded: (1.24, 0, -3.06) becomes "12,0,-31", so tiny
                // float differences do not change the key.
                sb.Append(Mathf.RoundToInt(p.x * 10f)).Append(',')
                  .Append(Mathf.RoundToInt(p.y * 10f)).Append(',')
                  .Append(Mathf.RoundToInt(p.z * 10f));
                // The full text, e.g. "Trigger/Room/Stage/12,0,-31", is reduced to an int by
                // StableHash.
                return Util.Il2CppUtil.StableHash(sb.ToString());
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(GameDef.Config), nameof(GameDef.Config.GetLevelByID))]
        static class Rogue_SceneLookup
        {
            /// <summary>
            /// Runs before the first use of this class, so MapChoices is set before the first
            /// GetLevelByID prefix.
            /// </summary>
            static Rogue_SceneLookup()
            {
                // half == 1 picks the normal list, any other value the high list; each call
                // returns a fresh managed copy.
                RogueLayoutSync.MapChoices = half =>
                    Copy(half == 1 ? LevelLoadManager._NormalID : LevelLoadManager._HighID);
            }

            /// <summary>
            /// The layout may rewrite the requested level id before the game looks it up.
            /// </summary>
            static void Prefix(ref int __0) => CoopRuntime.Instance?.RogueLayout.SceneLookup(ref __0);

            static int[] Copy(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int> ids)
            {
                // A null game array gives null, not an empty array.
                if ((object)ids == null) return null;
                var copy = new int[ids.Length];
                for (int i = 0; i < copy.Length; i++)
                    copy[i] = ids[i];
                return copy;
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(LightDoorTrigger_Rogue), nameof(LightDoorTrigger_Rogue.TriggerEvent))]
        static class Rogue_TrialTrigger
        {
            /// <summary>
            /// Trial triggers are reported after the game handles them.
            /// </summary>
            static void Postfix(LightDoorTrigger_Rogue __instance) => CoopRuntime.Instance?.RogueTrial.Triggered(__instance);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterRoot_Rogue), nameof(MonsterRoot_Rogue.GetAreaMonsterConfig_Random))]
        static class Rogue_AreaMonsterConfig
        {
            static void Prefix(out object __state)
            {
                Util.Log.Info("[Rogue] hook: the game is choosing this run's enemies");
                UnityEngine.Random.State saved = default;
                // Opens the area randomness scope; __state carries the saved Random state or null.
                __state = CoopRuntime.Instance?.RogueLayout.TryBeginAreas(out saved) == true ? (object)saved : null;
            }

            static void Postfix(MonsterRoot_Rogue __instance,
                Il2CppSystem.Collections.Generic.List<AreaMonsterInfo> __0,
                Il2CppSystem.Collections.Generic.Dictionary<MonsterPresetGroup_Rogue, PresetConfig> __result,
                object __state)
            {
                var layout = CoopRuntime.Instance?.RogueLayout;
                // Shared pins are dropped before the scope ends and the result is captured.
                layout?.UnpinShared();
                if (__state is UnityEngine.Random.State saved)
                    layout?.EndFloors(saved);
                // The chosen areas and presets are stored under the root key; a root that cannot
                // be read gives the key "".
                layout?.Captured(RogueRootOf(__instance), __0, __result);
            }

            static void Finalizer(Exception __exception)
            {
                // Aborts open scopes when the game's method throws, because the postfix does not
                // run then.
                if (__exception != null) CoopRuntime.Instance?.RogueLayout.AbortBuildScopes();
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterRoot_Rogue), nameof(MonsterRoot_Rogue.Stage1SpecialMechanic))]
        static class Rogue_AreaPins
        {
            /// <summary>
            /// Areas pinned by stage one's special mechanic are shared under the root key.
            /// </summary>
            static void Postfix(MonsterRoot_Rogue __instance, Il2CppSystem.Collections.Generic.List<AreaMonsterInfo> __0) =>
                CoopRuntime.Instance?.RogueLayout.PinShared(RogueRootOf(__instance), __0);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(TriggerEventManager), nameof(TriggerEventManager.PushEvent))]
        static class Rogue_StageExit
        {
            static void Prefix(TriggerEvent __0, InteractiveObject __2)
            {
                // Only RogueStageExit events are reported; all events still reach the game.
                if ((object)__0 == null || __0.EventType != TriggerEventType.RogueStageExit) return;
                CoopRuntime.Instance?.RogueStage.Taking(__0, __2);
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterPresetGroup_Rogue), nameof(MonsterPresetGroup_Rogue.OnMonsterDead))]
        static class Rogue_RoomClearWatch
        {
            /// <summary>
            /// Cap on logged death lines; Deaths keeps counting beyond it.
            /// </summary>
            const int MaxLines = 120;
            public static int Deaths;
            public static int Lines;

            static void Prefix(MonsterPresetGroup_Rogue __instance, out int __state)
            {
                // int.MinValue marks a count that could not be read, so the postfix cannot
                // compare.
                __state = int.MinValue;
                try { __state = __instance.MonsterCount; }
                catch { }
            }

            static void Postfix(MonsterPresetGroup_Rogue __instance, int __0, int __state)
            {
                try
                {
                    int remaining = __instance.MonsterCount;
                    // No change in count, or no readable old count, means nothing is counted or
                    // logged.
                    if (__state == int.MinValue || __state == remaining) return;
                    Deaths++;
                    // Lines grows on every counted death, so after 120 logged lines the rest are
                    // only counted.
                    if (Lines++ >= MaxLines) return;
                    Util.Log.Info($"[Rogue room] monster {__0} died in level {GameState.CurrentLevelId}: " +
                        $"remaining {__state} -> {remaining}, elites dead {Safe(() => __instance.EliteMonsterNodesDeadCount)}, " +
                        $"room has {Safe(() => __instance.AllMonsterNodes?.Length ?? -1)} nodes " +
                        $"({Safe(() => __instance.EliteMonsterNodes?.Length ?? -1)} elite)");
                }
                catch { }
            }

            /// <summary>
            /// Reads one value for the log, giving "?" if reading throws.
            /// </summary>
            static string Safe(Func<int> read)
            {
                try { return read().ToString(); }
                catch { return "?"; }
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterPresetGroup_Rogue), nameof(MonsterPresetGroup_Rogue.RoguelikeChallengeSuccess))]
        static class Rogue_SharedBarVictory
        {
            /// <summary>
            /// Defeat of a shared-health-bar group is reported to party life.
            /// </summary>
            static void Postfix(MonsterPresetGroup_Rogue __instance) =>
                CoopRuntime.Instance?.Life.SharedHealthBarGroupDefeated(__instance);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(MonsterPresetGroup_Rogue), nameof(MonsterPresetGroup_Rogue.OpenDoors))]
        static class Rogue_OpenDoorsWatch
        {
            public static int Opened;

            static void Postfix(MonsterPresetGroup_Rogue __instance)
            {
                try
                {
                    Opened++;
                    int doors = -1;
                    // A failed read of the door list logs -1.
                    try { doors = __instance.AreaDoors?.Length ?? -1; }
                    catch { }
                    Util.Log.Info($"[Rogue room] doors opening in level {GameState.CurrentLevelId} " +
                        $"({doors} door(s), remaining monsters {__instance.MonsterCount})" +
                        (RoomClearSync.Mirroring ? " for a teammate" : ""));
                }
                catch { }
                // Called outside the try, so room-clear tracking hears of every door opening even
                // when logging failed.
                CoopRuntime.Instance?.RoomClear.RogueDoorsOpened(__instance);
            }
        }

        // --- Summons and helpers ----------------------------------------------
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(LevelRoot), nameof(LevelRoot.SpawnSummoned))]
        static class Summon_Spawn
        {
            static bool Prefix(int __0, int __3, Il2CppSystem.Action<Monster> __6, Il2CppSystem.Action<Monster> __7,
                out SummonSync.Call __state)
            {
                __state = default;
                var summons = CoopRuntime.Instance?.Summons;
                // Without a summon tracker the game spawns as usual.
                if (summons == null) return true;
                try
                {
                    // BeforeSpawn may veto the spawn and fills __state for the postfix and
                    // finalizer.
                    return summons.BeforeSpawn(__0, __6, __7, __3, out __state);
                }
                catch (Exception e)
                {
                    // On an exception the partly filled state is restored and the spawn proceeds.
                    SummonSync.Restore(ref __state);
                    Util.Log.Warn($"[Summon] summon hook: {e.Message}");
                    return true;
                }
            }

            static void Postfix(int __0, Vector3 __1, Vector3 __2, int __3,
                Il2CppSystem.Collections.Generic.List<int> __5, bool __8, ref SummonSync.Call __state)
            {
                // Receives the spawn arguments and the state by reference.
                CoopRuntime.Instance?.Summons?.AfterSpawn(ref __state, __0, __1, __2, __3, __5, __8);
            }

            /// <summary>
            /// Restore runs after every call, so a state left by BeforeSpawn is always undone.
            /// </summary>
            static void Finalizer(ref SummonSync.Call __state) => SummonSync.Restore(ref __state);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Monster), nameof(Monster.CheckCanAttackAbility))]
        static class Helper_CanAttack
        {
            static void Postfix(Monster __instance, IActor __0, ref bool __result)
            {
                // Only a positive answer can be narrowed, and only while helpers are present.
                if (!__result || !GameState.HelpersPresent) return;
                try
                {
                    // HelperRules may forbid the target, turning the game's true into false;
                    // exceptions leave the game's answer.
                    if (!HelperRules.AllowTarget(__instance, __0))
                        __result = false;
                }
                catch (Exception e) { Util.Log.Debug($"[Helper] target check: {e.Message}"); }
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(RGAbility_3999.M399901), "Action")]
        static class Helper_Call399901
        {
            /// <summary>
            /// Each of the three helper abilities reports its caller and target through
            /// HelperCalled.
            /// </summary>
            static void Postfix(RGAbility_3999.M399901 __instance, Monster __0) =>
                HelperCalled(__instance?._Monster, __0);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(RGAbility_3999.M399902), "Action")]
        static class Helper_Call399902
        {
            static void Postfix(RGAbility_3999.M399902 __instance, Monster __0) =>
                HelperCalled(__instance?._Monster, __0);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(RGAbility_3999.M399903), "Action")]
        static class Helper_Call399903
        {
            static void Postfix(RGAbility_3999.M399903 __instance, Monster __0) =>
                HelperCalled(__instance?._Monster, __0);
        }

        // --- Weak points --------------------------------------------------------
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(CrystalShieldGetHit), "_GethitState", MethodType.Setter)]
        static class WeakPoint_CrystalState
        {
            /// <summary>
            /// Property setter patch: WeakPointSync may refuse a crystal shield state change.
            /// </summary>
            static bool Prefix(CrystalShieldGetHit __instance, CrystalShieldGetHit.GethitState __0) =>
                WeakPointSync.AllowCrystalState(__instance, __0);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Monster1209NormalActionGroup), nameof(Monster1209NormalActionGroup.GethitBreakCallback))]
        static class WeakPoint_CrystalBreakCallback
        {
            /// <summary>
            /// Crystal breaks proceed only when WeakPointSync allows a break for this owner.
            /// </summary>
            static bool Prefix(Monster1209NormalActionGroup __instance) =>
                WeakPointSync.AllowBreak(__instance._Owner);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Boss1210ShieldGetHit), nameof(Boss1210ShieldGetHit.Close))]
        static class WeakPoint_ShieldClose
        {
            static bool Prefix(Boss1210ShieldGetHit __instance)
            {
                Monster owner = null;
                try { owner = __instance.Owner; }
                catch { }
                // A failed owner read passes null to AllowBreak.
                return WeakPointSync.AllowBreak(owner);
            }
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Boss1210ShieldGetHit), nameof(Boss1210ShieldGetHit.SetActive))]
        static class WeakPoint_ShieldRaised
        {
            /// <summary>
            /// Raised shields are reported after the game activates them.
            /// </summary>
            static void Postfix(Boss1210ShieldGetHit __instance) => WeakPointSync.ShieldRaised(__instance);
        }

        // --- Shared world state ---------------------------------------------------
        [HarmonyPatch(typeof(InteractiveManager), nameof(InteractiveManager.ChangeInteractiveStateAndDontSaveArchive))]
        static class World_StateChanged
        {
            static void Postfix(int __0, int __1)
            {
                // Non-saving state changes go to both world sync and the progress tracker.
                CoopRuntime.Instance?.World.StateChanged(__0, __1);
                CoopRuntime.Instance?.Progress.Interactive(__0, __1);
            }
        }

        [HarmonyPatch(typeof(PushTrigger), nameof(PushTrigger.PushEvent))]
        static class World_LeverUsed
        {
            /// <summary>
            /// Lever use is reported after the game handles it.
            /// </summary>
            static void Postfix(PushTrigger __instance) => CoopRuntime.Instance?.World.LeverUsed(__instance);
        }

        [HarmonyPatch(typeof(Elevator), nameof(Elevator.StartMove))]
        static class World_LiftStart
        {
            /// <summary>
            /// World sync may stop a lift from starting.
            /// </summary>
            static bool Prefix(Elevator __instance) => CoopRuntime.Instance?.World.BeforeLiftStart(__instance) ?? true;
        }

        [HarmonyPatch(typeof(Door), nameof(Door.OnTriggerEnter))]
        static class World_DoorEnter
        {
            /// <summary>
            /// Door, lift bar, lift button and lever triggers below use the same collider filter as
            /// chests.
            /// </summary>
            static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
        }

        [HarmonyPatch(typeof(Door), nameof(Door.OnTriggerStay))]
        static class World_DoorStay
        {
            static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
        }

        [HarmonyPatch(typeof(Door), nameof(Door.OnTriggerExit))]
        static class World_DoorExit
        {
            static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
        }

        [HarmonyPatch(typeof(Elevator_Bar), nameof(Elevator_Bar.OnTriggerEnter))]
        static class World_BarEnter
        {
            static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
        }

        [HarmonyPatch(typeof(Elevator_Bar), nameof(Elevator_Bar.OnTriggerStay))]
        static class World_BarStay
        {
            static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
        }

        [HarmonyPatch(typeof(Elevator_Bar), nameof(Elevator_Bar.OnTriggerExit))]
        static class World_BarExit
        {
            static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
        }

        [HarmonyPatch(typeof(Elevator_Button), nameof(Elevator_Button.OnTriggerEnter))]
        static class World_ButtonEnter
        {
            static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
        }

        [HarmonyPatch(typeof(Elevator_Button), nameof(Elevator_Button.OnTriggerExit))]
        static class World_ButtonExit
        {
            static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
        }

        [HarmonyPatch(typeof(PushTrigger), nameof(PushTrigger.OnTriggerStay))]
        static class World_LeverStay
        {
            static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
        }

        [HarmonyPatch(typeof(PushTrigger), nameof(PushTrigger.OnTriggerExit))]
        static class World_LeverExit
        {
            static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
        }

        // --- Player shots ------------------------------------------------------------
        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Bullets.BulletFactory), nameof(Bullets.BulletFactory.RegisterFollowStartStage))]
        static class PlayerShots_FollowStage
        {
            /// <summary>
            /// Each follow or world stage registered on a bullet is reported to PlayerShots.
            /// </summary>
            static void Postfix(Bullets.BulletFactory __instance) => CoopRuntime.Instance?.PlayerShots?.OnBulletStage(__instance);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Bullets.BulletFactory), nameof(Bullets.BulletFactory.RegisterCustomFollowStartStage))]
        static class PlayerShots_CustomFollowStage
        {
            static void Postfix(Bullets.BulletFactory __instance) => CoopRuntime.Instance?.PlayerShots?.OnBulletStage(__instance);
        }

        [PatchGroup("Monster")]
        [HarmonyPatch(typeof(Bullets.BulletFactory), nameof(Bullets.BulletFactory.RegisterWorldStartStage))]
        static class PlayerShots_WorldStage
        {
            static void Postfix(Bullets.BulletFactory __instance) => CoopRuntime.Instance?.PlayerShots?.OnBulletStage(__instance);
        }

        // --- PvP aim -------------------------------------------------------------------
        [HarmonyPatch(typeof(PlayerUtility), nameof(PlayerUtility.GetDefaultShootDir))]
        static class Pvp_ShotAim
        {
            static void Postfix(Player __0, Vector3 __1, float __2, float __3, ref Vector3 __result)
            {
                // Without ghosts there is no PvP target, so the game's direction stays.
                if (GhostRegistry.Count == 0) return;
                // PvpAim may replace the shot direction; otherwise the game's result stands.
                if (PvpAim.TryShotDirection(__0, __1, __2, __3, out var dir))
                    __result = dir;
            }
        }

        [HarmonyPatch(typeof(MissilesBarrage), nameof(MissilesBarrage.FindClosedLockPoint))]
        static class Pvp_MissileLock
        {
            static void Postfix(ref bool __result, ref Transform __1)
            {
                // Only a failed lock search can be filled in, and only when ghosts exist.
                if (__result || GhostRegistry.Count == 0) return;
                var point = PvpAim.MissileLockPoint();
                if (point == null) return;
                // The lock point from PvpAim is returned through the by-ref argument __1 and the
                // search reports success.
                __1 = point;
                __result = true;
            }
        }

        [HarmonyPatch(typeof(LightningScatter.__c__DisplayClass7_0), "_CreatThunderBall_b__2")]
        static class Pvp_ScatterBallAim
        {
            /// <summary>
            /// Thunder balls from both spells are passed to PvpAim with the game's result.
            /// </summary>
            static void Postfix(GameObject __0, bool __result) => PvpAim.SteerBall(__0, __result);
        }

        [HarmonyPatch(typeof(ThunderBallCloud.__c__DisplayClass4_0), "_CreatThunderBall_b__2")]
        static class Pvp_CloudBallAim
        {
            static void Postfix(GameObject __0, bool __result) => PvpAim.SteerBall(__0, __result);
        }

        // --- PvP arena --------------------------------------------------------------
        [HarmonyPatch(typeof(DeadView), nameof(DeadView.BackToHUD))]
        static class Arena_DeathPenalty
        {
            static void Prefix()
            {
                // The keep-currency flag is consumed: it is moved into InDeathPenalty and cleared,
                // so it applies to one respawn only.
                PvpArena.InDeathPenalty = PvpArena.KeepCurrencyOnRespawn;
                PvpArena.KeepCurrencyOnRespawn = false;
            }

            /// <summary>
            /// The penalty window ends once the return to the HUD has run.
            /// </summary>
            static void Postfix() => PvpArena.InDeathPenalty = false;
        }

        [HarmonyPatch(typeof(PlayerSys), nameof(PlayerSys.ChangeCash))]
        static class Arena_KeepCurrency
        {
            static bool Prefix(int __0, ref bool __result)
            {
                // Only negative cash changes during the penalty window are stopped.
                if (!PvpArena.InDeathPenalty || __0 >= 0) return true;
                PvpArena.CurrencyKept++;
                Util.Log.Info($"[PvP arena] death in the arena: kept {-__0} crystals the respawn would have taken");
                // Reporting success while skipping the change keeps the cash: ChangeCash(-350)
                // logs "kept 350" and leaves the total as it was.
                __result = true;
                return false;
            }
        }

        [PatchGroup("Lifecycle")]
        [HarmonyPatch(typeof(LocalizationManager), nameof(LocalizationManager.GetCurLocal))]
        static class Arena_Text
        {
            static bool Prefix(int __0, ref string __result)
            {
                // Arena texts come first, holiday texts second; an id neither knows goes to the
                // game.
                var text = PvpArenaRules.Text(__0) ?? HolidayItems.Text(__0);
                if (text == null) return true;
                __result = text;
                return false;
            }
        }

        [PatchGroup("Lifecycle")]
        [HarmonyPatch(typeof(TransferView), nameof(TransferView.LoadLevelItems))]
        static class Arena_ListInMenu
        {
            static void Prefix()
            {
                // Makes sure the arena is listed before the transfer menu loads its items;
                // failures are only logged.
                try { PvpArena.EnsureListed(); }
                catch (Exception e) { Util.Log.Warn($"[PvP arena] menu: {e.Message}"); }
            }
        }

        [PatchGroup("Lifecycle")]
        [HarmonyPatch(typeof(BranchView), nameof(BranchView.TransferByModel))]
        static class Arena_Teleport
        {
            static void Prefix(ref GameDef.TransferDefine __0)
            {
                try
                {
                    // The destination may be redirected first, and BeforeTeleport sees the final
                    // choice.
                    __0 = PvpArena.RespawnTarget(__0);
                    PvpArena.BeforeTeleport(__0);
                }
                catch (Exception e) { Util.Log.Warn($"[PvP arena] teleport: {e.Message}"); }
            }
        }

        [PatchGroup("Lifecycle")]
        [HarmonyPatch(typeof(Transfer), nameof(Transfer.TransferPlayer))]
        static class Arena_Arrive
        {
            static void Prefix(ref GameDef.TransferDefine __0)
            {
                // Only transfer 1599 is checked; every other transfer passes untouched.
                if ((object)__0 == null || __0.ID != 1599) return;
                if (PvpArena.EnsureBuilt()) return;
                // If the arena cannot be built, transfer 1503 is used instead when the config has
                // it; otherwise the original target stays.
                var fallback = GlobalConfig.ConfigData?.GetTransferByID(1503, null);
                if ((object)fallback != null)
                {
                    Util.Log.Warn("[PvP arena] not available here; placing the player at Sewer Confluence");
                    __0 = fallback;
                }
            }

            static void Postfix(GameDef.TransferDefine __0)
            {
                // Every transfer is reported after it runs; failures are only logged.
                try { PvpArena.Arrived(__0); }
                catch (Exception e) { Util.Log.Warn($"[PvP arena] arrival: {e.Message}"); }
            }
        }

        // Arena and holiday data are kept out of the serialized archive and restored afterwards.
        [HarmonyPatch(typeof(ArchiveManager), nameof(ArchiveManager.GetSerializeBytes))]
        static class ArchiveManager_ArenaSave
        {
            /// <summary>
            /// Arena and holiday data are removed before serialization; the array order, arena then
            /// holiday, matches the restore calls.
            /// </summary>
            static void Prefix(out object[] __state) =>
                __state = new object[] { PvpArena.ScrubForSave(), HolidayItems.ScrubForSave() };

            static void Postfix(object[] __state)
            {
                // A null state passes null to both restore calls.
                PvpArena.RestoreAfterSave(__state != null ? __state[0] : null);
                HolidayItems.RestoreAfterSave(__state != null ? __state[1] : null);
            }
        }

        [HarmonyPatch(typeof(ArchiveManager), nameof(ArchiveManager.GetProvisionalSerializeBytes))]
        static class ArchiveManager_ArenaProvisionalSave
        {
            /// <summary>
            /// Provisional serialization scrubs and restores the same data.
            /// </summary>
            static void Prefix(out object[] __state) =>
                __state = new object[] { PvpArena.ScrubForSave(), HolidayItems.ScrubForSave() };

            static void Postfix(object[] __state)
            {
                PvpArena.RestoreAfterSave(__state != null ? __state[0] : null);
                HolidayItems.RestoreAfterSave(__state != null ? __state[1] : null);
            }
        }

        // --- PvP combat ---------------------------------------------------------------
        [HarmonyPatch(typeof(Player), nameof(Player.CheckCanAttackAbility))]
        static class Pvp_AttackFilter
        {
            static bool Prefix(Player __instance, IActor __0, ref bool __result)
            {
                // Without ghosts, or when PvpCombat does not open the attack, the game's check
                // decides.
                if (GhostRegistry.Count == 0 || !PvpCombat.OpensAttack(__instance, __0)) return true;
                // An opened attack reports true and skips the game's check.
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(BuffPoison), nameof(BuffPoison.OnEnter))]
        static class Pvp_PoisonStart
        {
            static void Postfix(BuffPoison __instance)
            {
                // Poison buffs are tracked by native pointer from start to end.
                if ((object)__instance != null)
                    PvpCombat.PoisonStarted(((Il2CppObjectBase)__instance).Pointer);
            }
        }

        [HarmonyPatch(typeof(BuffPoison), nameof(BuffPoison.OnExit))]
        static class Pvp_PoisonEnd
        {
            static void Prefix(BuffPoison __instance)
            {
                if ((object)__instance != null)
                    PvpCombat.PoisonEnded(((Il2CppObjectBase)__instance).Pointer);
            }
        }

        [HarmonyPatch(typeof(BuffPoison), nameof(BuffPoison.OnFixedRefresh))]
        static class Pvp_PoisonTick
        {
            static void Prefix(BuffPoison __instance)
            {
                // The flag is true only for a poison PvpCombat recorded as PvP, for the length of
                // one refresh.
                PvpCombat.InPvpStatusDamage = (object)__instance != null &&
                    PvpCombat.IsPvpPoison(((Il2CppObjectBase)__instance).Pointer);
            }

            /// <summary>
            /// Cleared after every refresh.
            /// </summary>
            static void Postfix() => PvpCombat.InPvpStatusDamage = false;
        }

        [HarmonyPatch(typeof(BuffPuncture), nameof(BuffPuncture.OnEnter))]
        static class Pvp_BleedBurst
        {
            static void Prefix()
            {
                // A bleed burst is marked as PvP damage when StatusFromPvp says so, and counted.
                PvpCombat.InPvpStatusDamage = PvpCombat.StatusFromPvp();
                if (PvpCombat.InPvpStatusDamage) PvpCombat.StatusEffects++;
            }

            static void Postfix() => PvpCombat.InPvpStatusDamage = false;
        }

        [HarmonyPatch(typeof(ActorUtility), nameof(ActorUtility.GetHostileDamageRatio), new Type[] { typeof(IActor), typeof(IActor) })]
        static class Pvp_DamageRatio
        {
            static bool Prefix(ref float __result)
            {
                // Outside a PvP hit application the game's ratio is used.
                if (!PvpCombat.ApplyingPvpHit) return true;
                // During a PvP hit the active ratio replaces the game's value.
                __result = PvpCombat.ActiveDamageRatio;
                return false;
            }
        }

        // --- PvP lock-on --------------------------------------------------------------
        [HarmonyPatch(typeof(Player), nameof(Player.IsTarget))]
        static class PvpLock_IsTarget
        {
            static void Postfix(Player __instance, ref bool __result)
            {
                // A false result becomes true only while PvpLock has a spell target for this
                // player.
                if (__result || PvpLock.ForSpell(__instance) == null) return;
                __result = true;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetTargetActor))]
        static class PvpLock_TargetActor
        {
            static void Postfix(Player __instance, ref IActor __result)
            {
                // The game's target wins; a remote's Player is supplied only when none was found.
                if ((object)__result != null) return;
                var remote = PvpLock.ForSpell(__instance);
                if (remote == null) return;
                // A failed cast leaves the null result.
                try { __result = remote.PlayerComp.Cast<IActor>(); }
                catch { }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetTargetPoint))]
        static class PvpLock_TargetPoint
        {
            static bool Prefix(Player __instance, ref LockPoint __result)
            {
                // With no PvP target, or no lock point for it, the game's point is used.
                var remote = PvpLock.ForSpell(__instance);
                if (remote == null) return true;
                var point = PvpLock.LockPointOf(remote);
                if (point == null) return true;
                // Uses inside an action count as turns; uses outside actions and dots count as
                // spell aims.
                if (PvpLock.InAction) PvpLock.ActionTurns++;
                else if (!PvpLock.InDot) PvpLock.SpellAims++;
                __result = point;
                return false;
            }
        }

        [HarmonyPatch(typeof(Global), nameof(Global.DealTargetPoint))]
        static class PvpLock_Dot
        {
            static void Prefix(out bool __state)
            {
                // The dot scope opens only while a lock target is current.
                __state = PvpLock.HasTarget && PvpLock.Current() != null;
                if (__state)
                {
                    // InDot keeps the target-point calls inside this scope from being counted as
                    // spell aims.
                    PvpLock.InDot = true;
                    PvpLock.EnterSpell();
                }
            }

            static void Finalizer(bool __state)
            {
                // Closes only what the prefix opened.
                if (__state)
                {
                    PvpLock.ExitSpell();
                    PvpLock.InDot = false;
                }
            }
        }

        [HarmonyPatch(typeof(PlayerRollState), nameof(PlayerRollState.DoRolling))]
        static class PvpLock_Roll
        {
            /// <summary>
            /// Rolling runs inside a move scope; the flag from EnterMove goes to ExitMove.
            /// </summary>
            static void Prefix(out bool __state) => __state = PvpLock.EnterMove();
            static void Finalizer(bool __state) => PvpLock.ExitMove(__state);
        }

        [HarmonyPatch(typeof(PlayerActionGroupParent), nameof(PlayerActionGroupParent.OnLateUpdate))]
        static class PvpLock_ActionTurn
        {
            /// <summary>
            /// Action late updates run inside an action scope, closed by a finalizer.
            /// </summary>
            static void Prefix(out bool __state) => __state = PvpLock.EnterAction();
            static void Finalizer(bool __state) => PvpLock.ExitAction(__state);
        }

        [HarmonyPatch(typeof(SimpleLightning), nameof(SimpleLightning.Behavior))]
        static class PvpLock_SimpleLightning
        {
            /// <summary>
            /// Each spell method below runs inside a spell scope, and its finalizer closes it even
            /// on an exception.
            /// </summary>
            static void Prefix() => PvpLock.EnterSpell();
            static void Finalizer() => PvpLock.ExitSpell();
        }

        [HarmonyPatch(typeof(LightingAttack), nameof(LightingAttack.UseSuccess))]
        static class PvpLock_LightingAttack
        {
            static void Prefix() => PvpLock.EnterSpell();
            static void Finalizer() => PvpLock.ExitSpell();
        }

        [HarmonyPatch(typeof(LightingSpear), "_DoAction_b__10_1")]
        static class PvpLock_LightingSpear
        {
            static void Prefix() => PvpLock.EnterSpell();
            static void Finalizer() => PvpLock.ExitSpell();
        }

        [HarmonyPatch(typeof(NecroLaser), nameof(NecroLaser.UseSuccess))]
        static class PvpLock_NecroLaser
        {
            static void Prefix() => PvpLock.EnterSpell();
            static void Finalizer() => PvpLock.ExitSpell();
        }

        [HarmonyPatch(typeof(NecroLaser.__c__DisplayClass3_2), "_UseSuccess_b__2")]
        static class PvpLock_NecroLaserBeam
        {
            static void Prefix()
            {
                PvpLock.EnterSpell();
                // The beam also turns the caster toward the target before firing.
                PvpLock.FaceForBeam();
            }
            static void Finalizer() => PvpLock.ExitSpell();
        }

        [HarmonyPatch(typeof(NecroEnergyBall), "_DoAction_b__2_0")]
        static class PvpLock_NecroEnergyBall
        {
            static void Prefix() => PvpLock.EnterSpell();
            static void Finalizer() => PvpLock.ExitSpell();
        }

        [HarmonyPatch(typeof(FlameSweep), nameof(FlameSweep.HandUpdate))]
        static class PvpLock_FlameSweepHand
        {
            static void Prefix() => PvpLock.EnterSpell();
            static void Finalizer() => PvpLock.ExitSpell();
        }

        [HarmonyPatch(typeof(FlameSweep), nameof(FlameSweep.PostUpdate))]
        static class PvpLock_FlameSweepPost
        {
            static void Prefix() => PvpLock.EnterSpell();
            static void Finalizer() => PvpLock.ExitSpell();
        }

        [HarmonyPatch(typeof(HeavenFlame), "_DoAction_b__13_0")]
        static class PvpLock_HeavenFlame
        {
            static void Prefix() => PvpLock.EnterSpell();
            static void Finalizer() => PvpLock.ExitSpell();
        }

        [HarmonyPatch(typeof(HeavenFlame.__c__DisplayClass13_0), "_DoAction_b__3")]
        static class PvpLock_HeavenFlameFire
        {
            static void Prefix() => PvpLock.EnterSpell();
            static void Finalizer() => PvpLock.ExitSpell();
        }

        [HarmonyPatch(typeof(FurnaceOrder.__c__DisplayClass9_0), "_CreateSinglePhantom_b__2")]
        static class PvpLock_FurnacePhantom
        {
            static void Prefix() => PvpLock.EnterSpell();
            static void Finalizer() => PvpLock.ExitSpell();
        }

        [HarmonyPatch(typeof(MissilesBarrage.__c__DisplayClass6_0), "_CreatBullet_b__2")]
        static class PvpLock_MissileHoming
        {
            static void Prefix() => PvpLock.EnterSpell();
            static void Finalizer() => PvpLock.ExitSpell();
        }

        [HarmonyPatch(typeof(HeavenFlame.__c__DisplayClass13_0), "_DoAction_b__1")]
        static class PvpLock_HeavenFlameBullet
        {
            static void Prefix() => PvpLock.EnterSpell();
            static void Finalizer() => PvpLock.ExitSpell();
        }

        [HarmonyPatch(typeof(FurnaceOrder), nameof(FurnaceOrder.UseSuccess))]
        static class PvpLock_FurnaceOrder
        {
            static void Prefix() => PvpLock.EnterSpell();
            static void Finalizer() => PvpLock.ExitSpell();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AddEvent))]
        static class Player_AddEvent_MagicDiagnostics
        {
            /// <summary>
            /// Counters exposed through Hooks.MagicPressesAccepted and MagicPressesDropped.
            /// </summary>
            internal static int Accepted;
            internal static int Dropped;
            private static int _logged;
        }
    }
}
