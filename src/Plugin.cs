/*
 * Serves as the BepInEx entry point: Awake binds every setting, registers the card, applies all
 * Harmony patches in the assembly and adds the HUD. Each frame, Update keeps network messages
 * registered, ticks round state and handles the F8/F9 testing keys. Also holds the fixed power-up
 * table and the host-side Roll, which returns a forced kind, the next kind in cycle order, or a
 * random pick among the enabled kinds.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.Mono;
using HarmonyLib;
using LanleVo.CardKit;

namespace LanleVo.LuckyBlocks
{
    /// <summary>
    /// BepInEx won't load this plugin unless the CardKit plugin is present.
    /// </summary>
    [BepInPlugin(Guid, "Lucky Blocks", Version)]
    [BepInDependency("lanlevo.cardkit", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lanlevo.luckyblocks";
        public const string Version = "1.2.1";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Plugin Instance;

        internal static ConfigEntry<CardRarity> Rarity;
        internal static ConfigEntry<float> RespawnSeconds;
        internal static ConfigEntry<float> DurationScale;
        internal static ConfigEntry<bool> ShowHud;
        /// <summary>
        /// Filled in Awake with one entry per table entry, keyed by kind; Roll reads it to decide
        /// what can be rolled.
        /// </summary>
        internal static readonly Dictionary<PowerUpKind, ConfigEntry<bool>> Enabled
            = new Dictionary<PowerUpKind, ConfigEntry<bool>>();
        internal static ConfigEntry<bool> ForceInDraft;
        internal static ConfigEntry<string> ForcePowerUp;
        internal static ConfigEntry<bool> VerboseLog;
        internal static ConfigEntry<bool> GrantHotkey;
        internal static ConfigEntry<bool> CardArtHotkey;

        private void Awake()
        {
            Log = Logger;
            Instance = this;

            // Each Bind reads the saved value from the config file, or creates it with the given
            // default; the value ranges limit the numeric settings.
            Rarity = Config.Bind("Card", "Rarity", CardRarity.Rare,
                "How often the Lucky Block card shows up in the draft. Off removes it.");
            RespawnSeconds = Config.Bind("Block", "RespawnSeconds", 4f,
                new ConfigDescription("Seconds a popped block takes to grow back. The host's value is the one used.",
                    new AcceptableValueRange<float>(0.5f, 60f)));
            DurationScale = Config.Bind("PowerUps", "DurationScale", 1f,
                new ConfigDescription("Multiplies how long every timed power-up lasts.",
                    new AcceptableValueRange<float>(0.25f, 4f)));
            ShowHud = Config.Bind("PowerUps", "ShowHud", true,
                "Show your active power-ups and their timers at the top of your screen.");
            // Each kind's config key is its enum name, so renaming an enum member starts a new
            // setting.
            foreach (var p in PowerUps.All)
                Enabled[p.Kind] = Config.Bind("PowerUps", p.Kind.ToString(), true,
                    p.Name + ": " + p.Blurb + " The host's settings decide what can be rolled.");
            ForceInDraft = Config.Bind("Testing", "ForceInDraft", false,
                "Testing aid: put the Lucky Block card in the first draft slot (host only).");
            ForcePowerUp = Config.Bind("Testing", "ForcePowerUp", "",
                "Testing aid: every block gives this power-up (for example \"DashStash\"), or \"cycle\" "
                + "to go through them all in order. Host only. Empty = random.");
            GrantHotkey = Config.Bind("Testing", "GrantHotkey", false,
                "Testing aid: F8 gives the first local player a power-up (as ForcePowerUp says), host only, while racing.");
            CardArtHotkey = Config.Bind("Testing", "CardArtHotkey", false,
                "Art tool: F9 photographs the block for the card picture (written to BepInEx/luckyblocks-card).");
            VerboseLog = Config.Bind("Testing", "VerboseLog", false,
                "Log every pickup and effect in detail.");

            LuckyCard.Register();

            // Applies every HarmonyPatch class in this assembly, including the death and collision
            // patches.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            // The HUD lives on the plugin's own GameObject, so it stays alive as long as the
            // plugin does.
            gameObject.AddComponent<Hud>();
            Log.LogInfo($"Lucky Blocks {Version} ready: {PowerUps.All.Count} power-ups.");
        }

        private void Update()
        {
            // Runs every frame because a session can start or replace its manager at any time;
            // when nothing has changed it returns right away.
            Net.EnsureRegistered();
            Rounds.Tick();
            // With no keyboard, Keyboard.current is null, and the "== true" test turns that into
            // false.
            if (CardArtHotkey.Value && UnityEngine.InputSystem.Keyboard.current?.f9Key.wasPressedThisFrame == true)
                StartCoroutine(CardShot.Capture());
            if (GrantHotkey.Value && Rounds.IsRacing && UnityEngine.InputSystem.Keyboard.current?.f8Key.wasPressedThisFrame == true)
            {
                // Any local car will do - a warm-up round may not have a test player yet.
                foreach (var p in Game.GameManager.Players ?? new List<Player.PlayerData>())
                    if (p != null && p.type == Player.PlayerData.PlayerType.Local && p.IsOwner)
                    {
                        // Re-reads the config file first, so an edited ForcePowerUp takes effect
                        // on the next press without a restart.
                        Config.Reload();
                        // DebugGrant does nothing unless this machine is the host.
                        Net.DebugGrant(p.playerIndex.Value);
                        return;
                    }
            }
        }

        internal static void Verbose(string message)
        {
            // The message string is still built by the caller even when verbose logging is off.
            if (VerboseLog.Value) Log.LogInfo(message);
        }
    }

    /// <summary>
    /// Fixed description of one power-up: its display name, blurb, base duration and colour.
    /// </summary>
    internal sealed class PowerUpDef
    {
        public PowerUpKind Kind;
        public string Name;
        public string Blurb;
        /// <summary>0 = instant, no timer.</summary>
        public float Seconds;
        public UnityEngine.Color Color;

        /// <summary>Real seconds for this round, scaled by the host's config.</summary>
        public float Duration => Seconds * Plugin.DurationScale.Value;
    }

    internal static class PowerUps
    {
        /// <summary>
        /// List order sets the cycle order and the order of the config entries. Each Kind must
        /// appear only once.
        /// </summary>
        public static readonly IReadOnlyList<PowerUpDef> All = new List<PowerUpDef>
        {
            new PowerUpDef { Kind = PowerUpKind.DashStash,     Name = "Dash Stash",      Seconds = 0f,
                Blurb = "+3 dashes for the rest of the round.", Color = new UnityEngine.Color(0.30f, 0.90f, 1.00f) },
            new PowerUpDef { Kind = PowerUpKind.WreckingBall,  Name = "Wrecking Ball",   Seconds = 8f,
                Blurb = "Any car you touch gets launched into the sky.", Color = new UnityEngine.Color(1.00f, 0.25f, 0.20f) },
            new PowerUpDef { Kind = PowerUpKind.PhaseOut,      Name = "Phase Out",       Seconds = 6f,
                Blurb = "Traps can't kill you and you drive straight through props.", Color = new UnityEngine.Color(0.75f, 0.60f, 1.00f) },
            new PowerUpDef { Kind = PowerUpKind.Titan,         Name = "Titan",           Seconds = 8f,
                Blurb = "Your car grows huge and shoves everyone aside.", Color = new UnityEngine.Color(1.00f, 0.55f, 0.10f) },
            new PowerUpDef { Kind = PowerUpKind.Afterburner,   Name = "Afterburner",     Seconds = 3f,
                Blurb = "Rocket thrust that blows past the speed limit.", Color = new UnityEngine.Color(1.00f, 0.40f, 0.05f) },
            new PowerUpDef { Kind = PowerUpKind.SpringLoaded,  Name = "Spring Loaded",   Seconds = 10f,
                Blurb = "Triple-height jumps and two extra air jumps.", Color = new UnityEngine.Color(0.35f, 1.00f, 0.40f) },
            new PowerUpDef { Kind = PowerUpKind.VelcroTires,   Name = "Velcro Tires",    Seconds = 10f,
                Blurb = "No sliding and sharper steering, even on ice.", Color = new UnityEngine.Color(0.85f, 0.65f, 0.40f) },
            new PowerUpDef { Kind = PowerUpKind.ButterTrail,   Name = "Butter Trail",    Seconds = 7f,
                Blurb = "You drop butter that spins out anyone who drives over it.", Color = new UnityEngine.Color(1.00f, 0.92f, 0.35f) },
            new PowerUpDef { Kind = PowerUpKind.Shockwave,     Name = "Shockwave",       Seconds = 0f,
                Blurb = "Blasts every nearby car away from you.", Color = new UnityEngine.Color(0.35f, 0.60f, 1.00f) },
            new PowerUpDef { Kind = PowerUpKind.BubbleWrap,    Name = "Bubble Wrap",     Seconds = 0f,
                Blurb = "Saves you from the next trap that would kill you this round.", Color = new UnityEngine.Color(0.55f, 1.00f, 0.95f) },
            new PowerUpDef { Kind = PowerUpKind.Featherweight, Name = "Featherweight",   Seconds = 8f,
                Blurb = "Low gravity: floaty jumps and huge air time.", Color = new UnityEngine.Color(1.00f, 0.80f, 0.95f) },
        };

        /// <summary>
        /// ToDictionary throws on a duplicate Kind, so a repeated table entry fails the first time
        /// this class is used.
        /// </summary>
        private static readonly Dictionary<PowerUpKind, PowerUpDef> ByKind = All.ToDictionary(d => d.Kind, d => d);
        /// <summary>
        /// A single generator created once, used by every random roll.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        public static PowerUpDef Get(PowerUpKind kind) => ByKind.TryGetValue(kind, out var d) ? d : null;

        /// <summary>
        /// Remembers the last position in the cycle across rolls; it starts at 0.
        /// </summary>
        private static int _cycle;

        /// <summary>Forcing skips the enabled settings, so testing stays quick.</summary>
        public static PowerUpKind Roll()
        {
            // A null setting stays null and falls through to the random roll.
            var forced = Plugin.ForcePowerUp.Value?.Trim();
            if (string.Equals(forced, "cycle", System.StringComparison.OrdinalIgnoreCase))
            {
                // With 11 entries: _cycle 0 becomes 1 and returns All[0]; 10 becomes 11 and
                // returns All[10]; 11 wraps to 1 and returns All[0] again.
                _cycle = (_cycle % All.Count) + 1;
                return All[_cycle - 1].Kind;
            }
            if (!string.IsNullOrEmpty(forced))
            {
                // Parsing ignores case. Enum.TryParse also accepts numbers and undefined values,
                // so the ContainsKey check keeps only kinds that are in the table.
                if (System.Enum.TryParse<PowerUpKind>(forced, true, out var one) && ByKind.ContainsKey(one)) return one;
                // An invalid name logs this warning on every roll and then falls through to a
                // random pick.
                Plugin.Log.LogWarning($"ForcePowerUp '{forced}' is not a power-up. Use one of: "
                    + string.Join(", ", All.Select(d => d.Kind)));
            }

            // If every kind is turned off, all of them are used, so a roll always returns a kind.
            var enabled = All.Where(d => Plugin.Enabled.TryGetValue(d.Kind, out var c) && c.Value).ToList();
            if (enabled.Count == 0) enabled = new List<PowerUpDef>(All);
            return enabled[Rng.Next(enabled.Count)].Kind;
        }
    }
}
