/*
 * Borrows audio clips the game has already loaded: a set of tick clips matched by name prefix, and
 * one slam clip matched by the first name in a fixed list. Roll runs the lookup, and Tick and Slam
 * can only play what the lookup has found. Until both are found, the lookup runs again at most
 * every 10 seconds of unscaled time. DumpNames writes out every clip name so the choices can be
 * changed.
 */
using System;
using System.Linq;
using Sounds.SplitScreenAudio;
using UnityEngine;

namespace LanleVo.LuckyBlocks
{
    /// <summary>
    /// Sound effects for the effect banner. Borrows clips the game has loaded and plays them
    /// through the game's split-screen audio manager.
    /// </summary>
    internal static class Sfx
    {
        private const string TickName = "card_hover_0";
        private static AudioClip _slam;
        private static AudioClip[] _ticks = new AudioClip[0];

        private static void LookUp()
        {
            // Once both sounds are found the scan stops for good; until then, _lookedAt limits how
            // often it runs.
            if (_slam != null && _ticks.Length != 0) return;
            if (Time.unscaledTime - _lookedAt < 10f) return;
            _lookedAt = Time.unscaledTime;
            try
            {
                // FindObjectsOfTypeAll also returns loaded assets that are not in the scene.
                var clips = Resources.FindObjectsOfTypeAll<AudioClip>().Where(c => c != null).ToArray();
                _ticks = clips.Where(c => c.name.StartsWith(TickName, StringComparison.OrdinalIgnoreCase)).ToArray();
                _slam = Pick(clips, SlamNames);
                Plugin.Log.LogInfo($"Banner sounds: {_ticks.Length} tick clip(s), slam '{_slam?.name ?? "none"}'.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Banner sounds unavailable: {e.Message}"); }
        }

        /// <summary>
        /// Names are tried in list order, and the first clip whose name contains one (ignoring
        /// case) wins.
        /// </summary>
        private static AudioClip Pick(AudioClip[] clips, string[] names)
        {
            foreach (var n in names)
            {
                var hit = clips.FirstOrDefault(c => c.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);
                if (hit != null) return hit;
            }
            return null;
        }

        // Lookup is throttled so missing clips don't make every banner re-scan the resources.
        private static float _lookedAt = -100f;

        public static void Roll()
        {
            LookUp();
        }
        private static void Play(AudioClip clip, float volume, float pitch)
        {
            if (clip == null) return;
            try { SplitScreenAudioManager.PlayStaticClip(clip, volume, pitch, 0f); }
            catch (Exception e) { Plugin.Verbose("Banner sound failed: " + e.Message); }
        }

        // Driven by the banner.
        public static void Tick()
        {
            // A random tick at a random pitch of 1.05 to 1.2 keeps repeated ticks from sounding
            // the same.
            if (_ticks.Length != 0) Play(_ticks[UnityEngine.Random.Range(0, _ticks.Length)], 0.5f, UnityEngine.Random.Range(1.05f, 1.2f));
        }
        public static void Slam() => Play(_slam, 0.8f, 1.0f);

        /// <summary>Tweak tool: writes every loaded clip name and length to the given file
        /// so the tick and slam can be chosen by hand.</summary>
        public static void DumpNames(string path)
        {
            // Lines are "name<TAB>length", sorted alphabetically; an existing file at that path is
            // overwritten.
            var names = Resources.FindObjectsOfTypeAll<AudioClip>()
                .Where(c => c != null).Select(c => $"{c.name}\t{c.length:0.00}s")
                .OrderBy(s => s);
            System.IO.File.WriteAllLines(path, names);
        }

        private static readonly string[] SlamNames = { "sfx_checkpoint_pass", "Validate_01", "boost" };
    }
}
