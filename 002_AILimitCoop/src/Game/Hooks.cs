/*
 * Installs and hosts the Harmony patches the co-op runtime places on the game's Il2CppInterop
 * classes. Apply walks the nested classes of Hooks and keeps those that carry a HarmonyPatch
 * attribute and whose group is enabled in the PatchGroups setting; the group comes from
 * PatchGroupAttribute or from a name prefix. It then reads each target's first native code bytes
 * through its NativeMethodInfoPtr field and patches each class inside its own try block. Most
 * patch classes are thin: prefixes decide whether the native method runs, and postfixes and
 * finalizers report outcomes to CoopRuntime.Instance and its subsystems. Many pass a __state token
 * from prefix to finalizer so that a begin/end pair stays balanced even when the native call
 * throws. The shared static state is the diagnostic counters, the native owner table, and the sets
 * that limit repeated log lines.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using AILimitCoop.Net;
using AILimitCoop.UI;
using AILimitCoop.Util;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// A static container only: every field below lives for the whole process and is shared by all the
/// nested patch classes, and nothing here resets the counters or tables between Apply calls.
/// </summary>
public static class Hooks
{
    /// <summary>
    /// Created anew by each Apply call under a fixed id; every enabled patch class is applied
    /// through it with one CreateClassProcessor call per class.
    /// </summary>
    private static Harmony _harmony;
    /// <summary>
    /// Running totals from Apply: Applied counts classes whose Patch call returned normally, and
    /// Failed counts those whose Patch call threw. They are never reset, so repeated Apply calls
    /// add to them.
    /// </summary>
    public static int Applied, Failed;

    /// <summary>Which patch class first claimed each native function.</summary>
    private static readonly Dictionary<nint, string> _nativeOwners = new();

    /// <summary>
    /// Interactive state id passed to GetInteractiveStateModelByID by the SaveProgress delegate in
    /// InstallRogueProgress; that model's State is what the delegate reports.
    /// </summary>
    private const int FurnaceProgressState = 310003;

    /// <summary>
    /// True only when a runtime exists, it has a Guardians component, and that component reports
    /// StandsDown. A null anywhere along the chain gives false, so without a runtime the guardian
    /// patches let the native code run.
    /// </summary>
    internal static bool GuardianManagerStandsDown()
    {
        return CoopRuntime.Instance?.Guardians?.StandsDown() == true;
    }

    /// <summary>
    /// GhostExecuteSkips and ExecuteScanFaults are raised by PlayerUtility_IsExecute. Skipped
    /// counts classes that Apply passed over, either because their group was disabled or because
    /// their native target was refused.
    /// </summary>
    public static int GhostExecuteSkips, ExecuteScanFaults, Skipped;
    /// <summary>
    /// Counts the native show, timeline, death-state and Sleep entries refused for ghost players,
    /// across all the hooks that guard them.
    /// </summary>
    public static int GhostShowStateBlocked;
    /// <summary>
    /// Raised in Player_OnUpdate, Player_OnCustomUpdate and PlayerMachine_CustomUpdate only when
    /// the native update is allowed to run, so they count real updates of non-ghost characters and
    /// machines.
    /// </summary>
    public static int LocalPlayerUpdates, LocalPlayerCustomUpdates, LocalMachineUpdates;

    /// <summary>Which family a patch class belongs to, enabled by <c>PatchGroups</c>.</summary>
    public static string GroupOf(Type t)
    {
        // An explicit PatchGroupAttribute takes precedence over every name rule; the prefixes
        // below apply only to classes without one.
        var explicitGroup = (PatchGroupAttribute)Attribute.GetCustomAttribute(t, typeof(PatchGroupAttribute));
        if (explicitGroup != null) return explicitGroup.Group;
        // Falls back to the class name, tested in order. For example, ArchiveManager_ArenaSave
        // gives Lifecycle, Player_RemoteHp gives Ghost and Monster_OnUpdate gives Monster.
        // Monster_SetTarget, Party_Rest, Pvp_AttackFilter and BossReward_PickUp match no prefix
        // and land in Hit.
        var n = t.Name;
        if (n.StartsWith("InputVisualizer_")) return "Overlay";
        if (n.StartsWith("ProcedureManager_") || n.StartsWith("LevelLoadManager_")
            || n.StartsWith("LocalPlayerController_")) return "Lifecycle";
        if (n.StartsWith("ArchiveManager_") || n.StartsWith("PlayerSys_")) return "Lifecycle";
        if (n.StartsWith("Player_") || n.StartsWith("PlayerMachine_")) return "Ghost";
        // Monster_On catches the OnUpdate-style monster hooks, and Monster_DecreaseHp is named
        // exactly; any other Monster_ class falls through to Hit.
        if (n.StartsWith("MonsterMachine_") || n.StartsWith("Monster_On")
            || n == "Monster_DecreaseHp") return "Monster";
        // Default for every unmatched name, so those classes are patched only when Hit or All is
        // enabled.
        return "Hit";
    }

    /// <summary>The method a patch class targets, without relying on our own signature list.</summary>
    private static MethodBase ResolveTarget(Type patchClass)
    {
        try
        {
            // Merges all of the class's Harmony attributes into one description holding the
            // declaring type, the method name and any argument types.
            var patch = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(patchClass));
            // Attributes that give no type or name leave nothing to inspect. Null makes
            // IsUnsafeNativeTarget return false, so Apply still patches the class.
            if (patch?.declaringType == null || string.IsNullOrEmpty(patch.methodName)) return null;
            // Searches only methods declared on that exact type and uses the attribute's argument
            // types to choose an overload when they are given. A MethodType.Setter patch names a
            // property rather than a method, so this name lookup finds nothing and such targets go
            // uninspected.
            return AccessTools.DeclaredMethod(patch.declaringType, patch.methodName, patch.argumentTypes);
        }
        catch { return null; }
    }

    /// <summary>The metadata pointer IL2CPP keeps for a method, so a shared native implementation
    /// can be noticed under a different Il2CppInterop class that exposes it by another name.</summary>
    private static FieldInfo FindMethodInfoField(MethodBase target)
    {
        // Only static IntPtr fields on the target's own declaring type are searched; Il2CppInterop
        // names one such field per wrapped method.
        var declaring = target.DeclaringType;
        if (declaring == null) return null;
        // The trailing underscore keeps a short name from matching a longer one:
        // NativeMethodInfoPtr_Get_ is not a prefix of NativeMethodInfoPtr_GetAll_….
        var prefix = "NativeMethodInfoPtr_" + target.Name + "_";
        var matches = new System.Collections.Generic.List<FieldInfo>();
        foreach (var f in declaring.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
        {
            if (f.FieldType != typeof(IntPtr)) continue;
            if (f.Name.StartsWith(prefix, StringComparison.Ordinal)) matches.Add(f);
        }
        if (matches.Count == 0) return null;
        // A single candidate means the name has no overloads, so no suffix matching is needed.
        if (matches.Count == 1) return matches[0];
        // Il2CppInterop sanitizes some parameter types when naming the pointer, so the overload is
        // identified by the method's parameter type names appearing in order.
        var parameters = target.GetParameters();
        FieldInfo best = null;
        foreach (var f in matches)
        {
            // The suffix is everything after the prefix. For example, Public_Void_Int32_Single_0
            // is the suffix of NativeMethodInfoPtr_Foo_Public_Void_Int32_Single_0.
            var suffix = f.Name.Substring(prefix.Length);
            int at = 0;
            bool everyParameterFound = true;
            foreach (var p in parameters)
            {
                // A by-ref parameter is matched by its element type, and a generic arity mark
                // becomes an underscore, so List`1 is searched for as List_1.
                var name = (p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType).Name
                    .Replace("`", "_");
                // Each parameter type name must occur after the end of the previous match. (Int32,
                // Single) matches a suffix holding Int32 and then Single, but not the reverse
                // order. A parameterless method matches every candidate, so the shortest matching
                // suffix, naming the fewest extra types, is taken.
                int next = suffix.IndexOf(name, at, StringComparison.Ordinal);
                if (next < 0) { everyParameterFound = false; break; }
                // Starting each search after the previous match enforces order. For (Int32,
                // Single), the suffix Public_Void_Single_Int32_0 finds Int32 near its end and then
                // cannot find Single after it, so that candidate is rejected.
                at = next + name.Length;
            }
            // Among fully matching candidates the shortest field name wins, and a tie keeps the
            // one seen first.
            if (everyParameterFound && (best == null || f.Name.Length < best.Name.Length)) best = f;
        }
        if (best != null) return best;
        // If no candidate holds the parameter names in order, the first candidate is returned
        // rather than null, so some overload of that name is still inspected.
        return matches[0];
    }

    /// <summary>
    /// Returns true with a reason when the target's native entry should not be patched. A missing
    /// field, a zero pointer or any exception returns false, which lets Apply go ahead and patch
    /// the class.
    /// </summary>
    public static bool IsUnsafeNativeTarget(MethodBase target, string patchName, out string reason)
    {
        reason = null;
        // Null comes from ResolveTarget when the target could not be found or resolution threw.
        if (target == null) return false;
        try
        {
            var methodInfoField = FindMethodInfoField(target);
            if (methodInfoField == null)
            {
                Log.Debug($"[Hooks] no NativeMethodInfoPtr field for {patchName}");
                return false;
            }
            // The field holds the address of IL2CPP's metadata for the method. The first
            // pointer-sized word read from that address is used as the native code address.
            var infoPointer = (IntPtr)methodInfoField.GetValue(null);
            // A zero field means no metadata address is stored, so there is nothing to compare and
            // the class is patched.
            if (infoPointer == IntPtr.Zero) return false;
            var nativeFunction = Marshal.ReadIntPtr(infoPointer);
            if (nativeFunction == IntPtr.Zero) return false;

            // Copies the first eight code bytes. The checks below look no further than index 5;
            // the remaining bytes appear only in the trace and in reason text.
            var bytes = new byte[8];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Marshal.ReadByte(nativeFunction, i);
            // Formats the bytes as dash-separated hex pairs, e.g. 48-89-5C-24-08-57-48-83, for the
            // trace line and the reasons.
            var head = BitConverter.ToString(bytes);
            Log.Trace($"{patchName}: native {nativeFunction.ToInt64():X} [{head}]");

            // This check comes before any byte pattern. A later class that reaches an
            // already-claimed function is refused as shared, even if that function would also have
            // been flagged as empty or tiny.
            if (_nativeOwners.TryGetValue(nativeFunction, out var existing))
            {
                reason = $"shares native code with {existing} at {nativeFunction.ToInt64():X}";
                return true;
            }
            // The function is claimed before the byte checks. It therefore stays recorded under
            // this class even if this class is refused for its byte pattern or later fails to
            // patch, and any later class targeting the same address is refused as shared.
            _nativeOwners[nativeFunction] = patchName;

            // A function whose first instruction is already the return.
            if (bytes[0] == 0xC3 || bytes[0] == 0xC2)
            {
                // 0xC3 and 0xC2 are the two return opcodes these checks recognise.
                reason = "empty function (" + head + ")";
                return true;
            }
            // The three-byte head 33 C0 followed by a return clears eax and returns, so the
            // function only yields zero.
            if (bytes[0] == 0x33 && bytes[1] == 0xC0 && (bytes[2] == 0xC3 || bytes[2] == 0xC2))
            {
                reason = "trivial function (xor eax,eax; ret)";
                return true;
            }
            // E9 begins a relative jump and FF 25 an indirect jump through memory. Either way the
            // entry forwards straight to other code.
            if (bytes[0] == 0xE9 || (bytes[0] == 0xFF && bytes[1] == 0x25))
            {
                reason = "jump thunk";
                return true;
            }
            // A return within the first few bytes, without a usual prologue, marks a tiny function.
            for (int i = 1; i < 6; i++)
            {
                // The pattern binds before &&, so the test reads: byte i is C3 or C2, and byte 0
                // is none of 48, 40 or 4C, the first bytes this check accepts as a usual prologue.
                // Example: B0-01-C3-… has a return at index 2 and first byte B0, so it is reported
                // as tiny; 48-83-EC-28-C3-… is not, whatever follows.
                if (bytes[i] is 0xC3 or 0xC2 && bytes[0] != 0x48 && bytes[0] != 0x40 && bytes[0] != 0x4C)
                {
                    reason = "tiny function (" + head + ")";
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            // A failed reflection call or memory read is logged at debug level, and the target is
            // then treated as patchable.
            Log.Debug($"[Hooks] native inspection of {patchName} failed: {e.Message}");
        }
        return false;
    }

    /// <summary>
    ///     Apply patches selectively, with an exception barrier per patch:
    ///     one patch that fails to apply (e.g. a method signature that changed between game versions)
    ///     must not abort the whole mod.
    /// </summary>
    public static void Apply()
    {
        // A new Harmony instance on every call. The id string is what Harmony records as the owner
        // of the patches it applies.
        _harmony = new Harmony("com.ailimit.coop");
        // With no PatchGroups value the enabled set is empty, so every class is skipped.
        // "Lifecycle, Ghost" and "lifecycle;ghost" both enable those two groups, because commas,
        // spaces and semicolons all separate names and matching ignores case.
        var groups = CoopConfig.PatchGroups?.Value ?? "";
        var enabled = new HashSet<string>(groups.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries),
            StringComparer.OrdinalIgnoreCase);

        // Only direct nested types of Hooks are visited. Reflection order decides which class
        // claims a shared native function first.
        foreach (var type in typeof(Hooks).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
        {
            // Helper types such as AllyHealCast, FrameHooks and PatchGroupAttribute have no
            // HarmonyPatch attribute, so they are passed over without being counted as skipped.
            if (!type.IsClass || type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0)
                continue;

            var group = GroupOf(type);
            // The name All, in any letter case, enables every group.
            if (!enabled.Contains(group) && !enabled.Contains("All"))
            {
                Skipped++;
                Log.Debug($"[Hooks] skipping {type.Name} (group {group} disabled)");
                continue;
            }

            // Inspection runs only after the group check passes, so a class in a disabled group
            // never claims a native function in _nativeOwners.
            if (IsUnsafeNativeTarget(ResolveTarget(type), type.Name, out var unsafeReason))
            {
                Skipped++;
                Log.Warn($"[Hooks] not patching {type.Name}: {unsafeReason}");
                continue;
            }

            // Each class has its own try block: an exception from Harmony counts toward Failed and
            // is logged, and the loop moves on to the next class.
            try
            {
                _harmony.CreateClassProcessor(type).Patch();
                // Called only after Patch returned normally, with the class name, so
                // MenuInputFocus learns of each hook that was installed.
                MenuInputFocus.HookInstalled(type.Name);
                Applied++;
                Log.Trace($"patched {type.Name}");
            }
            catch (Exception e)
            {
                Failed++;
                Log.Warn($"[Hooks] patch {type.Name} failed: {e.GetType().Name}: {e.Message}");
            }
        }

        // One summary line for the run. The three counts are cumulative over every Apply call made
        // so far.
        Log.Msg($"[Hooks] {Applied} patches applied, {Failed} failed, {Skipped} skipped (groups: {groups})");
    }

    /// <summary>
    /// Names of save methods already reported as blocked, so each one is logged once per process.
    /// </summary>
    private static readonly HashSet<string> _reportedSaveBlocks = new();
    /// <summary>
    /// Addresses of destroyed machine wrappers already reported, so each address is logged once.
    /// </summary>
    private static readonly HashSet<nint> _reportedDeadMachines = new();

    /// <summary>Returns false when this instance is not allowed to write the save being serialized.</summary>
    private static bool SaveAllowed(string what)
    {
        // When the instance profile is not read-only, every save goes ahead.
        if (!InstanceProfile.ReadOnlySaves) return true;
        // HashSet.Add returns true only for a new name, which limits the message to the first
        // block of each save method.
        if (_reportedSaveBlocks.Add(what)) Log.Msg($"[Save] blocked {what} (read-only instance)");
        return false;
    }

    private static bool MachineUpdateAllowed(PlayerMachine m)
    {
        // A null machine never runs its native update.
        if (m is null) return false;
        // Read before the checks because the log line below needs the address of a destroyed
        // wrapper.
        IntPtr pointer = m.Pointer;
        // Ghost machines skip native updates whether or not their objects are alive.
        if (GhostMachineSafety.IsGhost(m)) return false;
        // Only live non-ghost machines update. A destroyed non-ghost wrapper is refused and
        // reported once, together with whether the registry still lists it as a ghost.
        if (Il2CppUtil.Alive(m)) return true;
        if (_reportedDeadMachines.Add(pointer))
            Log.Debug($"[Hooks] skipping updates of destroyed PlayerMachine {pointer.ToInt64():X} (registered ghost: {GhostRegistry.IsGhostMachine(pointer)})");
        return false;
    }

    /// <summary>
    /// The state argument is ignored; only the owner decides.
    /// </summary>
    private static bool OwnerIsGhost(Il2CppSystem.Object state, Player owner)
        => GhostMachineSafety.IsGhostPlayer(owner);

    private static void TraceControl(string what, Player p)
    {
        // Does nothing unless Verbose is on, and ignores a null player.
        if (!CoopConfig.Verbose.Value || p == null) return;
        bool ghost = GhostRegistry.IsGhostPlayer(p.Pointer);
        Log.Msg($"[Trace] f{Time.frameCount} {what} -> {(ghost ? "GHOST" : "local")} player ({GameState.SafeStateName(p)})");
    }

    private static void TraceInput(string what)
    {
        if (CoopConfig.Verbose.Value) Log.Msg($"[Trace] f{Time.frameCount} InputManager.{what}");
    }

    /// <summary>
    /// A native footstep runs only while the game is active, the machine passes
    /// MachineUpdateAllowed, and a local player exists.
    /// </summary>
    private static bool FootstepAllowed(PlayerMachine machine)
        => (CoopRuntime.Instance?.GameActive ?? false) && MachineUpdateAllowed(machine) && GameState.LocalPlayer != null;

    /// <summary>
    /// Both values are read from the counters in Player_AddEvent_MagicDiagnostics.
    /// </summary>
    internal static int MagicPressesAccepted => Player_AddEvent_MagicDiagnostics.Accepted;
    internal static int MagicPressesDropped => Player_AddEvent_MagicDiagnostics.Dropped;
    /// <summary>
    /// Number of portal checks that Portal_OnlyLocalPlayer turned down for another player's
    /// character.
    /// </summary>
    public static int PortalGhostsRefused => Portal_OnlyLocalPlayer.GhostsRefused;

    /// <summary>
    /// Installs three accessors into RogueLayoutSync so that it can read and write run progress
    /// through these lambdas. The constant true result only serves to initialise
    /// RogueProgressReady.
    /// </summary>
    private static bool InstallRogueProgress()
    {
        // Reads the stage unlock state from the roguelike manager singleton, or -1 when there is
        // no manager.
        RogueLayoutSync.RunProgress = () =>
            Logic.RoguelikeAbility.RoguelikeManager.Instance?._RogueliekStageUnlockState ?? -1;
        // When no manager exists the value is dropped.
        RogueLayoutSync.SetRunProgress = value =>
        {
            var manager = Logic.RoguelikeAbility.RoguelikeManager.Instance;
            if (manager is not null) manager._RogueliekStageUnlockState = value;
        };
        // Returns the State of interactive model FurnaceProgressState. It gives 0 when the manager
        // exists but has no such model, and -1 when there is no manager, so a caller can tell an
        // absent record from an unreadable one.
        RogueLayoutSync.SaveProgress = () =>
        {
            var manager = InteractiveManager.Instance;
            if (manager is not null)
                return manager.GetInteractiveStateModelByID(FurnaceProgressState)?.State ?? 0;
            return -1;
        };
        return true;
    }

    /// <summary>
    /// Builds the key that RogueLayoutSync uses for a monster root, from the root's stage index and
    /// world position. A null root, or any exception while reading it, gives an empty string;
    /// failures are also logged as warnings.
    /// </summary>
    private static string RogueRootOf(SenseGame.MonsterRoot_Rogue root)
    {
        try
        {
            if (root == null) return "";
            var position = root.transform.position;
            return RogueLayoutSync.RootKey(root.StageIndex, position.x, position.y, position.z);
        }
        catch (Exception e)
        {
            Log.Warn("[Rogue] reading the monster root failed: " + e.Message);
            return "";
        }
    }

    /// <summary>
    /// Records that the local player called a helper. It looks up the helper's instance id, asks
    /// Summons whether that helper is shared and Authority whether this game owns it, raises the
    /// HelperRules counters, and refreshes HelperRules with the current real time. Any exception is
    /// logged at debug level and not rethrown into the Action postfix.
    /// </summary>
    private static void HelperCalled(Monster helper, Monster target)
    {
        try
        {
            var runtime = CoopRuntime.Instance;
            // Without a runtime or a helper, nothing is counted.
            if (runtime == null || helper == null) return;
            int id = GameState.MonsterInstanceId(helper);
            bool shared = runtime.Summons.IsSharedHelper(id);
            bool mine = runtime.Authority.IsMine(id);
            HelperRules.Calls++;
            // Calls on helpers that this game does not own are also counted separately.
            if (!mine) HelperRules.CallsOnCopies++;
            HelperRules.Refresh(Time.realtimeSinceStartup, true);
            // Logs calls 1 through 10 and after that only every 50th call (50, 100, 150, …), so
            // long fights do not flood the log.
            if (HelperRules.Calls <= 10 || HelperRules.Calls % 50 == 0)
                Log.Info($"[Helper] this player called helper {id} (define {helper._Define?.ID}) against monster {(target == null ? -1 : GameState.MonsterInstanceId(target))}: shared={shared} mine={mine} ({HelperRules.Calls} so far)");
        }
        catch (Exception e) { Log.Debug("[Helper] call: " + e.Message); }
    }

    /// <summary>
    /// Static field initializer: InstallRogueProgress runs as part of Hooks' type initialization,
    /// so the delegates are set no later than the first read of any Hooks static field.
    /// </summary>
    internal static readonly bool RogueProgressReady = InstallRogueProgress();

    /// <summary>
    /// Ties a heal cast, seen in RunMagicAction, to the first recovery-buff refresh that follows
    /// within Window seconds of real time. InBuffTick is a nesting depth, raised by Tick in the
    /// buff prefixes and lowered by their finalizers.
    /// </summary>
    internal static class AllyHealCast
    {
        /// <summary>
        /// Seconds of real time after the cast during which a buff refresh still counts as that
        /// cast.
        /// </summary>
        public const float Window = 3f;
        public static int InBuffTick;
        /// <summary>
        /// -1 means no heal is pending; any other value is the realtimeSinceStartup of the cast.
        /// </summary>
        public static float PendingSince = -1f;
        /// <summary>
        /// State name of the local player at the cast, used only in the log line.
        /// </summary>
        public static string State = "";

        /// <summary>
        /// The first recovery-buff tick within Window of a heal cast is that cast taking effect.
        /// </summary>
        public static void Tick()
        {
            // The increment is evaluated first and always happens, so the finalizer's decrement
            // balances it even on an early return, and only an outermost refresh can fire.
            // Example: cast at 100.0, refresh at 101.5 gives 1.5 ≤ 3 and fires; a refresh at 103.2
            // gives 3.2 > 3 and is ignored.
            if (InBuffTick++ > 0 || PendingSince < 0f || Time.realtimeSinceStartup - PendingSince > Window) return;
            // Cleared so that later refreshes of the same buff do not report the heal again.
            PendingSince = -1f;
            Log.Info($"[Ally spells] heal cast in state '{State}' took effect");
            AllySpells.TookEffect(AllySpellCatalog.Heal, false);
        }
    }

    /// <summary>
    /// Arms AllyHealCast after a magic action of type 2 when the spell that AllySpells reports as
    /// casting under the heal base id is a heal. A type-2 action without such a heal clears any
    /// pending heal, and exceptions are logged as warnings.
    /// </summary>
    [Hooks.PatchGroupAttribute("Lifecycle")]
    [HarmonyPatch(typeof(MagicSystem), "RunMagicAction")]
    private static class AllySpell_HealStart
    {
        private static void Postfix(GameDef.MagicType __0)
        {
            try
            {
                // Magic actions of any other type leave the pending heal as it was.
                if (__0 != (GameDef.MagicType)2) return;
                var spell = AllySpells.Casting(AllySpellCatalog.Heal.BaseId);
                if (spell == null || spell.Kind != AllySpellCatalog.Kind.Heal)
                {
                    AllyHealCast.PendingSince = -1f;
                    return;
                }
                AllyHealCast.PendingSince = Time.realtimeSinceStartup;
                AllyHealCast.State = GameState.SafeStateName(GameState.LocalPlayer);
            }
            catch (Exception e) { Log.Warn("[Ally spells] heal start: " + e.Message); }
        }
    }

    /// <summary>
    /// The percentage recovery buff's refresh is routed through AllyHealCast.Tick. The finalizer
    /// runs even if the refresh throws, so InBuffTick returns to its previous depth.
    /// </summary>
    [Hooks.PatchGroupAttribute("Lifecycle")]
    [HarmonyPatch(typeof(BuffHPRecoverPercent), "OnFixedRefresh")]
    private static class AllySpell_TickPercent
    {
        private static void Prefix() => AllyHealCast.Tick();
        private static void Finalizer() => AllyHealCast.InBuffTick--;
    }

    /// <summary>
    /// Flat-amount counterpart of the hook above, with the same Tick and decrement pairing.
    /// </summary>
    [Hooks.PatchGroupAttribute("Lifecycle")]
    [HarmonyPatch(typeof(BuffHPRecover), "OnFixedRefresh")]
    private static class AllySpell_TickFlat
    {
        private static void Prefix() => AllyHealCast.Tick();
        private static void Finalizer() => AllyHealCast.InBuffTick--;
    }

    /// <summary>
    /// Reports the buff ally spell as having taken effect after UseSuccess. The prefix records
    /// whether the local player already held buff 90 before the call, and that flag is passed to
    /// TookEffect.
    /// </summary>
    [Hooks.PatchGroupAttribute("Lifecycle")]
    [HarmonyPatch(typeof(PioneerOath), "UseSuccess")]
    private static class AllySpell_Oath
    {
        private static void Prefix(out bool __state)
        {
            __state = false;
            // Any failure while reading the buff leaves the flag false.
            try { __state = GameState.LocalPlayer?._MyBuffController?.GetBuff(90) is not null; }
            catch { }
        }

        private static void Postfix(bool __state)
        {
            try
            {
                var spell = AllySpells.Casting(AllySpellCatalog.Buff.BaseId);
                // Reported only when the spell being cast under the buff base id is of kind Buff.
                if (spell != null && spell.Kind == AllySpellCatalog.Kind.Buff) AllySpells.TookEffect(spell, __state);
            }
            catch (Exception e) { Log.Warn("[Ally spells] oath: " + e.Message); }
        }
    }

    /// <summary>
    /// Scales confidence losses of change type 1 by BreakScaling.Scale for the monster, before the
    /// native change. Gains and other change types pass through unchanged. Example: -10 with a
    /// scale of 0.5 becomes -5.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster), "ChangeConfidence")]
    private static class Difficulty_SyncRateDrain
    {
        private static void Prefix(Monster __instance, ref float __0, ActorDefine.ConfidenceChangeType __1)
        {
            if (__0 < 0f && __1 == (ActorDefine.ConfidenceChangeType)1) __0 *= BreakScaling.Scale(__instance);
        }
    }

    /// <summary>
    /// Positive tenacity-break gains are scaled the same way. Each call that the native code
    /// reports as true adds one to BreakScaling.Breaks.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster), "IncreaseTenacityBreak")]
    private static class Difficulty_StaggerBuild
    {
        private static void Prefix(Monster __instance, ref float __0)
        {
            if (__0 > 0f) __0 *= BreakScaling.Scale(__instance);
        }

        private static void Postfix(bool __result)
        {
            if (__result) BreakScaling.Breaks++;
        }
    }

    /// <summary>
    /// After a shop becomes current, tells both holiday items and ally spells which shop id opened.
    /// Each call has its own try block so a failure in one still lets the other run; a false native
    /// result skips both.
    /// </summary>
    [Hooks.PatchGroupAttribute("Lifecycle")]
    [HarmonyPatch(typeof(ShopManager), "SetCurrentShop")]
    private static class Holiday_ShopOpen
    {
        private static void Postfix(int __0, bool __result)
        {
            if (!__result) return;
            try { HolidayItems.ShopOpened(__0); }
            catch (Exception e) { Log.Warn("[Holiday items] shop: " + e.Message); }
            try { AllySpells.ShopOpened(__0); }
            catch (Exception e) { Log.Warn("[Ally spells] shop: " + e.Message); }
        }
    }

    /// <summary>
    /// Replaces sprite lookups for names the mod owns, checking in order: PvP arena pictures, ally
    /// spell icons, then holiday items and treats. Returning false hands back the mod's sprite and
    /// skips the native lookup. A known name whose sprite is unavailable falls back to the native
    /// lookup.
    /// </summary>
    [Hooks.PatchGroupAttribute("Lifecycle")]
    [HarmonyPatch(typeof(SpriteManager), "GetSprite")]
    private static class Holiday_Icon
    {
        private static bool Prefix(string __0, ref Sprite __result)
        {
            // An empty name while PvpArena.SelectingArea is set, which Arena_AreaPicture sets only
            // during TransferView.OnLevelSelect, is treated as the first arena's picture.
            var arena = PvpArenaRules.ByPicture(__0)
                ?? (PvpArena.SelectingArea && string.IsNullOrEmpty(__0) ? PvpArenaRules.All[0] : null);
            if (arena != null)
            {
                var picture = PvpArena.MenuPicture(arena);
                if (picture == null) return true;
                __result = picture;
                return false;
            }
            if (AllySpellCatalog.ByIcon(__0) != null)
            {
                var spellIcon = AllySpells.Icon(__0);
                if (spellIcon == null) return true;
                __result = spellIcon;
                return false;
            }
            // Names that none of the three catalogs knows go to the native lookup unchanged.
            if (HolidayItemCatalog.ByIcon(__0) == null && HolidayItemCatalog.TreatByIcon(__0) == null) return true;
            var holidayIcon = HolidayItems.Icon(__0);
            if (holidayIcon == null) return true;
            __result = holidayIcon;
            return false;
        }
    }

    /// <summary>
    /// Brackets the native victory callback so Progress knows a victory is under way. The finalizer
    /// runs even if the callback throws, which keeps BeginVictory and EndVictory paired, and it
    /// passes the label used for logging.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster121101NormalActionGroup.__c__DisplayClass77_0), "_GroupDead_b__0")]
    private static class Progress_HunterSquadVictory
    {
        private static void Prefix() => CoopRuntime.Instance?.Progress.BeginVictory();
        private static void Finalizer() => CoopRuntime.Instance?.Progress.EndVictory("Hunter Squad");
    }

    /// <summary>
    /// The same bracketing around the group manager's update closure.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterGroupManager.Boss1208GroupManager.__c__DisplayClass54_0), "_OnUpdate_b__0")]
    private static class Progress_Boss1208Victory
    {
        private static void Prefix() => CoopRuntime.Instance?.Progress.BeginVictory();
        private static void Finalizer() => CoopRuntime.Instance?.Progress.EndVictory("Boss1208 group");
    }

    /// <summary>
    /// While the guardian manager stands down, the native update of this group manager is skipped;
    /// the Stage and Active hooks apply the same rule.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterGroupManager.Boss1208GroupManager), "OnUpdate")]
    private static class Guardians_OnUpdate
    {
        private static bool Prefix() => !GuardianManagerStandsDown();
    }

    /// <summary>
    /// When standing down, the native Combat runs only if PresentOnly allows it, and __state stays
    /// true. Otherwise BeforeCombat sets __state and Combat always runs. Harmony calls the postfix
    /// whether or not the prefix skipped Combat, so AfterCombat sees every call along with that
    /// flag.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterGroupManager.Boss1208GroupManager), "Combat")]
    private static class Guardians_Combat
    {
        private static bool Prefix(MonsterGroupManager.Boss1208GroupManager __instance, out bool __state)
        {
            __state = true;
            if (GuardianManagerStandsDown())
                return CoopRuntime.Instance?.Guardians?.PresentOnly(__instance) == true;
            __state = CoopRuntime.Instance?.Guardians?.BeforeCombat(__instance) ?? true;
            return true;
        }

        private static void Postfix(MonsterGroupManager.Boss1208GroupManager __instance, bool __state)
            => CoopRuntime.Instance?.Guardians?.AfterCombat(__instance, __state);
    }

    /// <summary>
    /// Reset and CombatOut always run natively; the guardian component is only told afterwards.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterGroupManager.Boss1208GroupManager), "ResetManager")]
    private static class Guardians_Reset
    {
        private static void Postfix(MonsterGroupManager.Boss1208GroupManager __instance)
            => CoopRuntime.Instance?.Guardians?.AfterReset(__instance);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterGroupManager.Boss1208GroupManager), "CombatOut")]
    private static class Guardians_CombatOut
    {
        private static void Postfix(MonsterGroupManager.Boss1208GroupManager __instance)
            => CoopRuntime.Instance?.Guardians?.AfterCombatOut(__instance);
    }

    /// <summary>
    /// The postfix checks standing down again because Harmony calls it even when the prefix skipped
    /// ActiveMonster. This way AfterWake only sees monsters that the native code actually woke.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterGroupManager.Boss1208GroupManager), "ActiveMonster")]
    private static class Guardians_Active
    {
        private static bool Prefix() => !GuardianManagerStandsDown();

        private static void Postfix(Monster __0)
        {
            if (!GuardianManagerStandsDown()) CoopRuntime.Instance?.Guardians?.AfterWake(__0);
        }
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterGroupManager.Boss1208GroupManager), "AttackStageController")]
    private static class Guardians_Stage
    {
        private static bool Prefix() => !GuardianManagerStandsDown();
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(AIUtility), "WriteCannotReliveDeadState")]
    private static class Progress_CannotRelive
    {
        private static bool Prefix(Monster __0)
        {
            if (!BossEncounterSync.IsUniqueStandIn(__0)) return true;
            CoopRuntime.Instance?.Encounters.NoteUniqueWriteSkipped("its cannot-relive death record");
            return false;
        }

        private static void Postfix(Monster __0, bool __runOriginal)
        {
            if (__runOriginal) CoopRuntime.Instance?.Progress.CannotRelive(__0);
        }
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(InteractiveManager), "AddMonsterState")]
    private static class Progress_StateAdded
    {
        private static bool Prefix(ArchiveDef.MonsterStateModel __0)
        {
            if (!BossEncounterSync.IsUniqueStandInRecord(__0)) return true;
            CoopRuntime.Instance?.Encounters.NoteUniqueWriteSkipped("a monster state record");
            return false;
        }

        private static void Postfix(ArchiveDef.MonsterStateModel __0, bool __runOriginal)
        {
            if (__runOriginal) CoopRuntime.Instance?.Progress.StateAdded(__0);
        }
    }

    /// <summary>
    /// After each interactive state change, its id and new value are passed to Progress.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(InteractiveManager), "ChangeInteractiveState")]
    private static class Progress_Interactive
    {
        private static void Postfix(int __0, int __1) => CoopRuntime.Instance?.Progress.Interactive(__0, __1);
    }

    /// <summary>
    /// Has no group attribute, so it falls in Hit. A scripted drop nested inside another drop hook
    /// keeps the outer context. Otherwise the prefix builds a context for the monster without a
    /// drop define, stores the drop id in it, and makes it current. The finalizer restores whatever
    /// was current before, normally null, even if DropItem throws.
    /// </summary>
    [HarmonyPatch(typeof(AIUtility), "DropItem")]
    private static class BossReward_ScriptedDrop
    {
        private static void Prefix(int __0, Monster __3, out BossRewardSync.Context __state)
        {
            // Saved first so the finalizer can restore it on every path.
            __state = BossRewardSync.Current;
            if (__state != null) return;
            var context = BossRewardSync.For(__3, null);
            if (context == null) return;
            context.Drop = __0;
            BossRewardSync.Current = context;
            Log.Info($"[Rewards] scripted boss drop {context.Instance}: define={context.Boss} drop={context.Drop}");
        }

        private static void Finalizer(BossRewardSync.Context __state) => BossRewardSync.Current = __state;
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Logic.BossRush.BossRushRoom), "PassThisBoss")]
    private static class BossRush_PassRoom
    {
        private static bool Prefix(Logic.BossRush.BossRushRoom __instance, out bool __state)
        {
            __state = CoopRuntime.Instance?.RoomClear.AllowBossRushPass(__instance) ?? true;
            return __state;
        }

        private static void Postfix(Logic.BossRush.BossRushRoom __instance, bool __state)
        {
            if (!__state) return;
            CoopRuntime.Instance?.RoomClear.BossRushPassed(__instance);
            CoopRuntime.Instance?.Life.BossRushRoomPassed(__instance);
        }
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Logic.BossRush.BossRushRoom), "ResetBossState")]
    private static class BossRush_ResetRoom
    {
        private static void Postfix(Logic.BossRush.BossRushRoom __instance)
            => CoopRuntime.Instance?.RoomClear.BossRushReset(__instance);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster1209NormalActionGroup), "OnLateUpdate")]
    private static class BossShow_LateUpdate
    {
        private static void Prefix(Monster1209NormalActionGroup __instance, out bool __state)
            => __state = CoopRuntime.Instance?.BossShows.Begin(__instance, true, false) ?? false;

        private static void Finalizer(bool __state) => CoopRuntime.Instance?.BossShows.End(__state);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster1209NormalActionGroup), "Attack_Attack")]
    private static class BossShow_Attack
    {
        private static void Prefix(Monster1209NormalActionGroup __instance, out bool __state)
        {
            var shows = CoopRuntime.Instance?.BossShows;
            shows?.AttackStarted();
            __state = shows?.Begin(__instance, false, true) ?? false;
        }

        private static void Finalizer(bool __state)
        {
            var shows = CoopRuntime.Instance?.BossShows;
            shows?.End(__state);
            shows?.AttackEnded();
        }
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster1209NormalActionGroup), "_Attack_Attack_b__54_5")]
    private static class BossShow_FatalEffect
    {
        private static void Prefix(Monster1209NormalActionGroup __instance, out bool __state)
            => __state = CoopRuntime.Instance?.BossShows.Begin(__instance, false, false) ?? false;

        private static void Finalizer(bool __state) => CoopRuntime.Instance?.BossShows.End(__state);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster1209NormalActionGroup), "_Attack_Ready_b__51_1")]
    private static class BossShow_ReadyEffect
    {
        private static void Prefix(Monster1209NormalActionGroup __instance, out bool __state)
            => __state = CoopRuntime.Instance?.BossShows.Begin(__instance, false, false) ?? false;

        private static void Finalizer(bool __state) => CoopRuntime.Instance?.BossShows.End(__state);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster1209NormalActionGroup), "_Attack_Attack_b__54_2")]
    private static class BossShow_Kill
    {
        private static bool Prefix(Monster1209NormalActionGroup __instance)
            => CoopRuntime.Instance?.BossShows.AllowKill(__instance) ?? true;
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster1213NormalActionGroup), "PlayerOnBackFall")]
    private static class BossShow_WandererBackFall
    {
        private static bool Prefix(Monster1213NormalActionGroup __instance) => WandererBackFall.Prefix(__instance);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Boss120702BallGethit), "PlayerExcuteAction")]
    private static class BossShow_PersephoneBall
    {
        private static void Prefix(Boss120702BallGethit __instance)
            => CoopRuntime.Instance?.WeakPoints.BallExecuting(__instance);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster1213NormalActionGroup), "RotateRay")]
    private static class Wanderer_RotateRay
    {
        private static void Postfix(Monster1213NormalActionGroup __instance)
        {
            try { CoopRuntime.Instance?.EnemyFx?.OnAnimatorPlay(__instance._Owner, __instance._RayCenter, "Rotate"); }
            catch { }
        }
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(PlayerShowState), "SetInformation", new[] { typeof(Vector3), typeof(Quaternion),
        typeof(PlayerShowState.ShowType), typeof(float), typeof(float), typeof(Transform), typeof(IActor),
        typeof(string), typeof(string), typeof(ActorDefine.DeadType), typeof(Il2CppReferenceArray<Il2CppSystem.Action>) })]
    private static class BossShow_ShowInfo
    {
        private static void Prefix(Vector3 __0, Quaternion __1, PlayerShowState.ShowType __2, float __3, float __4,
            Transform __5, string __7, string __8)
            => CoopRuntime.Instance?.BossShows.NoteInfo(__2, __3, __4, __7, __8, __0, __1, __5);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(ActorUtility), "ExcuteCheck", new[] { typeof(Il2CppReferenceArray<Collider>), typeof(bool),
        typeof(Monster), typeof(GameDef.ActionType), typeof(Vector3), typeof(Quaternion), typeof(float), typeof(string),
        typeof(string), typeof(Transform), typeof(Il2CppSystem.Action<Monster, Player>),
        typeof(Il2CppSystem.Action<Monster, Player>), typeof(Il2CppReferenceArray<Il2CppSystem.Action>) })]
    private static class BossShow_EnemyGrab
    {
        private static void Prefix(Monster __2, out bool __state)
            => __state = CoopRuntime.Instance?.BossShows.GrabStarted(__2) ?? false;

        private static void Finalizer(bool __state) => CoopRuntime.Instance?.BossShows.GrabEnded(__state);
    }

    [HarmonyPatch(typeof(MonsterDeadState), "DropItem")]
    private static class BossReward_MonsterDrop
    {
        private static bool Prefix(MonsterDeadState __instance, out BossRewardSync.Context __state)
        {
            __state = BossRewardSync.Current;
            var owner = __instance._Owner;
            if (CoopRuntime.Instance?.Encounters.SuppressReplicaNativeCompletion(owner) ?? false) return false;
            if (BossEncounterSync.IsUniqueStandIn(owner))
            {
                CoopRuntime.Instance?.Encounters.NoteUniqueDropRefused(owner);
                return false;
            }
            // For returns null for monsters it does not track; null is still stored as current and
            // passed to Remember.
            BossRewardSync.Current = BossRewardSync.For(owner, __instance._MonsterDropDefine);
            var current = BossRewardSync.Current;
            if (current != null)
                Log.Info($"[Rewards] native boss drop {current.Instance}: define={current.Boss} drop={current.Drop} "
                    + $"pickupEmpty={__instance._MyPickUpInfo?.IsEmpty()} worldEntries={__instance._DropKickInfoList?.Count}");
            // Remember receives the pickup info and world drop list prepared by the dead state, so
            // the pickup and world-drop hooks can match them later.
            CoopRuntime.Instance?.Rewards.Remember(current, __instance._MyPickUpInfo, __instance._DropKickInfoList);
            return true;
        }

        private static void Postfix(MonsterDeadState __instance)
        {
            CoopRuntime.Instance?.Rewards.AfterNativeDeathDrop(__instance);
            CoopRuntime.Instance?.Life.BossDied(__instance?._Owner);
        }

        /// <summary>
        /// Restores the previous context whether the drop ran, was skipped or threw.
        /// </summary>
        private static void Finalizer(BossRewardSync.Context __state) => BossRewardSync.Current = __state;
    }

    /// <summary>
    /// Behaviour-tree reward task: makes the context for the task's owner actor and drop define
    /// current for the duration of DropItem, and records the task's pickup and world lists.
    /// </summary>
    [HarmonyPatch(typeof(BehaviorDesigner.Runtime.Tasks.CalculateReward), "DropItem")]
    private static class BossReward_CalculateDrop
    {
        private static void Prefix(BehaviorDesigner.Runtime.Tasks.CalculateReward __instance, out BossRewardSync.Context __state)
        {
            __state = BossRewardSync.Current;
            BossRewardSync.Current = BossRewardSync.For(__instance.OwnerActor?.Value, __instance._MonsterDropDefine);
            CoopRuntime.Instance?.Rewards.Remember(BossRewardSync.Current, __instance._MyPickUpInfo, __instance._DropKickInfoList);
        }

        private static void Finalizer(BossRewardSync.Context __state) => BossRewardSync.Current = __state;
    }

    /// <summary>
    /// Utility drop path: the context comes from the passed define and monster, scoped by the
    /// prefix and finalizer like the other drop hooks.
    /// </summary>
    [HarmonyPatch(typeof(SenseGame.DropUtility), "DropItem")]
    private static class BossReward_UtilityDrop
    {
        private static void Prefix(GameDef.MonsterDropDefine __0, Monster __1, out BossRewardSync.Context __state)
        {
            __state = BossRewardSync.Current;
            BossRewardSync.Current = BossRewardSync.For(__1, __0);
        }

        private static void Finalizer(BossRewardSync.Context __state) => BossRewardSync.Current = __state;
    }

    /// <summary>
    /// GeneralDropHandle fills in the pickup info and the world list. They are remembered under
    /// whatever context is current at that moment, which is null outside the drop hooks above.
    /// </summary>
    [HarmonyPatch(typeof(SenseGame.DropUtility), "GeneralDropHandle")]
    private static class BossReward_UtilityPrepare
    {
        private static void Postfix(BackPackManager.PickUpInfo __4,
            Il2CppSystem.Collections.Generic.List<DropKickItemManager.DropKickInfo> __5)
            => CoopRuntime.Instance?.Rewards.Remember(BossRewardSync.Current, __4, __5);
    }

    /// <summary>
    /// Rewards may rewrite the pickup info in place and may cancel the native pickup. The message
    /// it produces travels through __state to AfterPickup. Without a runtime the pickup runs
    /// unchanged.
    /// </summary>
    [HarmonyPatch(typeof(BackPackManager), "PickUp")]
    private static class BossReward_PickUp
    {
        private static bool Prefix(ref BackPackManager.PickUpInfo __0, out BossRewardMsg __state)
        {
            __state = null;
            return CoopRuntime.Instance?.Rewards.BeforePickup(ref __0, out __state) ?? true;
        }

        private static void Postfix(BossRewardMsg __state) => CoopRuntime.Instance?.Rewards.AfterPickup(__state);
    }

    /// <summary>
    /// Rewards decide whether a list of world drops is placed at all.
    /// </summary>
    [HarmonyPatch(typeof(DropKickItemManager), "SetItem")]
    private static class BossReward_WorldDrop
    {
        private static bool Prefix(Il2CppSystem.Collections.Generic.List<DropKickItemManager.DropKickInfo> __0)
            => CoopRuntime.Instance?.Rewards.BeforeWorldDrop(__0) ?? true;
    }

    /// <summary>
    /// Per-frame entry point for the runtime: however many times Tick is called within one frame,
    /// CoopRuntime.Update runs at most once per Time.frameCount.
    /// </summary>
    public static class FrameHooks
    {
        public static int Ticks;

        public static void Tick()
        {
            // Only the first three calls are traced.
            if (Ticks < 3) Log.Trace($"tick {Ticks}");
            Ticks++;
            var f = Time.frameCount;
            // A second call in the same frame is only counted. LastFrame starts at -1, so the
            // first call always reaches Update.
            if (f == LastFrame) return;
            LastFrame = f;
            CoopRuntime.Instance?.Update();
        }

        public static int LastFrame = -1;
    }

    /// <summary>Names the patch group a patch class belongs to; <c>Hooks.Apply</c> patches only the
    /// groups named in <c>PatchGroups</c>.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PatchGroupAttribute : Attribute
    {
        public PatchGroupAttribute(string group) { Group = group; }
        public string Group { get; }
    }

    /// <summary>
    /// The six input-system hooks that follow let MenuFocus veto enabling or disabling an action, a
    /// map or an asset. Returning false leaves the object in its current state; without a runtime
    /// the call passes through.
    /// </summary>
    [Hooks.PatchGroupAttribute("Overlay")]
    [HarmonyPatch(typeof(UnityEngine.InputSystem.InputAction), "Enable")]
    private static class MenuFocus_ActionEnable
    {
        private static bool Prefix(UnityEngine.InputSystem.InputAction __instance)
            => CoopRuntime.Instance?.MenuFocus.ActionRequest(__instance, true) ?? true;
    }

    [Hooks.PatchGroupAttribute("Overlay")]
    [HarmonyPatch(typeof(UnityEngine.InputSystem.InputAction), "Disable")]
    private static class MenuFocus_ActionDisable
    {
        private static bool Prefix(UnityEngine.InputSystem.InputAction __instance)
            => CoopRuntime.Instance?.MenuFocus.ActionRequest(__instance, false) ?? true;
    }

    [Hooks.PatchGroupAttribute("Overlay")]
    [HarmonyPatch(typeof(UnityEngine.InputSystem.InputActionMap), "Enable")]
    private static class MenuFocus_MapEnable
    {
        private static bool Prefix(UnityEngine.InputSystem.InputActionMap __instance)
            => CoopRuntime.Instance?.MenuFocus.MapRequest(__instance, true) ?? true;
    }

    [Hooks.PatchGroupAttribute("Overlay")]
    [HarmonyPatch(typeof(UnityEngine.InputSystem.InputActionMap), "Disable")]
    private static class MenuFocus_MapDisable
    {
        private static bool Prefix(UnityEngine.InputSystem.InputActionMap __instance)
            => CoopRuntime.Instance?.MenuFocus.MapRequest(__instance, false) ?? true;
    }

    [Hooks.PatchGroupAttribute("Overlay")]
    [HarmonyPatch(typeof(UnityEngine.InputSystem.InputActionAsset), "Enable")]
    private static class MenuFocus_AssetEnable
    {
        private static bool Prefix(UnityEngine.InputSystem.InputActionAsset __instance)
            => CoopRuntime.Instance?.MenuFocus.AssetRequest(__instance, true) ?? true;
    }

    [Hooks.PatchGroupAttribute("Overlay")]
    [HarmonyPatch(typeof(UnityEngine.InputSystem.InputActionAsset), "Disable")]
    private static class MenuFocus_AssetDisable
    {
        private static bool Prefix(UnityEngine.InputSystem.InputActionAsset __instance)
            => CoopRuntime.Instance?.MenuFocus.AssetRequest(__instance, false) ?? true;
    }

    /// <summary>
    /// While MenuInputFocus.BlocksGame is set, the UI event system does not update at all.
    /// </summary>
    [Hooks.PatchGroupAttribute("Overlay")]
    [HarmonyPatch(typeof(UnityEngine.EventSystems.EventSystem), "Update")]
    private static class MenuFocus_EventSystem
    {
        private static bool Prefix() => !MenuInputFocus.BlocksGame;
    }

    /// <summary>
    /// Opens a scoped input override around the camera's late fixed update and lets PvpLock steer
    /// the camera before it moves. The finalizer disposes the override even if the update throws,
    /// and it tolerates a null override.
    /// </summary>
    [Hooks.PatchGroupAttribute("Overlay")]
    [HarmonyPatch(typeof(CameraManager), nameof(CameraManager.OnLateFixedUpdate))]
    private static class MenuFocus_CameraUpdate
    {
        private static void Prefix(CameraManager __instance, out ScopedInputOverride __state)
        {
            __state = MenuInputFocus.BeginCameraUpdate();
            PvpLock.SteerCamera(__instance);
        }

        private static void Finalizer(ScopedInputOverride __state) => __state?.Dispose();
    }

    /// <summary>
    /// Before the input manager closes, MenuFocus releases whatever it holds. A failure is logged
    /// and Close still runs.
    /// </summary>
    [Hooks.PatchGroupAttribute("Overlay")]
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.Close))]
    private static class MenuFocus_InputClose
    {
        private static void Prefix()
        {
            try { CoopRuntime.Instance?.MenuFocus.Release(); }
            catch (Exception e) { Log.Warn("[Menu input] teardown restore: " + e.Message); }
        }
    }

    /// <summary>
    /// In the Lifecycle group by name prefix. Scene load, game start and close are reported to the
    /// runtime after the native code returns.
    /// </summary>
    [HarmonyPatch(typeof(ProcedureManager), nameof(ProcedureManager.OnLoadNewScene))]
    private static class ProcedureManager_OnLoadNewScene
    {
        private static void Postfix() => CoopRuntime.Instance?.OnGameLoadNewScene();
    }

    [HarmonyPatch(typeof(ProcedureManager), nameof(ProcedureManager.StartGameInitAllLogic))]
    private static class ProcedureManager_StartGame
    {
        private static void Postfix() => CoopRuntime.Instance?.OnGameStart();
    }

    [HarmonyPatch(typeof(ProcedureManager), nameof(ProcedureManager.CloseAllLogic))]
    private static class ProcedureManager_Close
    {
        private static void Postfix() => CoopRuntime.Instance?.OnGameClose();
    }

    /// <summary>
    /// Before a level load, Encounters, boss presentation and rogue layout are told in that order,
    /// the rogue layout with the level id being loaded. The per-frame state cache is cleared last
    /// so that nothing keeps values from the old level.
    /// </summary>
    [HarmonyPatch(typeof(LevelLoadManager), nameof(LevelLoadManager.Load))]
    private static class LevelLoadManager_Load
    {
        private static void Prefix(int __0)
        {
            CoopRuntime.Instance?.Encounters.BeforeLevelLoad();
            CoopRuntime.Instance?.Presentation.OnSceneReset();
            CoopRuntime.Instance?.RogueLayout.LevelLoading(__0);
            Log.Info($"[Game] LevelLoadManager.Load({__0})");
            GameState.InvalidateFrameCache();
        }
    }

    /// <summary>
    /// Around scene resets: __0 is the death flag and __1 the reload flag, as the log line names
    /// them.
    /// </summary>
    [HarmonyPatch(typeof(LevelLoadManager), "ResetScene")]
    private static class LevelLoadManager_ResetScene
    {
        private static bool Prefix(bool __0)
        {
            var runtime = CoopRuntime.Instance;
            // A death reset that Life is deferring is skipped entirely. Monsters are then not
            // prepared for reset either, and the postfix does nothing.
            if (__0 && runtime != null && runtime.Life.DeferringDeathReset) return false;
            // Only death resets warn Progress of a native respawn; every reset that goes ahead
            // prepares the monsters.
            if (__0) runtime?.Progress.BeforeNativeRespawn();
            runtime?.BeforeMonsterReset();
            return true;
        }

        private static void Postfix(bool __0, bool __1, bool __runOriginal)
        {
            // Acts only when ResetScene really ran.
            if (!__runOriginal) return;
            Log.Info($"[Game] LevelLoadManager.ResetScene(isDead: {__0}, needReload: {__1})");
            CoopRuntime.Instance?.OnLocalSceneReset(__0);
        }
    }

    /// <summary>
    /// Resting is handled like a scene reset: the runtime prepares monsters first, and after Rest
    /// treats it as a non-death local reset and then tells Life about the rest.
    /// </summary>
    [HarmonyPatch(typeof(LevelLoadManager), nameof(LevelLoadManager.Rest))]
    private static class Party_Rest
    {
        private static void Prefix() => CoopRuntime.Instance?.BeforeMonsterReset();

        private static void Postfix()
        {
            var runtime = CoopRuntime.Instance;
            if (runtime == null) return;
            runtime.OnLocalSceneReset(false);
            runtime.Life.Rested();
        }
    }

    /// <summary>
    /// Monster resets started from the level root also get the runtime's preparation step first.
    /// </summary>
    [HarmonyPatch(typeof(LevelRoot), nameof(LevelRoot.ResetMonster))]
    private static class Party_ResetMonsters
    {
        private static void Prefix() => CoopRuntime.Instance?.BeforeMonsterReset();
    }

    /// <summary>
    /// Ghost players never show the death view. For other players Life decides, and without a
    /// runtime the view shows.
    /// </summary>
    [HarmonyPatch(typeof(PlayerDeadState), nameof(PlayerDeadState.ShowDeadView))]
    private static class Party_DeathView
    {
        private static bool Prefix(PlayerDeadState __instance)
        {
            if (OwnerIsGhost(__instance, __instance._Owner)) return false;
            return CoopRuntime.Instance?.Life.AllowDeathView(__instance) ?? true;
        }
    }

    /// <summary>
    /// A ghost can never become the main actor; other calls are logged and allowed. The postfix
    /// clears the frame cache so the new main actor is seen at once.
    /// </summary>
    [HarmonyPatch(typeof(LocalPlayerController), nameof(LocalPlayerController.SetMainActor))]
    private static class LocalPlayerController_SetMainActor
    {
        private static bool Prefix(Player __0)
        {
            if (GhostMachineSafety.IsGhostPlayer(__0))
            {
                Log.Warn("[Hooks] blocked SetMainActor(ghost)");
                return false;
            }
            Log.Info($"[Game] SetMainActor({(__0 == null ? "null" : "player")})");
            return true;
        }

        private static void Postfix() => GameState.InvalidateFrameCache();
    }

    /// <summary>
    /// Each save entry point below calls SaveAllowed with its own name, so on a read-only instance
    /// every one of them is skipped and logged once.
    /// </summary>
    [HarmonyPatch(typeof(ArchiveManager), nameof(ArchiveManager.Save))]
    private static class ArchiveManager_Save
    {
        private static bool Prefix() => SaveAllowed("ArchiveManager.Save");
    }

    [HarmonyPatch(typeof(ArchiveManager), nameof(ArchiveManager.SaveAllArchiveData))]
    private static class ArchiveManager_SaveAll
    {
        private static bool Prefix() => SaveAllowed("ArchiveManager.SaveAllArchiveData");
    }

    [HarmonyPatch(typeof(ArchiveManager), nameof(ArchiveManager.DoSaveAllArchiveData))]
    private static class ArchiveManager_DoSaveAll
    {
        private static bool Prefix() => SaveAllowed("ArchiveManager.DoSaveAllArchiveData");
    }

    [HarmonyPatch(typeof(ArchiveManager), nameof(ArchiveManager.SaveBackUpArchiveData))]
    private static class ArchiveManager_SaveBackup
    {
        private static bool Prefix() => SaveAllowed("ArchiveManager.SaveBackUpArchiveData");
    }

    [HarmonyPatch(typeof(ArchiveManager), nameof(ArchiveManager.DoSaveBackUpArchiveData))]
    private static class ArchiveManager_DoSaveBackup
    {
        private static bool Prefix() => SaveAllowed("ArchiveManager.DoSaveBackUpArchiveData");
    }

    [HarmonyPatch(typeof(ArchiveManager), nameof(ArchiveManager.SaveDLCDefenseFiles))]
    private static class ArchiveManager_SaveDlc
    {
        private static bool Prefix() => SaveAllowed("ArchiveManager.SaveDLCDefenseFiles");
    }

    [HarmonyPatch(typeof(PlayerSys), nameof(PlayerSys.SaveArchive))]
    private static class PlayerSys_SaveArchive
    {
        private static bool Prefix() => SaveAllowed("PlayerSys.SaveArchive");
    }

    [HarmonyPatch(typeof(PlayerSys), nameof(PlayerSys.SpecialSaveArchive))]
    private static class PlayerSys_SpecialSaveArchive
    {
        private static bool Prefix() => SaveAllowed("PlayerSys.SpecialSaveArchive");
    }

    /// <summary>
    /// Ghost players do not register input events. The postfix traces the call for every player,
    /// including calls the prefix skipped.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.RegisterInputEvent))]
    private static class Player_RegisterInputEvent
    {
        private static bool Prefix(Player __instance)
            => !GhostRegistry.IsGhostPlayer(__instance.Pointer);

        private static void Postfix(Player __instance) => Hooks.TraceControl("RegisterInputEvent", __instance);
    }

    /// <summary>
    /// Ghost players skip their native update loops, and LocalPlayerUpdates counts only updates
    /// that actually run.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnUpdate))]
    private static class Player_OnUpdate
    {
        private static bool Prefix(Player __instance)
        {
            if (GhostRegistry.IsGhostPlayer(__instance.Pointer)) return false;
            Hooks.LocalPlayerUpdates++;
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnFixedUpdate))]
    private static class Player_OnFixedUpdate
    {
        private static bool Prefix(Player __instance) => !GhostRegistry.IsGhostPlayer(__instance.Pointer);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnLateFixedUpdate))]
    private static class Player_OnLateFixedUpdate
    {
        private static bool Prefix(Player __instance) => !GhostRegistry.IsGhostPlayer(__instance.Pointer);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnCustomUpdate))]
    private static class Player_OnCustomUpdate
    {
        private static bool Prefix(Player __instance)
        {
            if (GhostRegistry.IsGhostPlayer(__instance.Pointer)) return false;
            Hooks.LocalPlayerCustomUpdates++;
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.DecreaseHp))]
    private static class Player_DecreaseHp
    {
        private static bool Prefix(Player __instance, ref float __0)
        {
            // A ghost player's native damage call is skipped entirely.
            if (GhostRegistry.IsGhostPlayer(__instance.Pointer)) return false;
            // Damage to the local player is reported to PvpCombat with the amount as passed in,
            // before the native call applies it.
            if (GameState.IsLocalPlayer(__instance)) PvpCombat.NoteDamage(__0);
            return true;
        }
    }

    /// <summary>
    /// Stops a ghost's transform from becoming the main audio player.
    /// </summary>
    [HarmonyPatch(typeof(AudioManager), nameof(AudioManager.SetMainAudioPlayer))]
    private static class AudioManager_SetMainAudioPlayer
    {
        private static bool Prefix(Transform __0)
        {
            // With no ghosts registered nothing needs checking, so the parent lookup is not done.
            if (__0 == null || GhostRegistry.Count == 0) return true;
            try
            {
                // Looks for a Player on the transform or its parents. If the lookup throws, the
                // empty catch lets the call through.
                var player = __0.GetComponentInParent<Player>();
                if (player != null && GhostRegistry.IsGhostPlayer(player.Pointer))
                {
                    Log.Debug("[Hooks] blocked SetMainAudioPlayer(ghost)");
                    return false;
                }
            }
            catch { }
            return true;
        }
    }

    /// <summary>
    /// Ghost players skip the native OnDestroy, and the next hook does the same for ghost machines'
    /// CustomDestroy, so the game's destroy logic does not run for them.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
    private static class Player_OnDestroy
    {
        private static bool Prefix(Player __instance) => !GhostRegistry.IsGhostPlayer(__instance.Pointer);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.CustomDestroy))]
    private static class PlayerMachine_CustomDestroy
    {
        private static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    /// <summary>
    /// The machine update hooks share MachineUpdateAllowed: ghosts and destroyed wrappers skip the
    /// native update.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.CustomUpdate))]
    private static class PlayerMachine_CustomUpdate
    {
        private static bool Prefix(PlayerMachine __instance)
        {
            bool allowed = MachineUpdateAllowed(__instance);
            if (allowed) LocalMachineUpdates++;
            return allowed;
        }
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.LateStateUpdate))]
    private static class PlayerMachine_LateStateUpdate
    {
        private static bool Prefix(PlayerMachine __instance) => MachineUpdateAllowed(__instance);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.PreStateLateUpdate))]
    private static class PlayerMachine_PreStateLateUpdate
    {
        private static bool Prefix(PlayerMachine __instance, out bool __state)
        {
            __state = false;
            // When the update is skipped, __state stays false, so the finalizer's ExitMove(false)
            // matches a move scope that was never opened.
            if (!MachineUpdateAllowed(__instance)) return false;
            // Otherwise __state carries EnterMove's token to ExitMove in the finalizer.
            __state = PvpLock.EnterMove();
            return true;
        }

        private static void Finalizer(bool __state) => PvpLock.ExitMove(__state);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.LateStateLateUpdate))]
    private static class PlayerMachine_LateStateLateUpdate
    {
        private static bool Prefix(PlayerMachine __instance) => MachineUpdateAllowed(__instance);

        /// <summary>
        /// After the late update, PvpLock may adjust the machine. Harmony calls this postfix even
        /// when the prefix skipped the update.
        /// </summary>
        private static void Postfix(PlayerMachine __instance) => PvpLock.AfterLateUpdate(__instance);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.LateStateLateFixedUpdate))]
    private static class PlayerMachine_LateStateLateFixedUpdate
    {
        private static bool Prefix(PlayerMachine __instance) => MachineUpdateAllowed(__instance);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.OnAnimatorMove))]
    private static class PlayerMachine_OnAnimatorMove
    {
        private static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    [HarmonyPatch(typeof(PlayerUtility), nameof(PlayerUtility.IsExecute))]
    private static class PlayerUtility_IsExecute
    {
        private static bool Prefix(Player __0, ref bool __2, ref Monster __result)
        {
            // For a ghost player the execute check is answered as "no target" without running: the
            // ref flag __2 is cleared and the result set to null.
            if (!GhostMachineSafety.IsGhostPlayer(__0)) return true;
            GhostExecuteSkips++; __2 = false; __result = null;
            return false;
        }

        private static Exception Finalizer(Exception __exception, ref bool __2, ref Monster __result)
        {
            // Returning null swallows any exception from the native check, after the same outputs
            // are cleared and ExecuteScanFaults is raised. The caller then sees "no target"
            // instead of an exception.
            if (__exception == null) return null;
            ExecuteScanFaults++; __2 = false; __result = null;
            return null;
        }
    }

    /// <summary>
    /// Ghost players ignore every overload of the input cache setters, and the root-motion switch
    /// below.
    /// </summary>
    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), "SetCannotCache", new[] { typeof(Il2CppStructArray<GameDef.InputSettingType>) })]
    private static class Player_SetCannotCacheList
    {
        private static bool Prefix(Player __instance) => !GhostRegistry.IsGhostPlayer(__instance.Pointer);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), "SetCannotCache", new System.Type[0])]
    private static class Player_SetCannotCache
    {
        private static bool Prefix(Player __instance) => !GhostRegistry.IsGhostPlayer(__instance.Pointer);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), "SetCanCache", new[] { typeof(bool), typeof(Il2CppStructArray<GameDef.InputSettingType>) })]
    private static class Player_SetCanCacheList
    {
        private static bool Prefix(Player __instance) => !GhostRegistry.IsGhostPlayer(__instance.Pointer);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), nameof(Player.SetCache))]
    private static class Player_SetCache
    {
        private static bool Prefix(Player __instance) => !GhostRegistry.IsGhostPlayer(__instance.Pointer);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), nameof(Player.SetMoveByRootMotion))]
    private static class Player_SetMoveByRootMotion
    {
        private static bool Prefix(Player __instance) => !GhostRegistry.IsGhostPlayer(__instance.Pointer);
    }

    [Hooks.PatchGroupAttribute("Lifecycle")]
    [HarmonyPatch(typeof(BlackScreen), nameof(BlackScreen.OnChangeBlackScreenWithHud))]
    private static class BlackScreen_HudFade
    {
        private static void Prefix(BlackScreen __instance, bool __0, out bool __state)
            => CinematicInput.Begin(__instance, __0, out __state);

        private static void Finalizer(bool __state) => CinematicInput.End(__state);
    }

    [Hooks.PatchGroupAttribute("Lifecycle")]
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.AddControlType))]
    private static class InputManager_AddControl
    {
        private static bool Prefix(GameDef.InputControlType __0) => CinematicInput.AllowAdd(__0);
    }

    /// <summary>
    /// Ghost show states are not entered natively; the ghost's show is handed to BossShows and
    /// counted. The postfix informs ChestInteractionSafety of every entry, because Harmony calls it
    /// whether or not the prefix skipped OnEnter.
    /// </summary>
    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(PlayerShowState), nameof(PlayerShowState.OnEnter))]
    private static class PlayerShowState_OnEnter
    {
        private static void Postfix(PlayerShowState __instance) => ChestInteractionSafety.Enter(__instance);

        private static bool Prefix(PlayerShowState __instance)
        {
            if (!OwnerIsGhost(__instance, __instance._Owner)) return true;
            GhostShowStateBlocked++;
            CoopRuntime.Instance?.BossShows.GhostShow(__instance, __instance._Owner);
            return false;
        }
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(PlayerTimeLineShowState), nameof(PlayerTimeLineShowState.OnEnter))]
    private static class PlayerTimeLineShowState_OnEnter
    {
        private static bool Prefix(PlayerTimeLineShowState __instance)
        {
            if (!OwnerIsGhost(__instance, __instance._Owner)) return true;
            GhostShowStateBlocked++;
            return false;
        }
    }

    /// <summary>
    /// Ghost death states are blocked by the prefix and ignored by the postfix.
    /// </summary>
    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(PlayerDeadState), nameof(PlayerDeadState.OnEnter))]
    private static class PlayerDeadState_OnEnter
    {
        private static void Postfix(PlayerDeadState __instance)
        {
            if (OwnerIsGhost(__instance, __instance._Owner)) return;
            // A real (not fake) death of the local player is reported to the PvP arena and PvP
            // combat first. After that, every non-ghost death is passed to Life.
            if (GameState.IsLocalPlayer(__instance._Owner) && !__instance._FakeDead)
            {
                PvpArena.NoteLocalDeath(__instance._Owner);
                PvpCombat.OnLocalDeath();
            }
            CoopRuntime.Instance?.Life.Enter(__instance);
        }

        private static bool Prefix(PlayerDeadState __instance)
        {
            if (!OwnerIsGhost(__instance, __instance._Owner)) return true;
            GhostShowStateBlocked++;
            return false;
        }
    }

    /// <summary>
    /// For ghost players, an int argument below 1 is raised to 1 before the native call (for
    /// example 0 or -3 becomes 1). Other players pass unchanged, and the resistance hook below does
    /// the same.
    /// </summary>
    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), nameof(Player.GetDefenseAttribute),
        new[] { typeof(AttrType), typeof(int), typeof(ArchiveDef.ArmorInfo), typeof(ArchiveDef.HeadwearInfo) })]
    private static class Player_GetDefenseAttribute
    {
        private static void Prefix(Player __instance, ref int __1)
        {
            if (__1 < 1 && GhostRegistry.IsGhostPlayer(__instance.Pointer)) __1 = 1;
        }
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), nameof(Player.GetResistanceAttribute),
        new[] { typeof(AttrType), typeof(int), typeof(ArchiveDef.ArmorInfo), typeof(ArchiveDef.HeadwearInfo) })]
    private static class Player_GetResistanceAttribute
    {
        private static void Prefix(Player __instance, ref int __1)
        {
            if (__1 < 1 && GhostRegistry.IsGhostPlayer(__instance.Pointer)) __1 = 1;
        }
    }

    /// <summary>
    /// Ghost players are never put to sleep, and each refusal counts as a blocked show state.
    /// </summary>
    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), nameof(Player.Sleep))]
    private static class Player_Sleep
    {
        private static bool Prefix(Player __instance)
        {
            if (!GhostRegistry.IsGhostPlayer(__instance.Pointer)) return true;
            GhostShowStateBlocked++;
            return false;
        }
    }

    /// <summary>
    /// The control setters are blocked for ghost players and traced for every player when Verbose
    /// is on.
    /// </summary>
    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), nameof(Player.SetAllCanControl))]
    private static class Trace_SetAllCanControl
    {
        private static bool Prefix(Player __instance) => !GhostRegistry.IsGhostPlayer(__instance.Pointer);
        private static void Postfix(Player __instance) => Hooks.TraceControl("SetAllCanControl", __instance);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), nameof(Player.SetCanControl), new[] { typeof(Param) })]
    private static class Trace_SetCanControl
    {
        private static bool Prefix(Player __instance) => !GhostRegistry.IsGhostPlayer(__instance.Pointer);
        private static void Postfix(Player __instance) => Hooks.TraceControl("SetCanControl(param)", __instance);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), nameof(Player.SetCanControl), new[] { typeof(bool), typeof(Il2CppStructArray<GameDef.InputSettingType>) })]
    private static class Trace_SetCanControlList
    {
        private static bool Prefix(Player __instance) => !GhostRegistry.IsGhostPlayer(__instance.Pointer);
        private static void Postfix(Player __instance, bool __0) => Hooks.TraceControl($"SetCanControl(ex={__0}, list)", __instance);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), nameof(Player.SetCannotControl), new[] { typeof(Param) })]
    private static class Trace_SetCannotControl
    {
        private static bool Prefix(Player __instance) => !GhostRegistry.IsGhostPlayer(__instance.Pointer);
        private static void Postfix(Player __instance) => Hooks.TraceControl("SetCannotControl(param)", __instance);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), nameof(Player.SetCannotControl), new[] { typeof(Il2CppStructArray<GameDef.InputSettingType>) })]
    private static class Trace_SetCannotControlList
    {
        private static bool Prefix(Player __instance) => !GhostRegistry.IsGhostPlayer(__instance.Pointer);
        private static void Postfix(Player __instance) => Hooks.TraceControl("SetCannotControl(list)", __instance);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), nameof(Player.SetCannotMove))]
    private static class Trace_SetCannotMove
    {
        private static bool Prefix(Player __instance) => !GhostRegistry.IsGhostPlayer(__instance.Pointer);
        private static void Postfix(Player __instance) => Hooks.TraceControl("SetCannotMove", __instance);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), nameof(Player.SetMoveByInputOrNav))]
    private static class Trace_SetMoveByInputOrNav
    {
        private static bool Prefix(Player __instance) => !GhostRegistry.IsGhostPlayer(__instance.Pointer);
        private static void Postfix(Player __instance) => Hooks.TraceControl("SetMoveByInputOrNav", __instance);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), nameof(Player.UnRegisterInputEvent))]
    private static class Trace_UnRegisterInputEvent
    {
        private static void Postfix(Player __instance) => Hooks.TraceControl("UnRegisterInputEvent", __instance);
    }

    /// <summary>
    /// Input lock changes and player input initialisation are only traced, never blocked.
    /// </summary>
    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.LockUIInput))]
    private static class Trace_LockUIInput
    {
        private static void Postfix() => Hooks.TraceInput("LockUIInput");
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.UnLockUIInput))]
    private static class Trace_UnLockUIInput
    {
        private static void Postfix() => Hooks.TraceInput("UnLockUIInput");
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.InitPlayerInput))]
    private static class Trace_InitPlayerInput
    {
        private static void Postfix() => Hooks.TraceInput("InitPlayerInput");
    }

    /// <summary>
    /// Footstep events go through FootstepAllowed, so none play while the game is inactive or
    /// before a local player exists.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.FootL))]
    private static class PlayerMachine_FootL
    {
        private static bool Prefix(PlayerMachine __instance) => FootstepAllowed(__instance);
    }

    /// <summary>
    /// A ghost's show state skips its native exit. ChestInteractionSafety still hears of every exit
    /// through the postfix.
    /// </summary>
    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(PlayerShowState), nameof(PlayerShowState.OnExit))]
    private static class PlayerShowState_OnExit
    {
        private static bool Prefix(PlayerShowState __instance)
            => !OwnerIsGhost(__instance, __instance._Owner);

        private static void Postfix(PlayerShowState __instance) => ChestInteractionSafety.Exit(__instance);
    }

    /// <summary>
    /// The chest triggers ask ChestInteractionSafety whether the colliding object may interact;
    /// false drops the native trigger.
    /// </summary>
    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(LevelEdit.Chest), "OnTriggerEnter")]
    private static class Chest_Enter
    {
        private static bool Prefix(UnityEngine.Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(LevelEdit.Chest), "OnTriggerStay")]
    private static class Chest_Stay
    {
        private static bool Prefix(UnityEngine.Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(LevelEdit.Chest), "OnTriggerExit")]
    private static class Chest_Exit
    {
        private static bool Prefix(UnityEngine.Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(LevelEdit.WeaponChest), "OnTriggerEnter")]
    private static class WeaponChest_Enter
    {
        private static bool Prefix(UnityEngine.Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(LevelEdit.WeaponChest), "OnTriggerStay")]
    private static class WeaponChest_Stay
    {
        private static bool Prefix(UnityEngine.Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(LevelEdit.WeaponChest), "OnTriggerExit")]
    private static class WeaponChest_Exit
    {
        private static bool Prefix(UnityEngine.Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
    }

    /// <summary>
    /// Opening a chest is gated by ChestInteractionSafety on the chest's open task.
    /// </summary>
    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(LevelEdit.Chest), "OnOpenChest")]
    private static class Chest_Open
    {
        private static bool Prefix(LevelEdit.Chest __instance) => ChestInteractionSafety.AllowOpen(__instance._OpenTask);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(LevelEdit.WeaponChest), "OnOpenChest")]
    private static class WeaponChest_Open
    {
        private static bool Prefix(LevelEdit.WeaponChest __instance)
            => ChestInteractionSafety.AllowOpen(__instance._OpenTask);
    }

    /// <summary>
    /// Handles the lock button. If the local player holds the pad chord that PingMarkers checks,
    /// the press places a ping and the native lock is skipped. Otherwise the prefix records whether
    /// a lock target already existed and the camera's look direction at the press, and in a local
    /// PvP session the postfix hands them to PvpLock.
    /// </summary>
    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.TargetCallBack))]
    private static class PlayerMachine_TargetCallBack
    {
        /// <summary>
        /// Carries "this press became a ping" from prefix to postfix, because __state already holds
        /// the earlier lock state. The prefix resets it on every call.
        /// </summary>
        private static bool _pingedByLockButton;

        private static bool Prefix(PlayerMachine __instance, out bool __state)
        {
            __state = false;
            _pingedByLockButton = false;
            // A disallowed machine skips the native call. The flag stays false, so the postfix
            // continues on to its own owner checks.
            if (!MachineUpdateAllowed(__instance)) return false;

            try
            {
                var owner = ((StateMachine<Player, PlayerMachine>)__instance).Owner;
                var runtime = CoopRuntime.Instance;
                if (owner != null && runtime != null && GameState.IsLocalPlayer(owner)
                    && PingMarkers.PadChordHeld(runtime))
                {
                    _pingedByLockButton = true;
                    runtime.Pings.Pressed();
                    return false;
                }
            }
            catch { }

            try
            {
                var owner = ((StateMachine<Player, PlayerMachine>)__instance).Owner;
                // True only when the owner is the local player and already had a lock target
                // before the native call.
                __state = owner != null && GameState.IsLocalPlayer(owner) && owner._LockTarget != null;
            }
            catch { }

            // Cleared first so that a failed camera read leaves no direction from an earlier
            // press.
            PvpLock.HasCameraForward = false;
            try
            {
                var look = CameraManager.Instance?._CameraLookAtInfoTrans;
                if (Il2CppUtil.Alive(look))
                {
                    PvpLock.CameraForwardAtPress = look.forward;
                    PvpLock.HasCameraForward = true;
                }
            }
            catch { }
            return true;
        }

        private static void Postfix(PlayerMachine __instance, bool __state)
        {
            // A ping press ends here, and the flag is cleared without touching PvpLock.
            if (_pingedByLockButton) { _pingedByLockButton = false; return; }
            try
            {
                var owner = ((StateMachine<Player, PlayerMachine>)__instance).Owner;
                // Only the local player's own machine, and only while the session reports local
                // PvP, continues to AfterLockButton.
                if (owner == null || !GameState.IsLocalPlayer(owner)
                    || HitRelay.Runtime?.Session.LocalPvp != true) return;
                PvpLock.AfterLockButton(owner, __state);
            }
            catch (Exception e) { Log.Debug("[PvP lock] button: " + e.Message); }
        }
    }

    /// <summary>
    /// A request to set the first camera target is turned into a non-first request while
    /// NativeCombatSafety reports the camera target as not ready.
    /// </summary>
    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(CameraManager), "SetFirstTarget")]
    private static class CameraManager_FirstTargetSafety
    {
        private static void Prefix(CameraManager __instance, ref bool __0)
        {
            if (__0 && !NativeCombatSafety.CameraTargetReady(__instance)) __0 = false;
        }
    }

    /// <summary>
    /// This monster group's late update runs only when NativeCombatSafety approves its owner; a
    /// null instance passes null.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster10101NormalActionGroup), nameof(Monster10101NormalActionGroup.OnLateUpdate))]
    private static class Monster10101_LateUpdateSafety
    {
        private static bool Prefix(Monster10101NormalActionGroup __instance)
            => NativeCombatSafety.EnemyLateUpdate(__instance?._Owner);
    }

    /// <summary>
    /// The event callbacks of ghost machines below are all skipped.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.InteractiveEvent))]
    private static class PlayerMachine_InteractiveEvent
    {
        private static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.ShowEventCallBack))]
    private static class PlayerMachine_ShowEventCallBack
    {
        private static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.InterActiveEventCallBack))]
    private static class PlayerMachine_InterActiveEventCallBack
    {
        private static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.ClimbEventCallBack))]
    private static class PlayerMachine_ClimbEventCallBack
    {
        private static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.SlideEventCallBack))]
    private static class PlayerMachine_SlideEventCallBack
    {
        private static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.ShowTimeLineEventCallBack))]
    private static class PlayerMachine_ShowTimeLineEventCallBack
    {
        private static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.ModifiCameraParamByMonsterEventCallBack))]
    private static class PlayerMachine_ModifiCameraParamByMonsterEventCallBack
    {
        /// <summary>
        /// Camera changes triggered by a monster also need consent from Encounters, given the
        /// monster and the flag.
        /// </summary>
        private static bool Prefix(PlayerMachine __instance, Monster __0, bool __1) =>
            !GhostMachineSafety.IsGhost(__instance)
            && (CoopRuntime.Instance?.Encounters.BeforeCameraEvent(__0, __1) ?? true);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.ModifiCameraParamByLockTargetCallBack))]
    private static class PlayerMachine_ModifiCameraParamByLockTargetCallBack
    {
        private static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.TransferCallBack))]
    private static class PlayerMachine_TransferCallBack
    {
        private static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.ChangeWeaponAction))]
    private static class PlayerMachine_ChangeWeaponAction
    {
        private static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.FootR))]
    private static class PlayerMachine_FootR
    {
        private static bool Prefix(PlayerMachine __instance) => FootstepAllowed(__instance);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.ActionFootL))]
    private static class PlayerMachine_ActionFootL
    {
        private static bool Prefix(PlayerMachine __instance) => FootstepAllowed(__instance);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.ActionFootR))]
    private static class PlayerMachine_ActionFootR
    {
        private static bool Prefix(PlayerMachine __instance) => FootstepAllowed(__instance);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.RollEvent))]
    private static class PlayerMachine_RollEvent
    {
        private static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    [HarmonyPatch(typeof(PlayerMachine), nameof(PlayerMachine.Random))]
    private static class PlayerMachine_Random
    {
        private static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    /// <summary>
    /// Remote monster copies, found by their machine pointer, skip the native roll, footstep and
    /// machine update logic.
    /// </summary>
    [HarmonyPatch(typeof(MonsterMachine), "RollEvent")]
    private static class MonsterMachine_RollEvent
    {
        private static bool Prefix(MonsterMachine __instance)
            => !RemoteMonsterRegistry.IsRemoteMachine(__instance.Pointer);
    }

    [HarmonyPatch(typeof(MonsterMachine), "FootL")]
    private static class MonsterMachine_FootL
    {
        private static bool Prefix(MonsterMachine __instance)
            => !RemoteMonsterRegistry.IsRemoteMachine(__instance.Pointer);
    }

    [HarmonyPatch(typeof(MonsterMachine), "FootR")]
    private static class MonsterMachine_FootR
    {
        private static bool Prefix(MonsterMachine __instance)
            => !RemoteMonsterRegistry.IsRemoteMachine(__instance.Pointer);
    }

    [HarmonyPatch(typeof(MonsterMachine), "CustomUpdate")]
    private static class MonsterMachine_CustomUpdate
    {
        private static bool Prefix(MonsterMachine __instance)
            => !RemoteMonsterRegistry.IsRemoteMachine(__instance.Pointer);
    }

    [HarmonyPatch(typeof(MonsterMachine), nameof(MonsterMachine.PreStateLateUpdate))]
    private static class MonsterMachine_PreStateLateUpdate
    {
        private static bool Prefix(MonsterMachine __instance)
            => !RemoteMonsterRegistry.IsRemoteMachine(__instance.Pointer);
    }

    [HarmonyPatch(typeof(MonsterMachine), nameof(MonsterMachine.LateStateLateUpdate))]
    private static class MonsterMachine_LateStateLateUpdate
    {
        private static bool Prefix(MonsterMachine __instance)
            => !RemoteMonsterRegistry.IsRemoteMachine(__instance.Pointer);
    }

    [HarmonyPatch(typeof(MonsterMachine), nameof(MonsterMachine.LateStateLateFixedUpdate))]
    private static class MonsterMachine_LateStateLateFixedUpdate
    {
        private static bool Prefix(MonsterMachine __instance)
            => !RemoteMonsterRegistry.IsRemoteMachine(__instance.Pointer);
    }

    [HarmonyPatch(typeof(MonsterMachine), nameof(MonsterMachine.OnAnimatorMove))]
    private static class MonsterMachine_OnAnimatorMove
    {
        private static bool Prefix(MonsterMachine __instance)
            => !RemoteMonsterRegistry.IsRemoteMachine(__instance.Pointer);
    }

    /// <summary>
    /// The monster update loops are skipped for remote copies, found by the monster's own pointer
    /// rather than its machine's.
    /// </summary>
    [HarmonyPatch(typeof(Monster), nameof(Monster.OnUpdate))]
    private static class Monster_OnUpdate
    {
        private static bool Prefix(Monster __instance) =>
            !RemoteMonsterRegistry.IsRemote(__instance.Pointer);
    }

    [HarmonyPatch(typeof(Monster), nameof(Monster.OnFixedUpdate))]
    private static class Monster_OnFixedUpdate
    {
        private static bool Prefix(Monster __instance) =>
            !RemoteMonsterRegistry.IsRemote(__instance.Pointer);
    }

    [HarmonyPatch(typeof(Monster), nameof(Monster.OnLateFixedUpdate))]
    private static class Monster_OnLateFixedUpdate
    {
        private static bool Prefix(Monster __instance) =>
            !RemoteMonsterRegistry.IsRemote(__instance.Pointer);
    }

    [HarmonyPatch(typeof(Monster), nameof(Monster.OnCustomUpdate))]
    private static class Monster_OnCustomUpdate
    {
        private static bool Prefix(Monster __instance) =>
            !RemoteMonsterRegistry.IsRemote(__instance.Pointer);
    }

    [HarmonyPatch(typeof(Monster), nameof(Monster.OnRelieveLateUpdate))]
    private static class Monster_OnRelieveLateUpdate
    {
        private static bool Prefix(Monster __instance) =>
            !RemoteMonsterRegistry.IsRemote(__instance.Pointer);
    }

    /// <summary>
    /// Before the robot's behaviour tree load is handled, its health scaling is updated, for local
    /// robots only; errors are logged at debug level.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster10551NormalActionGroup), nameof(Monster10551NormalActionGroup.OnBehaviorTreeLoaded))]
    private static class Robot_ScaleBeforePipes
    {
        private static void Prefix(Monster10551NormalActionGroup __instance)
        {
            try
            {
                var robot = __instance._Owner;
                if (robot == null || RemoteMonsterRegistry.IsRemote(robot.Pointer)) return;
                CoopRuntime.Instance?.HealthScaling.UpdateSimulator(robot, true);
            }
            catch (Exception e) { Log.Debug("[Enemy HP] robot scale: " + e.Message); }
        }
    }

    /// <summary>
    /// Applies three rules. While MonsterSyncClient is writing network hp, the call runs unchanged.
    /// A local monster updates its health scaling for positive damage and notes execution damage,
    /// then takes the damage natively. A remote copy still runs the native call, but with zero
    /// damage and the bool argument cleared.
    /// </summary>
    [HarmonyPatch(typeof(Monster), nameof(Monster.DecreaseHp))]
    private static class Monster_DecreaseHp
    {
        private static void Prefix(Monster __instance, ref float __0, ActorDefine.DeadType __1, ref bool __2)
        {
            if (MonsterSyncClient.ApplyingNetHp) return;

            if (!RemoteMonsterRegistry.IsRemote(__instance.Pointer))
            {
                // Zero or negative amounts do not trigger a scaling update.
                if (__0 > 0f) CoopRuntime.Instance?.HealthScaling.UpdateSimulator(__instance, true);
                HitRelay.NoteExecutionDamage(__instance, __0, __1);
                return;
            }

            // Remote copies take their hp from the network.
            __0 = 0f;
            // The bool argument is cleared together with the zeroed amount.
            __2 = false;
        }
    }

    /// <summary>
    /// Execution and backstab starts on monsters are reported to HitRelay before the native
    /// handling.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterActionGroupParent), "BeExecuted")]
    private static class Execution_Start
    {
        private static void Prefix(MonsterActionGroupParent __instance, Transform __0, float __1)
            => HitRelay.OnBeExecuted(__instance, __0, __1);
    }

    /// <summary>
    /// When HitRelay supplies the execution damage, it writes the result and the native calculation
    /// is skipped.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(HurtUtility), "GetDeductHpValueByExecutedWeapon")]
    private static class Execution_Damage
    {
        private static bool Prefix(IActor __1, GameDef.DamageSourceType __2, ref int __result)
            => !HitRelay.TakeExecutionDamage(__1, __2, ref __result);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterActionGroupParent), "BeBackStabbed")]
    private static class BackStab_Start
    {
        private static void Prefix(MonsterActionGroupParent __instance, GameDef.GethitMaterialType __0, float __1)
            => HitRelay.OnBeBackStabbed(__instance, __0, __1);
    }

    /// <summary>
    /// Reports the local player's backstab with the target and the native result; errors are
    /// swallowed.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(PlayerActionGroupParent), "BackStab")]
    private static class BackStab_PlayerStart
    {
        private static void Postfix(PlayerActionGroupParent __instance, Monster __0, bool __result)
        {
            try
            {
                if (GameState.IsLocalPlayer(__instance._Owner)) HitRelay.OnPlayerBackStab(__0, __result);
            }
            catch { }
        }
    }

    /// <summary>
    /// HitRelay may replace the transform at which the backstab effect plays.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterActionGroupParent), "PlayBeBackStabbedEffet")]
    private static class BackStab_Effect
    {
        private static void Prefix(MonsterActionGroupParent __instance, ref Transform __0)
            => HitRelay.MoveBackStabEffect(__instance, ref __0);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterActionGroupParent), "PlayBeBackStabbedEffet2")]
    private static class BackStab_Effect2
    {
        private static void Prefix(MonsterActionGroupParent __instance, ref Transform __0)
            => HitRelay.MoveBackStabEffect(__instance, ref __0);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(PlayerActionGroupParent), "Execute")]
    private static class Execution_PlayerStart
    {
        private static void Postfix(PlayerActionGroupParent __instance, Monster __1, bool __result)
        {
            try
            {
                if (GameState.IsLocalPlayer(__instance._Owner)) HitRelay.OnPlayerExecute(__1, __result);
            }
            catch { }
        }
    }

    /// <summary>
    /// Maps a ghost's GameObject to its player component, cast to IActor, so code that looks up
    /// actors by object finds the ghost. Hidden ghosts and unknown objects use the native lookup.
    /// </summary>
    [HarmonyPatch(typeof(ActorManager), "GetActorByGameObject")]
    private static class Monster_RemoteActorLookup
    {
        private static bool Prefix(GameObject __0, ref IActor __result)
        {
            var remote = __0 == null ? null : GhostRegistry.ByObject(__0.Pointer);
            if (remote?.PlayerComp == null || !remote.IsVisible) return true;
            __result = remote.PlayerComp.Cast<IActor>();
            return false;
        }
    }

    /// <summary>
    /// Two overrides of a player's hp read. A one-shot comes first: when AliveCheckBody names this
    /// player and GameState.ModHpQuery is 0, the read returns 1 once and clears the mark. Otherwise
    /// a ghost reports its own hp, or 0 when dead or hidden, and other players use the native
    /// value.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetHp")]
    private static class Player_RemoteHp
    {
        private static bool Prefix(Player __instance, ref float __result)
        {
            if (Boss_LorePhase.AliveCheckBody == __instance.Pointer && GameState.ModHpQuery == 0)
            {
                Boss_LorePhase.AliveCheckBody = IntPtr.Zero;
                __result = 1f;
                return false;
            }
            var remote = GhostRegistry.ByPlayer(__instance.Pointer);
            if (remote == null) return true;
            // A hidden ghost reads as 0, the same as a dead one.
            __result = remote.IsDead || !remote.IsVisible ? 0f : remote.Hp;
            return false;
        }
    }

    /// <summary>
    /// Controls this boss's phase change when connected with monster sync on. Only the game that
    /// owns the boss lets the native change run, after ArmForLivingTeammate may have marked the
    /// local player so the native alive check passes. After a real change, threat and encounter
    /// state move to the next stage monster.
    /// </summary>
    [HarmonyPatch(typeof(Monster1202NormalActionGroup), "ChangeToStateSecond")]
    private static class Boss_LorePhase
    {
        /// <summary>
        /// Per-thread address of the player whose next native hp read should report 1; zero means
        /// none. Prefixes save it and finalizers restore it, so a nested call puts back the outer
        /// value.
        /// </summary>
        [ThreadStatic]
        public static nint AliveCheckBody;

        private static bool Prefix(Monster1202NormalActionGroup __instance, out nint __state)
        {
            __state = AliveCheckBody;
            var runtime = CoopRuntime.Instance;
            // Offline, or with monster sync off, the phase change runs natively without arming.
            if (runtime == null || !runtime.Session.IsConnected || !CoopConfig.SyncMonsters.Value) return true;
            var owner = __instance._Owner;
            // A boss with no owner, or one owned by another game, does not change phase here.
            if (owner == null || !runtime.Authority.IsMine(GameState.MonsterInstanceId(owner))) return false;
            ArmForLivingTeammate(owner, "Lore");
            return true;
        }

        /// <summary>
        /// Arms the alive check only when the local player is spectating and owns the monster, and
        /// the teammate that Threat would recover to is alive and within 90 units of the monster.
        /// </summary>
        internal static void ArmForLivingTeammate(Monster monster, string boss)
        {
            var runtime = CoopRuntime.Instance;
            if (runtime == null || !runtime.Session.IsConnected || !CoopConfig.SyncMonsters.Value || monster == null) return;
            if (!runtime.Life.IsSpectating || GameState.LocalPlayer == null
                || !runtime.Authority.IsMine(GameState.MonsterInstanceId(monster))) return;
            var teammate = runtime.Threat.RecoveryTarget(monster);
            // The distance test uses squares, and 8100 is 90 squared. Example: a teammate 60 units
            // away gives 3600 and arms; one 100 units away gives 10000 and does not.
            if (teammate == null || GameState.SafeHp(teammate) <= 0f
                || (GameState.SafePosition(teammate) - GameState.SafePosition(monster)).sqrMagnitude > 8100f) return;
            // Marks the local player, not the teammate; Player_RemoteHp then answers 1 for that
            // player's next native hp read.
            AliveCheckBody = GameState.LocalPlayer.Pointer;
            Log.Info("[Party life] allowing " + boss + " phase transition with a living teammate");
        }

        private static void Postfix(Monster1202NormalActionGroup __instance, bool __runOriginal)
        {
            if (!__runOriginal || CoopRuntime.Instance?.Session.IsConnected != true) return;
            var root = GameState.CurrentLevelRoot;
            // The next stage is looked up by define id on the current level root; if none is
            // found, nothing is inherited.
            if (root != null && root.TryGetMonsterByDefineId(__instance.NextStageDefineId, out var next))
            {
                CoopRuntime.Instance.Threat.InheritPhase(__instance._Owner, next);
                CoopRuntime.Instance.Encounters.PhaseChanged(__instance._Owner, next);
            }
        }

        /// <summary>
        /// Restores the value held before the prefix, so a mark that no GetHp read consumed does
        /// not outlive the call.
        /// </summary>
        private static void Finalizer(nint __state) => AliveCheckBody = __state;
    }

    /// <summary>
    /// The native raise callbacks of these bosses are bracketed by PhaseRaiseSafety before and
    /// after.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster1205NormalActionGroup), "_Dead_b__67_1")]
    private static class Phase_Raise1205
    {
        private static void Prefix(Monster1205NormalActionGroup __instance) => PhaseRaiseSafety.BeforeNativeRaise(__instance);
        private static void Postfix(Monster1205NormalActionGroup __instance) => PhaseRaiseSafety.AfterNativeRaise(__instance);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster120601NormalActionGroup), "_ChangeToStateSecond_b__67_1")]
    private static class Phase_Raise120601
    {
        private static void Prefix(Monster120601NormalActionGroup __instance) => PhaseRaiseSafety.BeforeNativeRaise(__instance);
        private static void Postfix(Monster120601NormalActionGroup __instance) => PhaseRaiseSafety.AfterNativeRaise(__instance);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster120701NormalActionGroup), "_ChangeToStateSecond_b__75_1")]
    private static class Phase_Raise120701
    {
        private static void Prefix(Monster120701NormalActionGroup __instance) => PhaseRaiseSafety.BeforeNativeRaise(__instance);
        private static void Postfix(Monster120701NormalActionGroup __instance) => PhaseRaiseSafety.AfterNativeRaise(__instance);
    }

    /// <summary>
    /// Around Dead for this boss, arms the alive check only when a next stage exists
    /// (NextStageDefineId above 0), and restores the previous mark afterwards.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster1205NormalActionGroup), "Dead")]
    private static class Phase_Gate1205
    {
        private static void Prefix(Monster1205NormalActionGroup __instance, out nint __state)
        {
            __state = Boss_LorePhase.AliveCheckBody;
            if (__instance.NextStageDefineId > 0) Boss_LorePhase.ArmForLivingTeammate(__instance._Owner, "Ursula");
        }

        private static void Finalizer(nint __state) => Boss_LorePhase.AliveCheckBody = __state;
    }

    /// <summary>
    /// Arms around this boss's ChangeToStateSecond on every call; ArmForLivingTeammate still
    /// applies its own conditions.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster120601NormalActionGroup), "ChangeToStateSecond")]
    private static class Phase_Gate120601
    {
        private static void Prefix(Monster120601NormalActionGroup __instance, out nint __state)
        {
            __state = Boss_LorePhase.AliveCheckBody;
            Boss_LorePhase.ArmForLivingTeammate(__instance._Owner, "boss 1206");
        }

        private static void Finalizer(nint __state) => Boss_LorePhase.AliveCheckBody = __state;
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster120701NormalActionGroup), "ChangeToStateSecond")]
    private static class Phase_Gate120701
    {
        private static void Prefix(Monster120701NormalActionGroup __instance, out nint __state)
        {
            __state = Boss_LorePhase.AliveCheckBody;
            Boss_LorePhase.ArmForLivingTeammate(__instance._Owner, "boss 120701");
        }

        private static void Finalizer(nint __state) => Boss_LorePhase.AliveCheckBody = __state;
    }

    /// <summary>
    /// Closure hook: the action group is reached through the closure's captured this field, and
    /// only the before step is applied.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterActionGroupParent.__c__DisplayClass174_0), "_MonsterSimpleChangeStage_b__1")]
    private static class Phase_RaiseSimpleChangeStage
    {
        private static void Prefix(MonsterActionGroupParent.__c__DisplayClass174_0 __instance)
            => PhaseRaiseSafety.BeforeNativeRaise(__instance.__4__this);
    }

    /// <summary>
    /// Each time a monster enters its move state, Threat commits any pending target change for it.
    /// </summary>
    [HarmonyPatch(typeof(MonsterMoveState), "OnEnter")]
    private static class Monster_MoveReady
    {
        private static void Postfix(MonsterMoveState __instance)
        {
            try { CoopRuntime.Instance?.Threat.CommitPending(__instance._Owner); }
            catch (Exception e) { Log.Debug("[Threat] move entry: " + e.Message); }
        }
    }

    /// <summary>
    /// While RogueTrialSync mirrors, the menu pause is skipped and not reported. Otherwise
    /// CoopMenuPause sees the pause after it happens.
    /// </summary>
    [HarmonyPatch(typeof(AILimitGameManager), "MenuPauseGame")]
    private static class Multiplayer_MenuPause
    {
        private static bool Prefix() => !RogueTrialSync.Mirroring;

        private static void Postfix(AILimitGameManager __instance, bool __0)
        {
            if (!RogueTrialSync.Mirroring) CoopMenuPause.AfterPause(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(AILimitGameManager), "MenuResumeGame")]
    private static class Multiplayer_MenuResume
    {
        private static void Prefix() => CoopMenuPause.BeforeResume();
    }

    /// <summary>
    /// Threat may refuse a native target choice; without a runtime it is allowed.
    /// </summary>
    [HarmonyPatch(typeof(Monster), "SetTarget")]
    private static class Monster_SetTarget
    {
        private static bool Prefix(Monster __instance, IActor __0)
            => CoopRuntime.Instance?.Threat.AllowNativeTarget(__instance, __0) ?? true;
    }

    /// <summary>
    /// Wake-ups (false) always run. A sleep request is skipped when Threat wants the monster kept
    /// awake.
    /// </summary>
    [HarmonyPatch(typeof(Monster), "Sleep")]
    private static class Monster_Sleep
    {
        private static bool Prefix(Monster __instance, bool __0)
            => !__0 || CoopRuntime.Instance?.Threat.KeepAwake(__instance) != true;
    }

    /// <summary>
    /// Captures threat information before OnCommonGetHit decides whether the native hit runs.
    /// FinishThreat is called in the postfix, which Harmony runs in both cases.
    /// </summary>
    [HarmonyPatch(typeof(BaseGetHit), nameof(BaseGetHit.CommomGethit))]
    private static class BaseGetHit_CommomGethit
    {
        private static bool Prefix(BaseGetHit __instance, UnityEngine.Transform __0, ActorDefine.FightType __1,
            UnityEngine.Vector3 __2, UnityEngine.Vector3 __3, UnityEngine.Vector3 __4, FinalAttackInfo __5,
            out HitRelay.ThreatHit __state)
        {
            __state = HitRelay.CaptureThreat(__instance, __0);
            return HitRelay.OnCommonGetHit(__instance, __0, __1, __2, __3, __4, __5);
        }

        private static void Postfix(HitRelay.ThreatHit __state) => HitRelay.FinishThreat(__state);
    }

    /// <summary>
    /// Reports attack box starts. An error in that report is swallowed so that NoteStart still
    /// runs.
    /// </summary>
    [HarmonyPatch(typeof(AttackCheckUtility.HitBoxRunTime), nameof(AttackCheckUtility.HitBoxRunTime.Start))]
    private static class HitBoxRunTime_Start
    {
        private static void Postfix(AttackCheckUtility.HitBoxRunTime __instance)
        {
            try { HitRelay.OnAttackBoxStarted(__instance._Owner); } catch { }
            ReachEnvelope.NoteStart(__instance);
        }
    }

    [HarmonyPatch(typeof(AttackCheckUtility), nameof(AttackCheckUtility.AddSectorAttackCheckInfo))]
    private static class AttackCheckUtility_AddSector
    {
        private static void Postfix(AttackCheckUtility __instance)
        {
            try { HitRelay.OnAttackBoxStarted(__instance._Owner); } catch { }
        }
    }

    /// <summary>
    /// Opens an attack-defense capture with every argument of the hurt post-processor and notes the
    /// hit for weak points; the postfix closes the capture.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(HurtUtility), "HurtActorPostProcessor")]
    private static class HurtUtility_HurtActorPostProcessor
    {
        private static void Prefix(IActor __0, BaseGetHit __1, AttackInfo __2, GameDef.DamageParamDefine __3,
            ActorDefine.FightType __4, Vector3 __5, Vector3 __6, Vector3 __7, float __8)
        {
            AttackDefenseCapture.Begin(__0, __1, __2, __3, __4, __5, __6, __7, __8);
            WeakPointSync.NoteHit(__0, __1);
        }

        private static void Postfix() => AttackDefenseCapture.End();
    }

    /// <summary>
    /// Opens a melee scope for the attack check's late fixed update, and the finalizer closes it on
    /// every path.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(AttackCheckUtility), "OnLateFixedUpdate")]
    private static class AttackCheckUtility_OnLateFixedUpdate
    {
        private static void Prefix() => AttackDefenseCapture.BeginMelee();
        private static void Finalizer() => AttackDefenseCapture.EndMelee();
    }

    /// <summary>
    /// Opens a reach scope keyed by the hit box pointer, or by zero when the instance is null, with
    /// the hurt call's fourth argument. The finalizer closes it with the prefix's token.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(AttackCheckUtility.HitBoxRunTime), "Hurt")]
    private static class HitBoxRunTime_Hurt
    {
        private static void Prefix(AttackCheckUtility.HitBoxRunTime __instance, Vector3 __3,
            out AttackDefenseCapture.ReachScope __state)
            => __state = AttackDefenseCapture.BeginReach(__instance is not null ? __instance.Pointer : IntPtr.Zero, __3);

        private static void Finalizer(AttackDefenseCapture.ReachScope __state) => AttackDefenseCapture.EndReach(__state);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Bullets.BulletFactory), "Hurt")]
    private static class BulletFactory_Hurt
    {
        /// <summary>
        /// The bullet factory's forward vector is used when it can be read; otherwise a zero vector
        /// is passed.
        /// </summary>
        private static void Prefix(Bullets.BulletFactory __instance, out AttackDefenseCapture.ProjectileScope __state)
        {
            var forward = default(Vector3);
            try
            {
                var transform = __instance?.transform;
                if (transform != null) forward = transform.forward;
            }
            catch { }
            __state = AttackDefenseCapture.BeginProjectile(AttackPath.BulletFactory, forward);
        }

        private static void Finalizer(AttackDefenseCapture.ProjectileScope __state) => AttackDefenseCapture.EndProjectile(__state);
    }

    /// <summary>
    /// Flying objects open a projectile scope with attack path 3 and no direction.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(FlyingObject), "HurtEnemy")]
    private static class FlyingObject_HurtEnemy
    {
        private static void Prefix(out AttackDefenseCapture.ProjectileScope __state)
            => __state = AttackDefenseCapture.BeginProjectile((AttackPath)3, default(Vector3));

        private static void Finalizer(AttackDefenseCapture.ProjectileScope __state) => AttackDefenseCapture.EndProjectile(__state);
    }

    /// <summary>
    /// Encounters get two vetoes over a boss intro trigger. The general check is asked only when
    /// the first one allowed it, because &amp;&amp; stops at the first false.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(SenseGame.BossShowInfoManager), "OnMonsterTrigger")]
    private static class Encounter_IntroTrigger
    {
        private static bool Prefix(SenseGame.BossShowInfoManager __instance, bool __0, int __1)
            => (CoopRuntime.Instance?.Encounters.BeforeIntroTrigger(__0, __1) ?? true)
               && (CoopRuntime.Instance?.Encounters.BeforeGeneralIntroTrigger(__instance, __0, __1) ?? true);
    }

    /// <summary>
    /// Each boss show manager that becomes enabled registers its cutscenes with Encounters.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(SenseGame.BossShowInfoManager), "OnEnable")]
    private static class Encounter_DiscoverBossCutscenes
    {
        private static void Postfix(SenseGame.BossShowInfoManager __instance)
            => CoopRuntime.Instance?.Encounters.RegisterBossCutscenes(__instance);
    }

    /// <summary>
    /// Encounters may stop a timeline from starting; the next two hooks tell them when one stops
    /// and let them veto a skip.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(TimelineDirector), "PlayTimeline")]
    private static class Encounter_TimelineBegin
    {
        private static bool Prefix(TimelineDirector __instance)
            => CoopRuntime.Instance?.Encounters.BeforeTimeline(__instance) ?? true;
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(TimelineDirector), "StopTimeline")]
    private static class Encounter_TimelineEnd
    {
        private static void Postfix(TimelineDirector __instance) => CoopRuntime.Instance?.Encounters.TimelineEnded(__instance);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(TimeLineView), "SkipTimeLine")]
    private static class Encounter_SkipVote
    {
        private static bool Prefix(TimeLineView __instance) => CoopRuntime.Instance?.Encounters.BeforeSkip(__instance) ?? true;
    }

    /// <summary>
    /// For these bosses, a replica whose native completion is suppressed skips OnRealDead. When
    /// OnRealDead does run, Encounters receive NativeFinal for the owner.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster120202NormalActionGroup), "OnRealDead")]
    private static class Encounter_LoreVictory
    {
        private static bool Prefix(Monster120202NormalActionGroup __instance)
            => CoopRuntime.Instance?.Encounters.SuppressReplicaNativeCompletion(__instance._Owner) != true;

        private static void Postfix(Monster120202NormalActionGroup __instance, bool __runOriginal)
        {
            if (__runOriginal) CoopRuntime.Instance?.Encounters.NativeFinal(__instance._Owner);
        }
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster1203NormalActionGroup), "OnRealDead")]
    private static class Encounter_PatriarchVictory
    {
        private static bool Prefix(Monster1203NormalActionGroup __instance)
            => CoopRuntime.Instance?.Encounters.SuppressReplicaNativeCompletion(__instance._Owner) != true;

        private static void Postfix(Monster1203NormalActionGroup __instance, bool __runOriginal)
        {
            if (__runOriginal) CoopRuntime.Instance?.Encounters.NativeFinal(__instance._Owner);
        }
    }

    /// <summary>
    /// The dead state's model update is also blocked for such replicas.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterDeadState), "UpdateModlState")]
    private static class Encounter_ProgressGuard
    {
        private static bool Prefix(MonsterDeadState __instance)
            => CoopRuntime.Instance?.Encounters.SuppressReplicaNativeCompletion(__instance._Owner) != true;
    }

    /// <summary>
    /// Three paths of the 1212 group manager are skipped while Encounters suppress that group: the
    /// 121204 awake, KillAll and the awake counter setter. When the awake really runs, Encounters
    /// learn of the phase change with the first boss and define id 121204.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterGroupManager.Boss1212GroupManager), "Awake121204")]
    private static class Encounter_EunomiaPhase
    {
        private static bool Prefix() => CoopRuntime.Instance?.Encounters.SuppressReplicaGroup(1212) != true;

        private static void Postfix(MonsterGroupManager.Boss1212GroupManager __instance, bool __runOriginal)
        {
            if (__runOriginal) CoopRuntime.Instance?.Encounters.GroupPhaseChanged(1212, __instance._Boss121201, 121204);
        }
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterGroupManager.Boss1212GroupManager), "KillAll")]
    private static class Encounter_EunomiaPhaseRecord
    {
        private static bool Prefix() => CoopRuntime.Instance?.Encounters.SuppressReplicaGroup(1212) != true;

        private static void Postfix(bool __runOriginal)
        {
            if (__runOriginal) Log.Info("[Encounter] Eunomia: native phase-one record (KillAll) completed on the simulator");
        }
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterGroupManager.Boss1212GroupManager), "Awake121204Count", MethodType.Setter)]
    private static class Encounter_EunomiaPhaseCounter
    {
        private static bool Prefix() => CoopRuntime.Instance?.Encounters.SuppressReplicaGroup(1212) != true;
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster121204NormalActionGroup), "OnRealDead")]
    private static class Encounter_EunomiaVictory
    {
        private static bool Prefix(Monster121204NormalActionGroup __instance)
            => CoopRuntime.Instance?.Encounters.SuppressReplicaNativeCompletion(__instance._Owner) != true;

        private static void Postfix(Monster121204NormalActionGroup __instance, bool __runOriginal)
        {
            if (__runOriginal) CoopRuntime.Instance?.Encounters.NativeFinal(__instance._Owner);
        }
    }

    /// <summary>
    /// Boss bar display and bar resets are passed on to Presentation after the native UI acts.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(UI_BossHPList), "ShowBossHP")]
    private static class Presentation_BossBar
    {
        private static void Postfix(IActor __0, bool __1) => CoopRuntime.Instance?.Presentation.NativeBar(__0, __1);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(UI_BossHPList), "ResetAllBossState")]
    private static class Presentation_BossBarReset
    {
        private static void Postfix() => CoopRuntime.Instance?.Presentation.NativeBarsReset();
    }

    /// <summary>
    /// When Encounters refuse activation for the task's owner, the native activation is skipped and
    /// Encounters perform their setup for a suppressed activation instead.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(BehaviorDesigner.Runtime.Tasks.AISleep), "BossActorActive")]
    private static class Presentation_NativeActivation
    {
        private static bool Prefix(BehaviorDesigner.Runtime.Tasks.AISleep __instance)
        {
            var runtime = CoopRuntime.Instance;
            if (runtime == null || runtime.Encounters.AllowNativeActivation(__instance.OwnerActor?.Value)) return true;
            runtime.Encounters.SuppressedActivationSetup(__instance);
            return false;
        }
    }

    /// <summary>
    /// Can end an AI sleep task early with Success.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(BehaviorDesigner.Runtime.Tasks.AISleep), "OnUpdate")]
    private static class Encounters_SleepRelease
    {
        private static bool Prefix(BehaviorDesigner.Runtime.Tasks.AISleep __instance,
            ref BehaviorDesigner.Runtime.Tasks.TaskStatus __result)
        {
            // When neither BossWakeAssist nor MonsterThreat is armed, the task runs natively
            // without further checks.
            if (!BossWakeAssist.Armed && !MonsterThreat.SleepArmed) return true;
            var runtime = CoopRuntime.Instance;
            if (runtime == null) return true;
            // A boss wake release for a teammate is tried first, and a sleep release for a ghost
            // only if that did not release.
            bool released = BossWakeAssist.Armed && runtime.BossWake.ReleaseForTeammate(__instance);
            if (!released && MonsterThreat.SleepArmed) released = runtime.Threat.ReleaseSleepForGhost(__instance);
            if (!released) return true;
            __result = BehaviorDesigner.Runtime.Tasks.TaskStatus.Success;
            return false;
        }
    }

    /// <summary>
    /// Boss door visibility, with its flag and id, is passed to Presentation.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(AreaDoorManager), "ShowBossDoor")]
    private static class Presentation_BossDoor
    {
        private static void Postfix(bool __0, int __1) => CoopRuntime.Instance?.Presentation.NativeDoor(__0, __1);
    }

    /// <summary>
    /// Diagnostic only: logs the first 40 updates of the player effect task and then stays silent.
    /// </summary>
    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(BehaviorDesigner.Runtime.Tasks.EventPlayerPlayEffect), "OnUpdate")]
    private static class Player_EffectTaskProbe
    {
        private static int _seen;

        private static void Postfix(BehaviorDesigner.Runtime.Tasks.EventPlayerPlayEffect __instance,
            BehaviorDesigner.Runtime.Tasks.TaskStatus __result)
        {
            try
            {
                if (_seen >= 40) return;
                _seen++;
                Log.Info($"[EffectTask] EventPlayerPlayEffect type={__instance.EffectType} result={__result}");
            }
            catch { }
        }
    }

    /// <summary>
    /// Player effects played by transform are reported to PlayerFx, and monster effects to EnemyFx,
    /// before they play.
    /// </summary>
    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(Player), "PlayEffectByTransform")]
    private static class Player_PlayEffectByTransform
    {
        private static void Prefix(Player __instance, Param __0) => CoopRuntime.Instance?.PlayerFx?.OnEffect(__instance, __0);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster), "PlayEffectByTransform")]
    private static class Monster_PlayEffectByTransform
    {
        private static void Prefix(Monster __instance, Param __0) => CoopRuntime.Instance?.EnemyFx?.OnEffect(__instance, __0);
    }

    /// <summary>
    /// EnemyFx decides whether a delayed monster action is scheduled natively; without EnemyFx it
    /// always is.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster), "Do")]
    private static class Monster_Do
    {
        private static bool Prefix(Monster __instance, Il2CppSystem.Action<Param> __0, float __1, Param __2)
        {
            var fx = CoopRuntime.Instance?.EnemyFx;
            return fx == null || fx.OnDo(__instance, __0, __1, __2);
        }
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(BehaviorDesigner.Runtime.Tasks.EventPlayAudio), "OnUpdate")]
    private static class EventPlayAudio_OnUpdate
    {
        private static void Postfix(BehaviorDesigner.Runtime.Tasks.EventPlayAudio __instance)
            => CoopRuntime.Instance?.EnemyFx?.OnTreeAudio(__instance);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterActionGroupParent), "AttackDo")]
    private static class MonsterActionGroupParent_AttackDo
    {
        private static void Postfix(MonsterActionGroupParent __instance, GameDef.ActionGroupDefine __0)
            => CoopRuntime.Instance?.EnemyFx?.OnAttack(__instance, __0);
    }

    /// <summary>
    /// Routes a starting bullet by its owner: a Player owner goes to PlayerShots and anything else
    /// to EnemyFx.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Bullets.BulletFactory), "StartToUpdate")]
    private static class BulletFactory_StartToUpdate
    {
        private static void Postfix(Bullets.BulletFactory __instance)
        {
            var runtime = CoopRuntime.Instance;
            if (runtime == null || __instance is null) return;
            IActor owner = __instance.__Owner_k__BackingField;
            Player player = null;
            // A failed cast is caught and counts as "not a player".
            try { player = ((Il2CppObjectBase)owner)?.TryCast<Player>(); }
            catch { }
            if (player != null)
            {
                runtime.PlayerShots?.OnBulletStart(__instance, player);
                return;
            }
            runtime.EnemyFx?.OnBulletStart(__instance);
        }
    }

    /// <summary>
    /// Cancelled attack actions of a delay utility are reported to EnemyFx before they are removed.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(DelayUtility), "DeleteAllAttackAction")]
    private static class DelayUtility_DeleteAllAttackAction
    {
        private static void Prefix(DelayUtility __instance) => CoopRuntime.Instance?.EnemyFx?.OnCancel(__instance);
    }

    /// <summary>
    /// Runs SteamLobby's pre-dispatch step before each Steamworks callback dispatch frame.
    /// </summary>
    [Hooks.PatchGroupAttribute("Lifecycle")]
    [HarmonyPatch(typeof(Steamworks.CallbackDispatcher), "RunFrame")]
    private static class Lobby_BeforeDispatch
    {
        private static void Prefix() => SteamLobby.BeforeDispatch();
    }

    /// <summary>
    /// The modifier, item and weapon button callbacks of ghost machines are skipped.
    /// </summary>
    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(PlayerMachine), "L1DownCallBack")]
    private static class PlayerMachine_LocalModifierDown
    {
        internal static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(PlayerMachine), "L1UpCallBack")]
    private static class PlayerMachine_LocalModifierUp
    {
        internal static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(PlayerMachine), "UpCallBack")]
    private static class PlayerMachine_LocalItemUp
    {
        internal static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(PlayerMachine), "TriangleCallBack")]
    private static class PlayerMachine_LocalItemTriangle
    {
        internal static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(PlayerMachine), "RightCallBack")]
    private static class PlayerMachine_LocalWeaponRight
    {
        internal static bool Prefix(PlayerMachine __instance) => !GhostMachineSafety.IsGhost(__instance);
    }

    /// <summary>
    /// Turns a positive portal check into false for any object carrying a Player other than this
    /// game's local player.
    /// </summary>
    [Hooks.PatchGroupAttribute("Ghost")]
    [HarmonyPatch(typeof(PortalBase), "CheckTarget")]
    private static class Portal_OnlyLocalPlayer
    {
        public static int GhostsRefused;

        private static void Postfix(GameObject __0, ref bool __result)
        {
            // Negative results and null objects are left alone.
            if (!__result || __0 == null) return;
            try
            {
                var player = __0.GetComponent<Player>();
                // Objects without a Player, and the local player, keep the native answer.
                if (player == null || GameState.IsLocalPlayer(player)) return;
                __result = false;
                // Only the first refusal is logged, but every refusal is counted.
                if (GhostsRefused++ == 0)
                    Log.Info("[Portal] a teammate's character reached a portal in this game; only this game's own player can use it");
            }
            catch { }
        }
    }

    /// <summary>
    /// When RogueLayout takes over subscene assembly, it returns the Unity random state it
    /// replaced. That state is boxed into __state and handed back to EndFloors by the postfix.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(LevelRoot_Rogue), "SetSubScenesTransform")]
    private static class Rogue_SubScenes
    {
        private static void Prefix(out object __state)
        {
            Log.Info("[Rogue] hook: the game is assembling the DLC subscenes");
            UnityEngine.Random.State saved = default;
            // Null means no takeover, so the postfix has nothing to restore.
            __state = (CoopRuntime.Instance?.RogueLayout.TryBeginFloors(out saved) ?? false) ? saved : null;
        }

        private static void Postfix(object __state)
        {
            if (__state is UnityEngine.Random.State saved) CoopRuntime.Instance?.RogueLayout.EndFloors(saved);
        }
    }

    /// <summary>
    /// The same random-state scoping for assembling a level's floors.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(LevelRoot_Rogue), "SetLevelRoot")]
    private static class Rogue_LevelRoot
    {
        private static void Prefix(out object __state)
        {
            Log.Info("[Rogue] hook: the game is assembling a level's floors");
            UnityEngine.Random.State saved = default;
            __state = (CoopRuntime.Instance?.RogueLayout.TryBeginFloors(out saved) ?? false) ? saved : null;
        }

        private static void Postfix(object __state)
        {
            if (__state is UnityEngine.Random.State saved) CoopRuntime.Instance?.RogueLayout.EndFloors(saved);
        }
    }

    /// <summary>
    /// Scopes the run's initial random choices through RogueLayout with the arguments shown, then
    /// reports the initialised run. If the method throws, Harmony skips the postfix, so the
    /// finalizer aborts the open build scopes instead.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Logic.RoguelikeAbility.RoguelikeManager), "InitRoguelikeData")]
    private static class Rogue_RunStart
    {
        private static void Prefix(out object __state)
        {
            UnityEngine.Random.State saved = default;
            __state = (CoopRuntime.Instance?.RogueLayout.TryBeginScoped(6, 0, 11002,
                "the run's start (random portal route, stage 2/3 bosses)", out saved) ?? false) ? saved : null;
        }

        private static void Postfix(Logic.RoguelikeAbility.RoguelikeManager __instance, object __state)
        {
            if (__state is UnityEngine.Random.State saved) CoopRuntime.Instance?.RogueLayout.EndScoped(saved);
            CoopRuntime.Instance?.RogueLayout.RunInitialized(__instance);
        }

        private static void Finalizer(Exception __exception)
        {
            if (__exception != null) CoopRuntime.Instance?.RogueLayout.AbortBuildScopes();
        }
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Logic.RoguelikeAbility.RoguelikeTriggerShow), "Awake")]
    private static class Rogue_TriggerShow
    {
        /// <summary>
        /// The trigger is keyed by its scene path and local position. The level is the one being
        /// loaded while a load is in progress or when no current level id is known.
        /// </summary>
        private static void Prefix(Logic.RoguelikeAbility.RoguelikeTriggerShow __instance, out object __state)
        {
            __state = null;
            var layout = CoopRuntime.Instance?.RogueLayout;
            if (layout == null || __instance == null) return;
            int key = SceneKey(__instance.transform);
            // A current level id of 0 or less counts as unknown.
            int level = GameState.IsLoadingLevel || GameState.CurrentLevelId <= 0 ? layout.LoadingLevel : GameState.CurrentLevelId;
            __state = layout.TryBeginScoped(4, key, level, "random trigger appearance (chaos rift)", out var saved) ? saved : null;
        }

        private static void Postfix(object __state)
        {
            if (__state is UnityEngine.Random.State saved) CoopRuntime.Instance?.RogueLayout.EndScoped(saved);
        }

        /// <summary>
        /// Joins the names of the transform and its parents, up to eight of them, then the local
        /// position in tenths rounded to ints, and hashes the text with StableHash. Example:
        /// Trigger under Room under Root at (1.23, 0, -2.0) gives "Trigger/Room/Root/12,0,-20". A
        /// null transform gives 0.
        /// </summary>
        private static int SceneKey(Transform t)
        {
            if (t == null) return 0;
            var path = new System.Text.StringBuilder();
            var node = t;
            for (int depth = 0; depth < 8 && node != null; depth++, node = node.parent)
                path.Append(node.name).Append('/');
            var local = t.localPosition;
            path.Append(Mathf.RoundToInt(local.x * 10f)).Append(',')
                .Append(Mathf.RoundToInt(local.y * 10f)).Append(',')
                .Append(Mathf.RoundToInt(local.z * 10f));
            return Il2CppUtil.StableHash(path.ToString());
        }
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(GameDef.Config), "GetLevelByID")]
    private static class Rogue_SceneLookup
    {
        /// <summary>
        /// Installs the MapChoices accessor, which copies the normal id list for half 1 and the
        /// high id list for any other value; it is set once this class is first used.
        /// </summary>
        static Rogue_SceneLookup()
        {
            RogueLayoutSync.MapChoices = half => Copy(half == 1 ? LevelLoadManager._NormalID : LevelLoadManager._HighID);
        }

        /// <summary>
        /// RogueLayout may rewrite the level id before the config lookup uses it.
        /// </summary>
        private static void Prefix(ref int __0) => CoopRuntime.Instance?.RogueLayout.SceneLookup(ref __0);

        /// <summary>
        /// Copies the ids one by one into a managed array; null stays null.
        /// </summary>
        private static int[] Copy(Il2CppStructArray<int> ids)
        {
            if (ids is null) return null;
            var copy = new int[ids.Length];
            for (int i = 0; i < copy.Length; i++) copy[i] = ids[i];
            return copy;
        }
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Logic.RoguelikeAbility.LightDoorTrigger_Rogue), "TriggerEvent")]
    private static class Rogue_TrialTrigger
    {
        private static void Postfix(Logic.RoguelikeAbility.LightDoorTrigger_Rogue __instance)
            => CoopRuntime.Instance?.RogueTrial.Triggered(__instance);
    }

    /// <summary>
    /// Scopes the random choice of a run's enemies. The postfix first clears the pins set by
    /// Rogue_AreaPins, restores the random state when one was saved, and then passes the root key,
    /// the area list and the chosen presets to Captured. If the method throws, only the finalizer
    /// runs, and it aborts the open scopes.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(SenseGame.MonsterRoot_Rogue), "GetAreaMonsterConfig_Random")]
    private static class Rogue_AreaMonsterConfig
    {
        private static void Prefix(out object __state)
        {
            Log.Info("[Rogue] hook: the game is choosing this run's enemies");
            UnityEngine.Random.State saved = default;
            __state = (CoopRuntime.Instance?.RogueLayout.TryBeginAreas(out saved) ?? false) ? saved : null;
        }

        private static void Postfix(SenseGame.MonsterRoot_Rogue __instance,
            Il2CppSystem.Collections.Generic.List<SenseGame.AreaMonsterInfo> __0,
            Il2CppSystem.Collections.Generic.Dictionary<SenseGame.MonsterPresetGroup_Rogue, SenseGame.PresetConfig> __result,
            object __state)
        {
            var layout = CoopRuntime.Instance?.RogueLayout;
            layout?.UnpinShared();
            if (__state is UnityEngine.Random.State saved) layout?.EndFloors(saved);
            layout?.Captured(RogueRootOf(__instance), __0, __result);
        }

        private static void Finalizer(Exception __exception)
        {
            if (__exception != null) CoopRuntime.Instance?.RogueLayout.AbortBuildScopes();
        }
    }

    /// <summary>
    /// Pins the shared area entries produced by the stage-one special mechanic, keyed by the root.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(SenseGame.MonsterRoot_Rogue), "Stage1SpecialMechanic")]
    private static class Rogue_AreaPins
    {
        private static void Postfix(SenseGame.MonsterRoot_Rogue __instance,
            Il2CppSystem.Collections.Generic.List<SenseGame.AreaMonsterInfo> __0)
            => CoopRuntime.Instance?.RogueLayout.PinShared(RogueRootOf(__instance), __0);
    }

    /// <summary>
    /// Only events of type 32 are reported as stage exits, together with the interactive object.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(TriggerEventManager), "PushEvent")]
    private static class Rogue_StageExit
    {
        private static void Prefix(TriggerEvent __0, InteractiveObject __2)
        {
            if (__0 is null || __0.EventType != (TriggerEventType)32) return;
            CoopRuntime.Instance?.RogueStage.Taking(__0, __2);
        }
    }

    /// <summary>
    /// Logs monster deaths in rogue rooms. The prefix saves the monster count, or int.MinValue when
    /// it cannot be read, and the postfix compares it with the count after OnMonsterDead.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(SenseGame.MonsterPresetGroup_Rogue), "OnMonsterDead")]
    private static class Rogue_RoomClearWatch
    {
        private const int MaxLines = 120;
        public static int Deaths;
        public static int Lines;

        private static void Prefix(SenseGame.MonsterPresetGroup_Rogue __instance, out int __state)
        {
            __state = int.MinValue;
            try { __state = __instance.MonsterCount; }
            catch { }
        }

        private static void Postfix(SenseGame.MonsterPresetGroup_Rogue __instance, int __0, int __state)
        {
            try
            {
                int remaining = __instance.MonsterCount;
                // Nothing is logged when the earlier count was unreadable or did not change.
                // Example: 5 before and 4 after logs "remaining 5 -> 4".
                if (__state == int.MinValue || __state == remaining) return;
                Deaths++;
                if (Lines++ >= MaxLines) return;
                Log.Info($"[Rogue room] monster {__0} died in level {GameState.CurrentLevelId}: "
                    + $"remaining {__state} -> {remaining}, elites dead {Safe(() => __instance.EliteMonsterNodesDeadCount)}, "
                    + $"room has {Safe(() => __instance.AllMonsterNodes?.Length ?? -1)} nodes "
                    + $"({Safe(() => __instance.EliteMonsterNodes?.Length ?? -1)} elite)");
            }
            catch { }
        }

        /// <summary>
        /// Reads one property and turns any exception into "?", so one unreadable field does not
        /// lose the whole line.
        /// </summary>
        private static string Safe(Func<int> read)
        {
            try { return read().ToString(); }
            catch { return "?"; }
        }
    }

    /// <summary>
    /// A defeated shared health bar group is reported to Life.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(SenseGame.MonsterPresetGroup_Rogue), "RoguelikeChallengeSuccess")]
    private static class Rogue_SharedBarVictory
    {
        private static void Postfix(SenseGame.MonsterPresetGroup_Rogue __instance)
            => CoopRuntime.Instance?.Life.SharedHealthBarGroupDefeated(__instance);
    }

    /// <summary>
    /// Counts and logs door openings, noting when RoomClearSync mirrors them for a teammate.
    /// RoomClear is told afterwards, outside the try block, so its errors are not swallowed here.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(SenseGame.MonsterPresetGroup_Rogue), "OpenDoors")]
    private static class Rogue_OpenDoorsWatch
    {
        public static int Opened;

        private static void Postfix(SenseGame.MonsterPresetGroup_Rogue __instance)
        {
            try
            {
                Opened++;
                int doors = -1;
                try { doors = __instance.AreaDoors?.Length ?? -1; }
                catch { }
                Log.Info($"[Rogue room] doors opening in level {GameState.CurrentLevelId} "
                    + $"({doors} door(s), remaining monsters {__instance.MonsterCount})"
                    + (RoomClearSync.Mirroring ? " for a teammate" : ""));
            }
            catch { }
            CoopRuntime.Instance?.RoomClear.RogueDoorsOpened(__instance);
        }
    }

    /// <summary>
    /// RogueAbilitySync may replace the listener list the dispatcher returns for a game event.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(EventDispatcher), "DealList")]
    private static class Abilities_Listeners
    {
        private static void Postfix(GameEvent __0,
            ref Il2CppSystem.Collections.Generic.List<EventDispatcher.FEventRouter> __result)
            => RogueAbilitySync.AfterDealList((int)__0, ref __result);
    }

    /// <summary>
    /// Three monster paths set an ability site for their owner. The finalizer leaves the site on
    /// every path, even when entering it failed.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterActionGroupParent), nameof(MonsterActionGroupParent.GetHitPostControl))]
    private static class Abilities_PostControl
    {
        private static void Prefix(MonsterActionGroupParent __instance)
        {
            try { RogueAbilitySync.EnterSite(__instance._Owner); } catch { }
        }

        private static void Finalizer() => RogueAbilitySync.LeaveSite();
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterActionGroupParent), nameof(MonsterActionGroupParent.TenacityBrokenGetHit))]
    private static class Abilities_TenacityBroken
    {
        private static void Prefix(MonsterActionGroupParent __instance)
        {
            try { RogueAbilitySync.EnterSite(__instance._Owner); } catch { }
        }

        private static void Finalizer() => RogueAbilitySync.LeaveSite();
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(MonsterActionGroupParent), nameof(MonsterActionGroupParent.CreateManaBallProcess))]
    private static class Abilities_Defeated
    {
        private static void Prefix(MonsterActionGroupParent __instance)
        {
            try { RogueAbilitySync.EnterSite(__instance._Owner); } catch { }
        }

        private static void Finalizer() => RogueAbilitySync.LeaveSite();
    }

    /// <summary>
    /// Summons decide whether the native summon runs and fill in a call record in __state.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(LevelRoot), "SpawnSummoned")]
    private static class Summon_Spawn
    {
        private static bool Prefix(int __0, int __3, Il2CppSystem.Action<Monster> __6, Il2CppSystem.Action<Monster> __7,
            out SummonSync.Call __state)
        {
            __state = default;
            var summons = CoopRuntime.Instance?.Summons;
            if (summons == null) return true;
            try
            {
                // On an exception, the record is restored and the native spawn goes ahead.
                return summons.BeforeSpawn(__0, __6, __7, __3, out __state);
            }
            catch (Exception e)
            {
                SummonSync.Restore(ref __state);
                Log.Warn("[Summon] summon hook: " + e.Message);
                return true;
            }
        }

        private static void Postfix(int __0, Vector3 __1, Vector3 __2, int __3,
            Il2CppSystem.Collections.Generic.List<int> __5, bool __8, ref SummonSync.Call __state)
            => CoopRuntime.Instance?.Summons?.AfterSpawn(ref __state, __0, __1, __2, __3, __5, __8);

        /// <summary>
        /// Restores the record on every path, including after the postfix or an exception.
        /// </summary>
        private static void Finalizer(ref SummonSync.Call __state) => SummonSync.Restore(ref __state);
    }

    /// <summary>
    /// Only true results are narrowed, and only while helpers are present, so the check can refuse
    /// an allowed attack but never allow a refused one.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster), nameof(Monster.CheckCanAttackAbility))]
    private static class Helper_CanAttack
    {
        private static void Postfix(Monster __instance, IActor __0, ref bool __result)
        {
            if (!__result || !GameState.HelpersPresent) return;
            try { if (!HelperRules.AllowTarget(__instance, __0)) __result = false; }
            catch (Exception e) { Log.Debug("[Helper] target check: " + e.Message); }
        }
    }

    /// <summary>
    /// Each of the three helper call actions reports the helper and its target through
    /// HelperCalled.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Logic.RoguelikeAbility.RGAbility_3999.M399901), "Action")]
    private static class Helper_Call399901
    {
        private static void Postfix(Logic.RoguelikeAbility.RGAbility_3999.M399901 __instance, Monster __0)
            => HelperCalled(__instance?._Monster, __0);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Logic.RoguelikeAbility.RGAbility_3999.M399902), "Action")]
    private static class Helper_Call399902
    {
        private static void Postfix(Logic.RoguelikeAbility.RGAbility_3999.M399902 __instance, Monster __0)
            => HelperCalled(__instance?._Monster, __0);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Logic.RoguelikeAbility.RGAbility_3999.M399903), "Action")]
    private static class Helper_Call399903
    {
        private static void Postfix(Logic.RoguelikeAbility.RGAbility_3999.M399903 __instance, Monster __0)
            => HelperCalled(__instance?._Monster, __0);
    }

    /// <summary>
    /// WeakPointSync may refuse a crystal's state change through its setter.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(CrystalShieldGetHit), "_GethitState", MethodType.Setter)]
    private static class WeakPoint_CrystalState
    {
        private static bool Prefix(CrystalShieldGetHit __instance, CrystalShieldGetHit.GethitState __0)
            => WeakPointSync.AllowCrystalState(__instance, __0);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Monster1209NormalActionGroup), nameof(Monster1209NormalActionGroup.GethitBreakCallback))]
    private static class WeakPoint_CrystalBreakCallback
    {
        private static bool Prefix(Monster1209NormalActionGroup __instance)
            => WeakPointSync.AllowBreak(__instance._Owner);
    }

    /// <summary>
    /// The shield closes only if WeakPointSync allows a break for its owner; an owner that cannot
    /// be read is passed as null.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Boss1210ShieldGetHit), nameof(Boss1210ShieldGetHit.Close))]
    private static class WeakPoint_ShieldClose
    {
        private static bool Prefix(Boss1210ShieldGetHit __instance)
        {
            Monster owner = null;
            try { owner = __instance.Owner; } catch { }
            return WeakPointSync.AllowBreak(owner);
        }
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Boss1210ShieldGetHit), "SetActive")]
    private static class WeakPoint_ShieldRaised
    {
        private static void Postfix(Boss1210ShieldGetHit __instance) => WeakPointSync.ShieldRaised(__instance);
    }

    /// <summary>
    /// Interactive state changes made without saving go to World and also to Progress.
    /// </summary>
    [HarmonyPatch(typeof(InteractiveManager), "ChangeInteractiveStateAndDontSaveArchive")]
    private static class World_StateChanged
    {
        private static void Postfix(int __0, int __1)
        {
            CoopRuntime.Instance?.World.StateChanged(__0, __1);
            CoopRuntime.Instance?.Progress.Interactive(__0, __1);
        }
    }

    /// <summary>
    /// Lever use is reported to World, and World may veto a lift start.
    /// </summary>
    [HarmonyPatch(typeof(PushTrigger), nameof(PushTrigger.PushEvent))]
    private static class World_LeverUsed
    {
        private static void Postfix(PushTrigger __instance)
            => CoopRuntime.Instance?.World.LeverUsed(__instance);
    }

    [HarmonyPatch(typeof(LevelEdit.Elevator), "StartMove")]
    private static class World_LiftStart
    {
        private static bool Prefix(LevelEdit.Elevator __instance)
            => CoopRuntime.Instance?.World.BeforeLiftStart(__instance) ?? true;
    }

    /// <summary>
    /// The door, elevator bar, button and lever triggers reuse the chest trigger check for the
    /// colliding object.
    /// </summary>
    [HarmonyPatch(typeof(LevelEdit.Door), "OnTriggerEnter")]
    private static class World_DoorEnter
    {
        private static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
    }

    [HarmonyPatch(typeof(LevelEdit.Door), "OnTriggerStay")]
    private static class World_DoorStay
    {
        private static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
    }

    [HarmonyPatch(typeof(LevelEdit.Door), "OnTriggerExit")]
    private static class World_DoorExit
    {
        private static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
    }

    [HarmonyPatch(typeof(LevelEdit.Elevator_Bar), "OnTriggerEnter")]
    private static class World_BarEnter
    {
        private static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
    }

    [HarmonyPatch(typeof(LevelEdit.Elevator_Bar), "OnTriggerStay")]
    private static class World_BarStay
    {
        private static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
    }

    [HarmonyPatch(typeof(LevelEdit.Elevator_Bar), "OnTriggerExit")]
    private static class World_BarExit
    {
        private static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
    }

    [HarmonyPatch(typeof(LevelEdit.Elevator_Button), "OnTriggerEnter")]
    private static class World_ButtonEnter
    {
        private static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
    }

    [HarmonyPatch(typeof(LevelEdit.Elevator_Button), "OnTriggerExit")]
    private static class World_ButtonExit
    {
        private static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
    }

    [HarmonyPatch(typeof(PushTrigger), "OnTriggerStay")]
    private static class World_LeverStay
    {
        private static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
    }

    [HarmonyPatch(typeof(PushTrigger), "OnTriggerExit")]
    private static class World_LeverExit
    {
        private static bool Prefix(Collider __0) => ChestInteractionSafety.AllowTrigger(__0);
    }

    /// <summary>
    /// Bullet stage registrations of every kind go to PlayerShots.
    /// </summary>
    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Bullets.BulletFactory), "RegisterFollowStartStage")]
    private static class PlayerShots_FollowStage
    {
        private static void Postfix(Bullets.BulletFactory __instance)
            => CoopRuntime.Instance?.PlayerShots?.OnBulletStage(__instance);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Bullets.BulletFactory), "RegisterCustomFollowStartStage")]
    private static class PlayerShots_CustomFollowStage
    {
        private static void Postfix(Bullets.BulletFactory __instance)
            => CoopRuntime.Instance?.PlayerShots?.OnBulletStage(__instance);
    }

    [Hooks.PatchGroupAttribute("Monster")]
    [HarmonyPatch(typeof(Bullets.BulletFactory), "RegisterWorldStartStage")]
    private static class PlayerShots_WorldStage
    {
        private static void Postfix(Bullets.BulletFactory __instance)
            => CoopRuntime.Instance?.PlayerShots?.OnBulletStage(__instance);
    }

    /// <summary>
    /// With ghosts present, PvpAim may steer the default shot direction.
    /// </summary>
    [HarmonyPatch(typeof(PlayerUtility), nameof(PlayerUtility.GetDefaultShootDir))]
    private static class Pvp_ShotAim
    {
        private static void Postfix(Player __0, UnityEngine.Vector3 __1, float __2, float __3,
                                    ref UnityEngine.Vector3 __result)
        {
            if (GhostRegistry.Count == 0) return;
            if (PvpAim.TryShotDirection(__0, __1, __2, __3, out var steered)) __result = steered;
        }
    }

    /// <summary>
    /// When the native search found no lock point and ghosts exist, PvpAim may supply one; a lock
    /// the native search found is never replaced.
    /// </summary>
    [HarmonyPatch(typeof(MissilesBarrage), nameof(MissilesBarrage.FindClosedLockPoint))]
    private static class Pvp_MissileLock
    {
        private static void Postfix(ref bool __result, ref UnityEngine.Transform __1)
        {
            if (__result || GhostRegistry.Count == 0) return;
            var anchor = PvpAim.MissileLockPoint();
            if (anchor == null) return;
            __1 = anchor;
            __result = true;
        }
    }

    /// <summary>
    /// Thunder balls created by both the scatter spell and the cloud spell are passed to PvpAim
    /// after creation.
    /// </summary>
    [HarmonyPatch(typeof(LightningScatter.__c__DisplayClass7_0), "_CreatThunderBall_b__2")]
    private static class Pvp_ScatterBallAim
    {
        private static void Postfix(UnityEngine.GameObject __0, bool __result)
            => PvpAim.SteerBall(__0, __result);
    }

    [HarmonyPatch(typeof(ThunderBallCloud.__c__DisplayClass4_0), "_CreatThunderBall_b__2")]
    private static class Pvp_CloudBallAim
    {
        private static void Postfix(UnityEngine.GameObject __0, bool __result)
            => PvpAim.SteerBall(__0, __result);
    }

    /// <summary>
    /// KeepCurrencyOnRespawn is consumed once: it is copied into InDeathPenalty and cleared before
    /// BackToHUD runs, and InDeathPenalty is cleared afterwards.
    /// </summary>
    [HarmonyPatch(typeof(DeadView), nameof(DeadView.BackToHUD))]
    private static class Arena_DeathPenalty
    {
        private static void Prefix()
        {
            PvpArena.InDeathPenalty = PvpArena.KeepCurrencyOnRespawn;
            PvpArena.KeepCurrencyOnRespawn = false;
        }

        private static void Postfix() => PvpArena.InDeathPenalty = false;
    }

    [HarmonyPatch(typeof(PlayerSys), nameof(PlayerSys.ChangeCash))]
    private static class Arena_KeepCurrency
    {
        private static bool Prefix(int __0, ref bool __result)
        {
            // Inside that window a cash loss is skipped and reported as successful. Example:
            // ChangeCash(-300) keeps 300 and returns true. Gains, and calls outside the window,
            // run natively.
            if (!PvpArena.InDeathPenalty || __0 >= 0) return true;
            PvpArena.CurrencyKept++;
            Log.Info($"[PvP arena] death in the arena: kept {-__0} crystals the respawn would have taken");
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// The first text found among the arena, holiday item and ally spell tables replaces the
    /// localized string, with Loc.Chinese passed to the arena table.
    /// </summary>
    [Hooks.PatchGroupAttribute("Lifecycle")]
    [HarmonyPatch(typeof(LocalizationManager), "GetCurLocal")]
    private static class Arena_Text
    {
        private static bool Prefix(int __0, ref string __result)
        {
            var text = PvpArenaRules.Text(__0, AILimitCoop.UI.Loc.Chinese)
                ?? HolidayItems.Text(__0)
                ?? AllySpells.Text(__0);
            if (text == null) return true;
            __result = text;
            return false;
        }
    }

    /// <summary>
    /// Makes sure the arena is listed before the transfer menu loads its levels; failures are
    /// logged and the menu still loads.
    /// </summary>
    [Hooks.PatchGroupAttribute("Lifecycle")]
    [HarmonyPatch(typeof(TransferView), "LoadLevelItems")]
    private static class Arena_ListInMenu
    {
        private static void Prefix()
        {
            try { PvpArena.EnsureListed(); }
            catch (Exception e) { Log.Warn("[PvP arena] menu: " + e.Message); }
        }
    }

    /// <summary>
    /// SelectingArea is true only during OnLevelSelect for area 900090101 and is reset after; a
    /// read failure also sets it false.
    /// </summary>
    [Hooks.PatchGroupAttribute("Lifecycle")]
    [HarmonyPatch(typeof(TransferView), "OnLevelSelect")]
    private static class Arena_AreaPicture
    {
        private static void Prefix(UI_TransferLevel __0)
        {
            try { PvpArena.SelectingArea = __0 != null && __0.AreaId == 900090101; }
            catch { PvpArena.SelectingArea = false; }
        }

        private static void Postfix() => PvpArena.SelectingArea = false;
    }

    /// <summary>
    /// PvpArena may replace the transfer target before the teleport.
    /// </summary>
    [Hooks.PatchGroupAttribute("Lifecycle")]
    [HarmonyPatch(typeof(BranchView), "TransferByModel")]
    private static class Arena_Teleport
    {
        private static void Prefix(ref GameDef.TransferDefine __0)
        {
            try
            {
                __0 = PvpArena.RespawnTarget(__0);
                PvpArena.BeforeTeleport(__0);
            }
            catch (Exception e) { Log.Warn("[PvP arena] teleport: " + e.Message); }
        }
    }

    /// <summary>
    /// If the transfer belongs to an arena that cannot be built here, or a different arena is
    /// current, the player is sent to the arena's source transfer instead, when that transfer
    /// exists.
    /// </summary>
    [Hooks.PatchGroupAttribute("Lifecycle")]
    [HarmonyPatch(typeof(Transfer), "TransferPlayer")]
    private static class Arena_Arrive
    {
        private static void Prefix(ref GameDef.TransferDefine __0)
        {
            var arena = __0 is null ? null : PvpArenaRules.ByTransfer(__0.ID);
            if (arena == null) return;
            if (PvpArena.EnsureBuilt() && ReferenceEquals(PvpArena.Current, arena)) return;
            var fallback = GlobalConfig.ConfigData?.GetTransferByID(arena.SourceTransferId, null);
            if (fallback is not null)
            {
                Log.Warn("[PvP arena] " + arena.Key + " not available here; placing the player at the level's rest point");
                __0 = fallback;
            }
        }

        private static void Postfix(GameDef.TransferDefine __0)
        {
            try { PvpArena.Arrived(__0); }
            catch (Exception e) { Log.Warn("[PvP arena] arrival: " + e.Message); }
        }
    }

    /// <summary>
    /// Mod data is stripped before serialization and put back afterwards. The array order ties each
    /// saved value to its restore call, and the provisional save below does the same.
    /// </summary>
    [HarmonyPatch(typeof(ArchiveManager), "GetSerializeBytes")]
    private static class ArchiveManager_ArenaSave
    {
        private static void Prefix(out object[] __state)
            => __state = new[] { PvpArena.ScrubForSave(), HolidayItems.ScrubForSave(), AllySpells.ScrubForSave() };

        private static void Postfix(object[] __state)
        {
            PvpArena.RestoreAfterSave(__state?[0]);
            HolidayItems.RestoreAfterSave(__state?[1]);
            AllySpells.RestoreAfterSave(__state?[2]);
        }
    }

    [HarmonyPatch(typeof(ArchiveManager), "GetProvisionalSerializeBytes")]
    private static class ArchiveManager_ArenaProvisionalSave
    {
        private static void Prefix(out object[] __state)
            => __state = new[] { PvpArena.ScrubForSave(), HolidayItems.ScrubForSave(), AllySpells.ScrubForSave() };

        private static void Postfix(object[] __state)
        {
            PvpArena.RestoreAfterSave(__state?[0]);
            HolidayItems.RestoreAfterSave(__state?[1]);
            AllySpells.RestoreAfterSave(__state?[2]);
        }
    }

    /// <summary>
    /// With ghosts present, PvpCombat may force an attack to be allowed; it never refuses one.
    /// </summary>
    [HarmonyPatch(typeof(Player), "CheckCanAttackAbility")]
    private static class Pvp_AttackFilter
    {
        private static bool Prefix(Player __instance, IActor __0, ref bool __result)
        {
            if (GhostRegistry.Count == 0 || !PvpCombat.OpensAttack(__instance, __0)) return true;
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Poison buffs are tracked by pointer. During a PvP poison's refresh InPvpStatusDamage is set,
    /// so code called from the refresh can tell it apart.
    /// </summary>
    [HarmonyPatch(typeof(BuffPoison), "OnEnter")]
    private static class Pvp_PoisonStart
    {
        private static void Postfix(BuffPoison __instance)
        {
            if (__instance is not null) PvpCombat.PoisonStarted(__instance.Pointer);
        }
    }

    [HarmonyPatch(typeof(BuffPoison), "OnExit")]
    private static class Pvp_PoisonEnd
    {
        private static void Prefix(BuffPoison __instance)
        {
            if (__instance is not null) PvpCombat.PoisonEnded(__instance.Pointer);
        }
    }

    [HarmonyPatch(typeof(BuffPoison), "OnFixedRefresh")]
    private static class Pvp_PoisonTick
    {
        private static void Prefix(BuffPoison __instance)
            => PvpCombat.InPvpStatusDamage = __instance is not null && PvpCombat.IsPvpPoison(__instance.Pointer);

        private static void Postfix() => PvpCombat.InPvpStatusDamage = false;
    }

    /// <summary>
    /// Bleed bursts set the same flag when the status came from PvP, and such bursts are counted.
    /// </summary>
    [HarmonyPatch(typeof(BuffPuncture), "OnEnter")]
    private static class Pvp_BleedBurst
    {
        private static void Prefix()
        {
            PvpCombat.InPvpStatusDamage = PvpCombat.StatusFromPvp();
            if (PvpCombat.InPvpStatusDamage) PvpCombat.StatusEffects++;
        }

        private static void Postfix() => PvpCombat.InPvpStatusDamage = false;
    }

    /// <summary>
    /// While a PvP hit is being applied, the hostile damage ratio is replaced by the active ratio.
    /// </summary>
    [HarmonyPatch(typeof(ActorUtility), "GetHostileDamageRatio", new[] { typeof(IActor), typeof(IActor) })]
    private static class Pvp_DamageRatio
    {
        private static bool Prefix(ref float __result)
        {
            if (!PvpCombat.ApplyingPvpHit) return true;
            __result = PvpCombat.ActiveDamageRatio;
            return false;
        }
    }

    [HarmonyPatch(typeof(Global), "DealExcuteHint")]
    private static class Pvp_ExcuteHint
    {
        private static void Postfix(Global __instance) => PvpFinishers.AfterExcuteHint(__instance);
    }

    /// <summary>
    /// PvpLock makes a remote player count as a target and supplies it as the target actor and lock
    /// point, but only where the native answer was false or null.
    /// </summary>
    [HarmonyPatch(typeof(Player), "IsTarget")]
    private static class PvpLock_IsTarget
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (__result || PvpLock.ForSpell(__instance) == null) return;
            __result = true;
        }
    }

    [HarmonyPatch(typeof(Player), "GetTargetActor")]
    private static class PvpLock_TargetActor
    {
        private static void Postfix(Player __instance, ref IActor __result)
        {
            if (__result is not null) return;
            var remote = PvpLock.ForSpell(__instance);
            if (remote == null) return;
            try { __result = remote.PlayerComp.Cast<IActor>(); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Player), "GetTargetPoint")]
    private static class PvpLock_TargetPoint
    {
        private static bool Prefix(Player __instance, ref LockPoint __result)
        {
            var remote = PvpLock.ForSpell(__instance);
            if (remote == null) return true;
            LockPoint point = PvpLock.LockPointOf(remote);
            if (point == null) return true;
            // Counted as an action turn inside an action scope, and as a spell aim when outside
            // dot handling.
            if (PvpLock.InAction) PvpLock.ActionTurns++;
            else if (!PvpLock.InDot) PvpLock.SpellAims++;
            __result = point;
            return false;
        }
    }

    /// <summary>
    /// The dot scope opens only when a lock target exists and resolves to a current remote. The
    /// finalizer closes exactly the scopes that the prefix opened.
    /// </summary>
    [HarmonyPatch(typeof(Global), "DealTargetPoint")]
    private static class PvpLock_Dot
    {
        private static void Prefix(out bool __state)
        {
            __state = PvpLock.HasTarget && PvpLock.Current() != null;
            if (__state)
            {
                PvpLock.InDot = true;
                PvpLock.EnterSpell();
            }
        }

        private static void Finalizer(bool __state)
        {
            if (__state)
            {
                PvpLock.ExitSpell();
                PvpLock.InDot = false;
            }
        }
    }

    /// <summary>
    /// Rolls and action-group late updates open move and action scopes, with a token passed to the
    /// finalizer.
    /// </summary>
    [HarmonyPatch(typeof(PlayerRollState), "DoRolling")]
    private static class PvpLock_Roll
    {
        private static void Prefix(out bool __state) => __state = PvpLock.EnterMove();
        private static void Finalizer(bool __state) => PvpLock.ExitMove(__state);
    }

    [HarmonyPatch(typeof(PlayerActionGroupParent), "OnLateUpdate")]
    private static class PvpLock_ActionTurn
    {
        private static void Prefix(out bool __state) => __state = PvpLock.EnterAction();
        private static void Finalizer(bool __state) => PvpLock.ExitAction(__state);
    }

    /// <summary>
    /// Each spell method below runs inside a PvpLock spell scope, and the finalizer closes it even
    /// when the spell throws.
    /// </summary>
    [HarmonyPatch(typeof(SimpleLightning), "Behavior")]
    private static class PvpLock_SimpleLightning
    {
        private static void Prefix() => PvpLock.EnterSpell();
        private static void Finalizer() => PvpLock.ExitSpell();
    }

    [HarmonyPatch(typeof(LightingAttack), "UseSuccess")]
    private static class PvpLock_LightingAttack
    {
        private static void Prefix() => PvpLock.EnterSpell();
        private static void Finalizer() => PvpLock.ExitSpell();
    }

    [HarmonyPatch(typeof(LightingSpear), "_DoAction_b__10_1")]
    private static class PvpLock_LightingSpear
    {
        private static void Prefix() => PvpLock.EnterSpell();
        private static void Finalizer() => PvpLock.ExitSpell();
    }

    [HarmonyPatch(typeof(NecroLaser), "UseSuccess")]
    private static class PvpLock_NecroLaser
    {
        private static void Prefix() => PvpLock.EnterSpell();
        private static void Finalizer() => PvpLock.ExitSpell();
    }

    [HarmonyPatch(typeof(NecroLaser.__c__DisplayClass3_2), "_UseSuccess_b__2")]
    private static class PvpLock_NecroLaserBeam
    {
        /// <summary>
        /// The beam closure also turns the caster to face the lock before the beam fires.
        /// </summary>
        private static void Prefix()
        {
            PvpLock.EnterSpell();
            PvpLock.FaceForBeam();
        }

        private static void Finalizer() => PvpLock.ExitSpell();
    }

    [HarmonyPatch(typeof(NecroEnergyBall), "_DoAction_b__2_0")]
    private static class PvpLock_NecroEnergyBall
    {
        private static void Prefix() => PvpLock.EnterSpell();
        private static void Finalizer() => PvpLock.ExitSpell();
    }

    [HarmonyPatch(typeof(FlameSweep), "HandUpdate")]
    private static class PvpLock_FlameSweepHand
    {
        private static void Prefix() => PvpLock.EnterSpell();
        private static void Finalizer() => PvpLock.ExitSpell();
    }

    [HarmonyPatch(typeof(FlameSweep), "PostUpdate")]
    private static class PvpLock_FlameSweepPost
    {
        private static void Prefix() => PvpLock.EnterSpell();
        private static void Finalizer() => PvpLock.ExitSpell();
    }

    [HarmonyPatch(typeof(HeavenFlame), "_DoAction_b__13_0")]
    private static class PvpLock_HeavenFlame
    {
        private static void Prefix() => PvpLock.EnterSpell();
        private static void Finalizer() => PvpLock.ExitSpell();
    }

    [HarmonyPatch(typeof(HeavenFlame.__c__DisplayClass13_0), "_DoAction_b__3")]
    private static class PvpLock_HeavenFlameFire
    {
        private static void Prefix() => PvpLock.EnterSpell();
        private static void Finalizer() => PvpLock.ExitSpell();
    }

    [HarmonyPatch(typeof(FurnaceOrder.__c__DisplayClass9_0), "_CreateSinglePhantom_b__2")]
    private static class PvpLock_FurnacePhantom
    {
        private static void Prefix() => PvpLock.EnterSpell();
        private static void Finalizer() => PvpLock.ExitSpell();
    }

    [HarmonyPatch(typeof(MissilesBarrage.__c__DisplayClass6_0), "_CreatBullet_b__2")]
    private static class PvpLock_MissileHoming
    {
        private static void Prefix() => PvpLock.EnterSpell();
        private static void Finalizer() => PvpLock.ExitSpell();
    }

    [HarmonyPatch(typeof(HeavenFlame.__c__DisplayClass13_0), "_DoAction_b__1")]
    private static class PvpLock_HeavenFlameBullet
    {
        private static void Prefix() => PvpLock.EnterSpell();
        private static void Finalizer() => PvpLock.ExitSpell();
    }

    [HarmonyPatch(typeof(FurnaceOrder), "UseSuccess")]
    private static class PvpLock_FurnaceOrder
    {
        private static void Prefix() => PvpLock.EnterSpell();
        private static void Finalizer() => PvpLock.ExitSpell();
    }

    /// <summary>
    /// These counters back the Hooks properties MagicPressesAccepted and MagicPressesDropped.
    /// </summary>
    [HarmonyPatch(typeof(Player), "AddEvent")]
    private static class Player_AddEvent_MagicDiagnostics
    {
        internal static int Accepted;
        internal static int Dropped;
        private static int _logged;
    }
}
