/*
 * Declares the mod's settings as static BepInEx config entries and binds them all in one Bind
 * call. Bind must run before any entry, EffectivePort or EffectiveDifficulty is read, because
 * until then the fields are null. Everyday options go into the ConfigFile passed in. Network
 * tuning, most gameplay switches and debug aids go into a second file beside it, which is only
 * read, so those entries keep their defaults unless that file is present. Bind also moves an old
 * tuning into the Difficulty setting when that key was never written, then clears leftover keys
 * from the main file.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using AILimitCoop.Game;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP.UnityEngine;
using HarmonyLib;
using AILimitCoop.Net;
using AILimitCoop.UI;
using AILimitCoop.Util;

namespace AILimitCoop
{
    /// <summary>
    /// Static holder with no instance state: every reader of settings shares these fields, and Bind
    /// assigns them once.
    /// </summary>
    public static class CoopConfig
    {
        // General
        public static ConfigEntry<string> PlayerName;
        /// <summary>
        /// PublicGame, AskBeforeJoin, ShowJoinCode and ShowPrivateGames are bound in the main
        /// file's General section, after MaxPlayers.
        /// </summary>
        public static ConfigEntry<bool> PublicGame;
        public static ConfigEntry<bool> AskBeforeJoin;
        public static ConfigEntry<bool> ShowJoinCode;
        public static ConfigEntry<bool> ShowPrivateGames;
        public static ConfigEntry<string> PlayerEmblem;
        /// <summary>
        /// Defaults to UDP. Per its description, JoinAddress is read as ip:port or as a 64-bit
        /// Steam id, depending on this choice.
        /// </summary>
        public static ConfigEntry<TransportKind> Transport;
        /// <summary>
        /// Read through EffectivePort, where a per-instance profile port takes precedence over this
        /// value.
        /// </summary>
        public static ConfigEntry<int> Port;
        public static ConfigEntry<string> JoinAddress;
        /// <summary>
        /// Its AcceptableValueRange limits it to 2..16, with 8 as the default; the count includes
        /// the host.
        /// </summary>
        public static ConfigEntry<int> MaxPlayers;

        // Keys
        public static ConfigEntry<KeyCode> ToggleMenuKey;
        public static ConfigEntry<KeyCode> HostKey;
        public static ConfigEntry<KeyCode> JoinKey;
        public static ConfigEntry<KeyCode> LeaveKey;

        // Network (advanced)
        public static ConfigEntry<float> PlayerSendRate;
        public static ConfigEntry<float> MonsterSendRate;
        public static ConfigEntry<float> NetworkDiagnosticsInterval;
        public static ConfigEntry<bool> SteamNewNetworking;
        /// <summary>
        /// Range 0..0.5 seconds, default 0.1.
        /// </summary>
        public static ConfigEntry<float> InterpolationDelay;
        public static ConfigEntry<float> GhostAnimSmoothing;
        public static ConfigEntry<float> GhostAnimCrossFade;

        // Gameplay
        public static ConfigEntry<bool> SyncMonsters;                  // off: shared players, private monsters
        public static ConfigEntry<bool> SyncEnemyBreakState;           // stagger gauge + breaking on a game we don't simulate
        public static ConfigEntry<bool> SyncEnemyEffects;              // attack effects / sounds / trails of enemies we don't simulate
        public static ConfigEntry<bool> SyncPlayerEffects;             // spell/skill/art effects of other players
        public static ConfigEntry<bool> SyncPlayerProjectiles;         // flying projectiles of other players' spells and skills (visual only)
        public static ConfigEntry<bool> SyncPlayerWorldEffects;        // the effects abilities put into the world: a lightning strike, its impact, a buff's flash, a slash
        public static ConfigEntry<bool> SyncRogueLayout;
        public static ConfigEntry<bool> AssistBossWake;
        public static ConfigEntry<bool> SyncRogueTrials;
        public static ConfigEntry<bool> SyncRogueStageExits;
        public static ConfigEntry<bool> SyncExecutions;                // a teammate's backstab / execution damages the monster on your screen
        public static ConfigEntry<bool> SyncRoomClears;                // a DLC room is open on one game and not the other
        /// <summary>
        /// The three per-extra-player numbers are only consulted through EffectiveDifficulty,
        /// together with the Difficulty preset. They are also what the migration in Bind inspects
        /// and rewrites.
        /// </summary>
        public static ConfigEntry<float> EnemyHpPerExtraPlayer;
        /// <summary>
        /// Bound in the main file, unlike most gameplay switches, with Balanced as the default.
        /// When the migration in Bind fires, it is switched to Custom.
        /// </summary>
        public static ConfigEntry<DifficultyPreset> Difficulty;
        public static ConfigEntry<float> BossHpPerExtraPlayer;
        public static ConfigEntry<float> BreakResistPerExtraPlayer;
        /// <summary>
        /// AllowPvp, PvpDamage and PvpArena live in the main file. The gameplay entries from
        /// GhostTargeting onward live in the dev file.
        /// </summary>
        public static ConfigEntry<bool> AllowPvp;
        public static ConfigEntry<PvpDamagePreset> PvpDamage;
        public static ConfigEntry<bool> PvpArena;
        public static ConfigEntry<bool> GhostTargeting;
        /// <summary>
        /// HitDetection and ReachCheck are enums bound in the dev file, defaulting to Auto and On.
        /// </summary>
        public static ConfigEntry<HitDetectionMode> HitDetection;
        public static ConfigEntry<ReachCheckMode> ReachCheck;
        /// <summary>
        /// Range 0..1.3 metres, default 0.4.
        /// </summary>
        public static ConfigEntry<float> ReachTolerance;
        public static ConfigEntry<float> ReachBodyRadius;
        public static ConfigEntry<bool> GhostEquipment;
        public static ConfigEntry<bool> GhostCollision;                // off: players pass through each other
        public static ConfigEntry<bool> ShowFallenPlayers;             // a downed player stays where they fell, and turns to mud
        public static ConfigEntry<bool> SyncWeakPoints;                // host only; a boss's weak points (shields, crystals) are shared
        public static ConfigEntry<bool> CutsceneSpacing;               // players put on one spot step apart afterwards; a teammate inside this player is hidden during the cutscene

        // UI
        public static ConfigEntry<bool> ForceRunInBackground;          // required for two instances on one PC
        /// <summary>
        /// EnableOverlay is also a dev-file entry; everything else in this group is bound in the
        /// main file.
        /// </summary>
        public static ConfigEntry<bool> EnableOverlay;
        public static ConfigEntry<bool> ShowHud;                       // party cards while the menu is closed
        public static ConfigEntry<float> HudScale;                     // multiplies the resolution-based factor
        public static ConfigEntry<float> HudOpacity;                   // panel background only
        public static ConfigEntry<PartyHudCorner> HudCorner;
        public static ConfigEntry<MenuSize> MenuSize;                  // co-op menu size override
        public static ConfigEntry<PadButtons> PadButtons;              // controller button names and shapes in the overlay
        public static ConfigEntry<bool> AllyHealthBars;                // health bar above allies near the player
        public static ConfigEntry<float> AllyHealthBarDistance;       // metres; beyond this they show no bar
        public static ConfigEntry<bool> AllyHealthBarNames;            // name above their bar
        public static ConfigEntry<bool> ShowAllySync;                  // teammates' sync bar under their health, and over their head
        public static ConfigEntry<bool> ShowChat;                      // party chat and the chat key
        /// <summary>
        /// ChatKey, PingKey, PadPing and PadPingModifier are written to the Keys section of the
        /// main file, not UI.
        /// </summary>
        public static ConfigEntry<KeyCode> ChatKey;
        public static ConfigEntry<KeyCode> PingKey;                    // mark what you are looking at
        public static ConfigEntry<bool> ShowPings;                     // draw them on other players' screens
        public static ConfigEntry<string> PlayerColor;                 // your colour in the party, as everyone sees it
        public static ConfigEntry<bool> PadPing;                       // hold ControllerPingButton + R3 pings; off leaves R3 as lock-on always
        public static ConfigEntry<string> PadPingModifier;             // the held button: the game's modifier (LT by default, does nothing alone) or a pad button
        public static ConfigEntry<bool> ShowMenuOnStart;

        /// <summary>
        /// Serves both as the bound default of PlayerName and as the value EffectivePlayerName
        /// skips, so a name left unchanged falls through to the Steam name. The comparison is
        /// ordinal and case-sensitive, so "player" in lower case counts as a chosen name.
        /// </summary>
        public const string DefaultPlayerName = "Player";

        /// <summary>
        /// All debug entries below are bound in the dev file.
        /// </summary>
        public static ConfigEntry<bool> Verbose;
        public static ConfigEntry<bool> DevCommands;
        /// <summary>
        /// Defaults to the comma-separated list "Lifecycle,Ghost,Monster,Hit,Overlay".
        /// </summary>
        public static ConfigEntry<string> PatchGroups;
        /// <summary>
        /// The three simulation values default to 0 and are capped at 500 ms, 200 ms and 50 percent
        /// respectively.
        /// </summary>
        public static ConfigEntry<int> SimulatedLatencyMs;
        public static ConfigEntry<int> SimulatedJitterMs;
        public static ConfigEntry<int> SimulatedPacketLossPercent;

        /// <summary>
        /// Looked up in the same directory as the main config file; see Bind.
        /// </summary>
        public const string DevFileName = "com.ailimit.coop.dev.cfg";

        /// Single source of truth for the difficulty. The numbers live in the synced `Difficulty`
        /// entry now, but the individual `EnemyHpPerExtraPlayer` etc. entries stay bound so old
        /// configs still read -- `Difficulty` only starts at Custom for someone who already tuned
        /// those, and the migration below copies their value across.
        public static DifficultySettings EffectiveDifficulty =>
            CoopDifficulty.For(Difficulty.Value, EnemyHpPerExtraPlayer.Value,
                BossHpPerExtraPlayer.Value, BreakResistPerExtraPlayer.Value);

        /// <summary>
        /// A positive profile port overrides the configured one: a profile port of 7778 gives 7778,
        /// while 0 or a negative value falls back to Port, 7777 by default. Reading Port.Value here
        /// means Bind must have run unless the profile supplies a port.
        /// </summary>
        public static int EffectivePort =>
            InstanceProfile.Port > 0 ? InstanceProfile.Port : Port.Value;

        public static string EffectivePlayerName
        {
            // Resolves the name in priority order: per-instance profile name, then a configured
            // name, then the Steam name, then the default.
            get
            {
                // Any non-empty profile name wins, even one made only of whitespace, since only
                // IsNullOrEmpty is checked here.
                if (!string.IsNullOrEmpty(InstanceProfile.PlayerName)) return InstanceProfile.PlayerName;
                // The null-conditional lets this run before Bind: an unbound PlayerName yields
                // null and the lookup moves on.
                var configured = PlayerName?.Value;
                // A configured name counts only when it has visible characters and differs from
                // DefaultPlayerName. For example, with PlayerName left at "Player" and no profile
                // name, the lookup goes on to the Steam name.
                if (!string.IsNullOrWhiteSpace(configured) && configured != DefaultPlayerName) return configured;
                var steam = SteamPresence.LocalName;
                // Falls back to "Player" when there is no usable Steam name either. The result is
                // therefore never null or blank, except when the profile name was whitespace.
                return !string.IsNullOrWhiteSpace(steam) ? steam : DefaultPlayerName;
            }
        }

        // Did the dev file exist when this session started?
        public static bool DevFile { get; private set; }

        // How many orphaned entries were cleared from the config file when binding.
        public static int RetiredDropped { get; private set; }

        /// <summary>
        /// Must be called once, before any entry is read. Order matters in two places: the
        /// Difficulty check reads the raw main file before anything is bound, and DropRetired runs
        /// only after every main-file entry has been bound.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // When the config path has no directory, GetDirectoryName yields null. The "" fallback
            // then makes the dev path the bare file name, resolved against the working directory.
            string devPath = Path.Combine(Path.GetDirectoryName(cfg.ConfigFilePath) ?? "", DevFileName);
            // Recorded before the dev ConfigFile is constructed, so it reflects only whether the
            // file was already on disk.
            DevFile = File.Exists(devPath);
            // saveOnInit false and SaveOnConfigSet false keep binding from writing this file, so
            // the advanced entries never create it, and setting a value does not save it by
            // itself. The entries hold whatever the file contains, or their defaults.
            var adv = new ConfigFile(devPath, false){SaveOnConfigSet = false};
            // An existing config written before the Difficulty setting existed.
            bool adoptPlayerValues = false;
            // True only when the main file already exists and has no line whose first non-blank
            // text is the key Difficulty followed by "=". A "## Difficulty" comment or a key such
            // as DifficultyX does not match. A missing file, as on a first run, gives false, and
            // an IOException also leaves it false. The file is read before any Bind, because
            // binding can save it with a fresh Difficulty line and hide an old config.
            try { adoptPlayerValues = File.Exists(cfg.ConfigFilePath) && !Regex.IsMatch(File.ReadAllText(cfg.ConfigFilePath), @"^\s*Difficulty\s*=", RegexOptions.Multiline); }
            catch (IOException) { }

            // The default comes from DefaultName, which returns DefaultPlayerName, so an untouched
            // entry holds exactly the value EffectivePlayerName skips.
            PlayerName = cfg.Bind("General", "PlayerName", DefaultName(),
                "Name shown to other players.");
            Transport = cfg.Bind("General", "Transport", TransportKind.UDP,
                "UDP: connect by IP address (LAN, VPN such as ZeroTier/Radmin/Hamachi, or a forwarded port).\n" +
                "Steam: host and join through your Steam friends list - no address or port forwarding needed.");
            Port = cfg.Bind("General", "Port", 7777,
                "UDP port to host on (and default port when joining).");
            JoinAddress = cfg.Bind("General", "JoinAddress", "127.0.0.1:7777",
                "Address used by the Join key / menu. UDP: ip:port. Steam: the host's 64-bit Steam id.");
            // AcceptableValueRange makes BepInEx clamp an out-of-range value from the file into
            // 2..16.
            MaxPlayers = cfg.Bind("General", "MaxPlayers", 8,
                new ConfigDescription(
                    "Maximum players in a hosted session, including the host. More than two is experimental; up to 16 allowed for stress testing.",
                    new AcceptableValueRange<int>(2, 16)));
            PublicGame = cfg.Bind("General", "PublicGame", false,
                "Steam: list your game in FIND GAMES so anyone with the mod can join. Off: only friends and players with your join code.");
            AskBeforeJoin = cfg.Bind("General", "AskBeforeJoin", true,
                "Steam: players who aren't your Steam friends wait until you accept them in the party menu. Off: they join straight away.");
            ShowJoinCode = cfg.Bind("General", "ShowJoinCode", false,
                "Show your join code in the party menu. Off: it shows as ***** (for streaming) but can still be copied.");
            ShowPrivateGames = cfg.Bind("General", "ShowPrivateGames", true,
                "List private games in FIND GAMES (no host name; they need the host's code). Off: public games only.");

            // The four session hotkeys default to F5 through F8 and are stored in the Keys
            // section.
            ToggleMenuKey = cfg.Bind("Keys", "ToggleMenu", KeyCode.F5, "Show/hide the co-op menu.");
            HostKey       = cfg.Bind("Keys", "Host", KeyCode.F6, "Start hosting a session.");
            JoinKey       = cfg.Bind("Keys", "Join", KeyCode.F7, "Join the session at JoinAddress.");
            LeaveKey      = cfg.Bind("Keys", "Leave", KeyCode.F8, "Leave / stop the current session.");

            // Advanced settings live in the dev file.
            PlayerSendRate = adv.Bind("Network", "PlayerSendRate", 30f,
                new ConfigDescription("How many times per second your character state is sent.",
                    new AcceptableValueRange<float>(5f, 60f)));
            // Send rates are bounded to 5..60 for the player and 5..30 for monsters, so neither
            // can be zero.
            MonsterSendRate = adv.Bind("Network", "MonsterSendRate", 15f,
                new ConfigDescription("Host only: how many times per second monster states are sent.",
                    new AcceptableValueRange<float>(5f, 30f)));
            SteamNewNetworking = adv.Bind("Network", "SteamNewNetworking", true,
                "Use Steam's newer networking (it can route over Valve's relays) with players who have it too. Off: only the older one, as before 0.4.6.");
            // Stored under the key DiagnosticsInterval, not the field's name. Range 0..300
            // seconds, where 0 turns off the periodic summary, per its description.
            NetworkDiagnosticsInterval = adv.Bind("Network", "DiagnosticsInterval", 30f,
                new ConfigDescription("Seconds between networking summaries in LogOutput.log. 0 disables periodic summaries; counters and rate-limited send failures remain active.",
                    new AcceptableValueRange<float>(0f, 300f)));
            InterpolationDelay = adv.Bind("Network", "InterpolationDelay", 0.1f,
                new ConfigDescription("Seconds of buffering applied to remote characters. Higher is smoother but adds visual latency.",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            // These two have no range, so any float the dev file holds is accepted; their
            // descriptions treat 0 as off.
            GhostAnimSmoothing = adv.Bind("Network", "GhostAnimSmoothing", 0.08f,
                "Seconds of easing applied to another player's animation blending. Updates arrive at the send rate, so writing them straight through makes movement look stepped. 0 disables.");
            GhostAnimCrossFade = adv.Bind("Network", "GhostAnimCrossFade", 0.06f,
                "Seconds to fade when another player's animation state changes, instead of cutting. 0 disables.");

            // From here through SyncExecutions, every gameplay switch is a dev-file entry
            // defaulting to true.
            SyncMonsters = adv.Bind("Gameplay", "SyncMonsters", true,
                "Share enemies, so everyone fights the same ones. Off: each player fights their own copy of every enemy and only the players themselves are shared.");
            SyncEnemyBreakState = adv.Bind("Gameplay", "SyncEnemyBreakState", true,
                "Show the stagger gauge of enemies another player's game runs, and break them when it breaks there, so an execution can be offered. Disable if a broken enemy misbehaves on your machine.");
            SyncEnemyEffects = adv.Bind("Gameplay", "SyncEnemyEffects", true,
                "Show the attack effects, attack sounds and weapon trails of enemies that another player's game runs. Cosmetic only; disable if it causes problems.");
            SyncPlayerEffects = adv.Bind("Gameplay", "SyncPlayerEffects", true,
                "Show the spell, skill and weapon-art effects of the other players. Cosmetic only.");
            SyncPlayerProjectiles = adv.Bind("Gameplay", "SyncPlayerProjectiles", true,
                new ConfigDescription("Show the flying projectiles of other players' spells and skills. The copy is visual only: it cannot hit anyone, and damage is unaffected."));
            SyncPlayerWorldEffects = adv.Bind("Gameplay", "SyncPlayerWorldEffects", true,
                new ConfigDescription("Show the effects other players' abilities put into the world: a lightning strike where it was aimed, its impact, a buff flash, a weapon art's slash, a spell's flames on their blade. Visual only."));
            SyncRogueLayout = adv.Bind("Gameplay", "SyncRogueLayout", true,
                "Furnace of War: every player fights the same rooms in a run, and the second stage is made of the same maps for everyone. Off makes each game roll its own, and each player then plays every stage alone.");
            AssistBossWake = adv.Bind("Gameplay", "AssistBossWake", true,
                "While the host is dead and spectating, a boss starts for the living player standing in front of it. Off leaves a run unfinishable once the host is down.");
            SyncRoomClears = adv.Bind("Gameplay", "SyncRoomClears", true,
                "When a DLC room is cleared on another player's game and not on yours - a Furnace room whose doors stay shut, a Boss Rush room with no exit rift - open it on yours too.");
            SyncRogueTrials = adv.Bind("Gameplay", "SyncRogueTrials", true,
                "Furnace of War: a spectating player's game enters a trial when a teammate does, so the arena and its boss exist for the game that simulates them. Living players always enter their own.");
            SyncRogueStageExits = adv.Bind("Gameplay", "SyncRogueStageExits", true,
                "Furnace of War: when a teammate takes the portal to the next stage while you are down, you get up and follow them instead of being left behind, which ended your run. Living players are told and take the portal themselves.");
            SyncExecutions = adv.Bind("Gameplay", "SyncExecutions", true,
                "An execution (finisher) of a broken enemy, or a backstab, on an enemy that another player's game runs deals your damage there. Without it they do no damage. Executions are new in 0.3.0 and backstabs in 0.3.1; turn it off if either misbehaves in co-op.");
            // Bound before the three numbers below. The migration that follows them can still
            // overwrite this value, since it runs after all four are bound.
            Difficulty = cfg.Bind("Gameplay", "Difficulty", DifficultyPreset.Balanced,
                "Host setting, shared when players join. How much tougher enemies get for each extra player in the same area. Balanced: enemies +75% and bosses +100% HP per extra player, stagger/sync-rate breaks +50% harder per extra player. Hard: enemies +100%, bosses +150%, breaks +100% harder. Challenge: enemies +150%, bosses +200%, breaks +150% harder. Custom: the three values below. Change before hosting a new session.");
            // Used when Difficulty is Custom.
            EnemyHpPerExtraPlayer = cfg.Bind("Gameplay", "EnemyHpPerExtraPlayer", 0.5f,
                new ConfigDescription("Difficulty = Custom only. Extra HP for ordinary enemies per extra player in the area: 0.5 = +50%, 0 disables. Combat locks the maximum until rest/reset.", new AcceptableValueRange<float>(0f, 2f)));
            // Default 1 and range 0..2, the same range as the other two custom numbers.
            BossHpPerExtraPlayer = cfg.Bind("Gameplay", "BossHpPerExtraPlayer", 1f,
                new ConfigDescription("Difficulty = Custom only. Extra HP for bosses and mini-bosses per extra player in the area: 1 = +100%.", new AcceptableValueRange<float>(0f, 2f)));
            // Default 0.5, range 0..2. Per its description the divisor is 1 + value × (players −
            // 1); for example, 0.5 with three players gives 1 + 0.5 × 2 = 2, which halves gauge
            // damage.
            BreakResistPerExtraPlayer = cfg.Bind("Gameplay", "BreakResistPerExtraPlayer", 0.5f,
                new ConfigDescription("Difficulty = Custom only. How much slower enemies stagger and lose sync rate per extra player: damage to those gauges is divided by 1 + this x (players - 1). 0 = the game's own rate.", new AcceptableValueRange<float>(0f, 2f)));
            // Migration: someone who tuned the old [Gameplay] numbers keeps that tuning. A value is only
            // carried over once it is genuinely off the stated default, so an untouched config still
            // reads Balanced; and only when Difficulty itself was never set, so an explicit choice wins.
            if (adoptPlayerValues && Math.Abs(EnemyHpPerExtraPlayer.Value - 0.5f) > 0.001f)
            {
                // Worked case: an old file with EnemyHpPerExtraPlayer = 1.2 and no Difficulty line
                // differs from 0.5 by 0.7. Difficulty becomes Custom, the boss value becomes 1.2
                // and break resistance becomes 0. With 0.5, or anything within 0.001 of it,
                // nothing changes and Difficulty keeps its Balanced default.
                Difficulty.Value = DifficultyPreset.Custom;
                // Copies the enemy value over whatever boss value the old file stored, replacing
                // it.
                BossHpPerExtraPlayer.Value = EnemyHpPerExtraPlayer.Value;
                BreakResistPerExtraPlayer.Value = 0f;                             // breaks left at the game's own rate
            }
            // Default true; per its description, a host setting shared with joining players.
            AllowPvp = cfg.Bind("Gameplay", "AllowPvp", true,
                "Host setting, shared when players join. Lets players turn PvP on for themselves (party menu, Rules). PvP only ever applies between two players who have both turned it on, and it starts off in every session. Off: no one in your sessions can turn it on.");
            PvpDamage = cfg.Bind("Gameplay", "PvpDamage", PvpDamagePreset.Standard,
                "Host setting, shared when players join. How hard players hit each other in PvP, as a share of an attack's usual damage (player attacks are tuned for fighting enemies, so at full strength a few hits end a duel). Low: weapons 35%, spells and items 20%. Standard: weapons 50%, spells and items 30%. High: weapons 75%, spells and items 50%. Full: 100% (enemy-strength damage).");
            PvpArena = cfg.Bind("Gameplay", "PvpArena", true,
                "Add the PvP Arena to the teleport menu, under PvP.");
            // GhostTargeting through GhostCollision are dev-file entries again; GhostCollision is
            // the only one in that run that defaults to false.
            GhostTargeting = adv.Bind("Gameplay", "GhostTargeting", true,
                "Enemies pick which player to attack by who hurts them and who is close, as they would among allies in the base game. Off: an enemy only attacks the player whose game runs it.");
            HitDetection = adv.Bind("Gameplay", "HitDetection", HitDetectionMode.Auto,
                "How monster attacks against remote players are resolved. Leave on Auto unless you know what you are doing.");
            // Three modes, per its description: On, LogOnly and Off.
            ReachCheck = adv.Bind("Gameplay", "ReachCheck", ReachCheckMode.On,
                "An enemy's weapon swing that another player's game ran against your lagged character misses when, on your own screen, you were clearly out of its reach on the frame it struck (protocol 48; weapon swings only, never slams, spells or projectiles). LogOnly logs what would miss and applies every hit. Off: every forwarded hit lands, as before.");
            // Range 0..1.3 m. ReachBodyRadius below is limited to 0.2..1.5 m, with 0.45 by
            // default.
            ReachTolerance = adv.Bind("Gameplay", "ReachTolerance", 0.4f,
                new ConfigDescription("Reach check: base leeway in metres beyond the swing and your body. Size and movement terms are added; the total stays within 0.3-1.3 m.",
                    new AcceptableValueRange<float>(0f, 1.3f)));
            ReachBodyRadius = adv.Bind("Gameplay", "ReachBodyRadius", 0.45f,
                new ConfigDescription("Reach check: the radius of your character's body around its root, in metres.",
                    new AcceptableValueRange<float>(0.2f, 1.5f)));
            GhostEquipment = adv.Bind("Gameplay", "GhostEquipment", true,
                "Show other players' armour and weapons. Turn off if other players' characters fail to appear.");
            ShowFallenPlayers = adv.Bind("Gameplay", "ShowFallenPlayers", true,
                "When another player dies, their character stays where they fell and turns to mud like a death in the game, then disappears until they are revived. Turn off to keep the old behaviour.");
            SyncWeakPoints = adv.Bind("Gameplay", "SyncWeakPoints", true,
                "Host only: share boss weak points (shields and crystals on some bosses) so breaking one breaks it for everyone, let every player take Charon's execution, and let Charon's floor squares and fatal attack reach the player she is after. Every player follows the host's setting. On since 0.3.11.");
            CutsceneSpacing = adv.Bind("Gameplay", "CutsceneSpacing", true,
                "When a cutscene or a scripted placement puts players on the same spot, everyone but the host steps aside to a spot of their own afterwards, and a teammate standing inside this player is hidden while the cutscene plays.");
            GhostCollision = adv.Bind("Gameplay", "GhostCollision", false,
                "Players physically block each other instead of passing through one another.");

            // Back in the main file. The remaining UI and Keys entries are all main-file entries,
            // apart from ForceRunInBackground and EnableOverlay.
            ShowChat = cfg.Bind("UI", "ShowChat", true,
                "Show party chat and allow typing messages. Messages fade after a few seconds while chat is closed.");
            ChatKey = cfg.Bind("Keys", "Chat", KeyCode.Return,
                "Open party chat while in a session. Enter sends and Escape closes; other co-op hotkeys pause while you type.");
            PingKey = cfg.Bind("Keys", "Ping", KeyCode.T,
                "Mark what you are looking at for your party: an enemy near the middle of the screen, or the spot you aim at. Mouse3 and Mouse4 (the side buttons) work too.");
            ShowPings = cfg.Bind("UI", "ShowPings", true,
                "Show the party's pings (and your own) on screen.");
            // The accepted strings come from PlayerEmblems.Names; the default is Letter.
            PlayerEmblem = cfg.Bind("UI", "PlayerEmblem", "Letter", new ConfigDescription(
                "The emblem on your party card, in your colour, as everyone in the party sees it (party menu: click your card). Letter: your initial.",
                new AcceptableValueList<string>(PlayerEmblems.Names)));
            // The accepted strings come from PlayerColors.Names; the default is Auto.
            PlayerColor = cfg.Bind("UI", "PlayerColor", "Auto", new ConfigDescription(
                "Your colour for the party: your name, party card, chat name and pings, as everyone sees them. Auto picks one by join order. Can also be changed in the co-op menu.",
                new AcceptableValueList<string>(PlayerColors.Names)));
            PadPing = cfg.Bind("Keys", "ControllerPing", true,
                "On a controller, hold the ping button (ControllerPingButton) and press R3 to ping (R3 does not lock on while it is held). Turn off to keep R3 as lock-on always. Can also be changed in the co-op menu (CONTROLS).");
            // The accepted strings come from PingMarkers.PadModifiers; the default is
            // GameModifier.
            PadPingModifier = cfg.Bind("Keys", "ControllerPingButton", "GameModifier", new ConfigDescription(
                "The button held with R3 to ping on a controller. GameModifier = the button bound to the game's status/skill modifier (LT unless you rebound it), which does nothing on its own. LB, RB and L3 also do their own game action when pressed.",
                new AcceptableValueList<string>(PingMarkers.PadModifiers)));
            ShowMenuOnStart = cfg.Bind("UI", "ShowMenuOnStart", true,
                "Show the co-op menu when the game starts.");
            // Bound to the dev file's General section, although its field is declared with the UI
            // group.
            ForceRunInBackground = adv.Bind("General", "ForceRunInBackground", true,
                "Keep simulating while the game window is not focused. Needed so your character keeps syncing when you\nalt-tab, and required to run two instances on one PC.");

            EnableOverlay = adv.Bind("UI", "EnableOverlay", true,
                "Draw the in-game menu and HUD. Turn off if the overlay causes problems; hotkeys and the config file still work.");
            ShowHud = cfg.Bind("UI", "ShowHud", true,
                "Show the party cards while the co-op menu is closed.");
            // HudScale is limited to 0.75..1.5 with a default of 1, and HudOpacity to 0.35..1 with
            // a default of 0.9.
            HudScale = cfg.Bind("UI", "HudScale", 1.0f,
                new ConfigDescription("Party HUD size, relative to automatic resolution scaling.",
                    new AcceptableValueRange<float>(0.75f, 1.5f)));
            HudOpacity = cfg.Bind("UI", "HudOpacity", 0.9f,
                new ConfigDescription("Party HUD panel opacity. Text and health remain readable.",
                    new AcceptableValueRange<float>(0.35f, 1f)));
            HudCorner = cfg.Bind("UI", "HudCorner", PartyHudCorner.TopRight,
                "Screen corner used by the party HUD.");
            // The default values use fully qualified enum names, because inside this class the
            // bare name MenuSize (and likewise PadButtons) resolves to the field, not the type.
            MenuSize = cfg.Bind("UI", "MenuSize", AILimitCoop.MenuSize.Auto,
                "Size of the co-op menu. Large fills the screen, for handhelds; Auto picks Large on a screen 900 pixels tall or less and on a Steam Deck.");
            PadButtons = cfg.Bind("UI", "ControllerButtons", AILimitCoop.PadButtons.Auto,
                "Controller button names and shapes in the co-op menu: Xbox (A, B, LB, RB, View), PlayStation (Cross, Circle, L1, R1, Create), or Auto to follow the controller.");
            ShowAllySync = cfg.Bind("UI", "ShowAllySync", true,
                "Show each teammate's sync rate as a thin blue bar under their health, on the party cards and above their head.");
            AllyHealthBars = cfg.Bind("UI", "AllyHealthBars", true,
                "Show a small health bar above allies in your area. Hidden while the co-op menu is open and whenever the game hides its own enemy health bars.");
            // Range 10..100 metres, default 40.
            AllyHealthBarDistance = cfg.Bind("UI", "AllyHealthBarDistance", 40f,
                new ConfigDescription("Metres from the camera beyond which allies show no bar. Bars shrink with distance and fade out near this limit.",
                    new AcceptableValueRange<float>(10f, 100f)));
            AllyHealthBarNames = cfg.Bind("UI", "AllyHealthBarNames", true,
                "Show each ally's name above their health bar. Names fade out at a shorter distance than the bar.");

            // Verbose and DevCommands default to off; PatchGroups defaults to all five groups.
            Verbose = adv.Bind("Debug", "Verbose", false,
                "Log per-hit and per-spawn diagnostics to BepInEx/LogOutput.log.");
            DevCommands = adv.Bind("Debug", "DevCommands", false,
                "Poll <GameDir>/BepInEx/coop_cmd.txt for developer commands (host, join, leave, dump, ...). Development aid only.");
            // A comma-separated list; the five names in the default are the groups its description
            // lists.
            PatchGroups = adv.Bind("Debug", "PatchGroups",
                "Lifecycle,Ghost,Monster,Hit,Overlay",
                "Which groups of game hooks to install (comma separated). Troubleshooting aid: remove a group to disable that feature.\nLifecycle = level/game start tracking, Ghost = remote player bodies, Monster = shared monster simulation,\nHit = damage relay and targeting, Overlay = in-game menu/HUD drawing.");
            // Testing aids, each disabled by its default of 0.
            SimulatedLatencyMs = adv.Bind("Debug", "SimulatedLatencyMs", 0,
                new ConfigDescription("Testing aid: delay every packet this many milliseconds each way. 0 is off.\nA typical distant player sits around 30-80. Leave at 0 for real play.",
                    new AcceptableValueRange<int>(0, 500)));
            SimulatedJitterMs = adv.Bind("Debug", "SimulatedJitterMs", 0,
                new ConfigDescription("Testing aid: vary the simulated delay by up to this much, so packets arrive unevenly.",
                    new AcceptableValueRange<int>(0, 200)));
            SimulatedPacketLossPercent = adv.Bind("Debug", "SimulatedPacketLossPercent", 0,
                new ConfigDescription("Testing aid: drop this percentage of outgoing packets. 0 is off.\n1-3 resembles a poor connection and is the case worth testing.",
                    new AcceptableValueRange<int>(0, 50)));

            // Called after the last main-file Bind. An entry bound later would find its stored
            // value already gone from the orphan table and fall back to its default. Only the main
            // file is tidied; the dev file is never passed here.
            DropRetired(cfg);
            // For example, with no dev file and three leftover keys, this logs "advanced settings
            // at their defaults; 3 unused entries removed from the config file".
            Log.Info("[Config] advanced settings " +
                (DevFile ? $"read from {DevFileName}" : "at their defaults") +
                (RetiredDropped > 0 ? $"; {RetiredDropped} unused entries removed from the config file" : ""));
        }

        /// <summary>
        /// Clears the entries in the config file that the current build no longer binds, and
        /// counts them.
        /// </summary>
        static void DropRetired(ConfigFile cfg)
        {
            // Any failure here leaves RetiredDropped at 0 and the orphan table as it was.
            try
            {
                // OrphanedEntries is reached by reflection through AccessTools. If the property is
                // missing, this yields null; if its value is not an IDictionary, the as-cast
                // yields null; either way the clear is skipped.
                var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(cfg) as IDictionary;
                if (orphans != null && orphans.Count > 0)
                {
                    // The count is taken before Clear, which empties the very dictionary it comes
                    // from. When nothing is orphaned, the property keeps its initial 0.
                    RetiredDropped = orphans.Count;
                    // Only the in-memory table is emptied; the keys leave the file the next time
                    // BepInEx saves it.
                    orphans.Clear();
                }
            }
            catch (Exception e)
            {
                // A failure is only logged as a warning, so Bind still finishes and writes its
                // summary line.
                Log.Warn($"[Config] could not tidy the config file: {e.Message}");
            }
        }

        /// <summary>
        /// Used only as the PlayerName default in Bind.
        /// </summary>
        static string DefaultName() => DefaultPlayerName;
    }
}
