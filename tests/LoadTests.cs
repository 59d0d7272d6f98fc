/*
 * Job 1, loading: the config file with every setting, a changed value read back on Reload, and the
 * plugin refused without the card kit.
 */
using System.IO;
using System.Linq;
using LanleVo.LuckyBlocks;
using LuckyBlocks.Example;
using Xunit;

namespace LuckyBlocks.Tests
{
    /// <summary>
    /// Loading the config is checked: the settings file that is written, the values reread from it
    /// and a refused load.
    /// </summary>
    public class LoadTests
    {
        /// <summary>
        /// The config file sits under the shared BepInEx root that Host sets up.
        /// </summary>
        private static string ConfigPath => Path.Combine(Host.Root, "config", "lanlevo.luckyblocks.cfg");

        [Fact]
        public void LoadingWritesEverySettingWithItsDescription()
        {
            string cfg = File.ReadAllText(ConfigPath);
            foreach (string key in new[] { "Rarity = Rare", "RespawnSeconds = 4", "DurationScale = 1", "ShowHud = true",
                         "ForceInDraft = false", "ForcePowerUp = ", "GrantHotkey = false", "CardArtHotkey = false", "VerboseLog = false" })
                Assert.Contains(key, cfg);
            Assert.Contains("## Seconds a popped block takes to grow back.", cfg);
            Assert.Equal(11, PowerUps.All.Count);
            foreach (PowerUpDef p in PowerUps.All)
                Assert.Contains($"## {p.Name}: {p.Blurb} The host's settings decide what can be rolled.", cfg.Replace("\r", ""));
            // Each of the 11 kinds has its own enable switch, on by default.
            Assert.Equal(11, PowerUps.All.Count(p => cfg.Contains($"\n{p.Kind} = true")));
        }

        [Fact]
        public void AValueChangedInTheFileIsReadOnReload()
        {
            string before = File.ReadAllText(ConfigPath);
            try
            {
                // The file is edited without going through the settings; Reload is what brings the
                // new values in.
                File.WriteAllText(ConfigPath, before.Replace("RespawnSeconds = 4", "RespawnSeconds = 9.5").Replace("Titan = true", "Titan = false"));
                Plugin.Instance.Config.Reload();
                Assert.Equal(9.5f, Plugin.RespawnSeconds.Value);
                Assert.False(Plugin.Enabled[PowerUpKind.Titan].Value);
            }
            finally
            {
                // The finally block writes the original text back and reloads, and the check after
                // it confirms the default 4 is in effect again.
                File.WriteAllText(ConfigPath, before);
                Plugin.Instance.Config.Reload();
            }
            Assert.Equal(4f, Plugin.RespawnSeconds.Value);
        }

        [Fact]
        public void WithoutTheCardKitThePluginIsRefused()
        {
            Plugin loaded = Plugin.Instance;
            // A second load without the card kit is rejected for the missing dependency and never
            // reaches the ready message.
            string log = Host.LogOf(() => Session.LoadPlugins(Host.Root, withCardKit: false));
            Assert.Contains("Could not load [Lucky Blocks 1.2.1] because it has missing dependencies: lanlevo.cardkit", log);
            Assert.DoesNotContain("ready:", log);
            // The plugin loaded earlier is still the instance, so the refused load did not replace
            // it.
            Assert.Same(loaded, Plugin.Instance);
        }
    }
}
