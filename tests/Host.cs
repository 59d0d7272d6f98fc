/*
 * Test helpers: loads the card kit and the plugin once through the loader (as the example does),
 * in a temporary BepInEx root, runs the tests one at a time, and sets a setting for one test.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using LuckyBlocks.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LuckyBlocks.Tests
{
    internal static class Host
    {
        private static readonly Lazy<string> LoadedRoot = new Lazy<string>(() =>
        {
            string root = Path.Combine(Path.GetTempPath(), "luckyblocks-tests-" + Environment.ProcessId, "BepInEx");
            Session.LoadPlugins(root);
            return root;
        });

        /// <summary>The BepInEx root, with the plugins loaded into it once.</summary>
        public static string Root => LoadedRoot.Value;

        public static string LogPath => Path.Combine(Root, "LogOutput.log");

        /// <summary>A session built after the plugins are loaded.</summary>
        public static Session Start(bool host = true, bool withCameras = true)
        {
            _ = Root;
            return Session.Start(host, withCameras);
        }

        /// <summary>What the log gained while the action ran.</summary>
        public static string LogOf(Action action)
        {
            _ = Root;
            long from = new FileInfo(LogPath).Length;
            action();
            string all = File.ReadAllText(LogPath);
            return from <= all.Length ? all.Substring((int)from) : all;
        }

        /// <summary>Sets a setting until the returned scope ends.</summary>
        public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = old);
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _undo;

            public Restore(Action undo)
            {
                _undo = undo;
            }

            public void Dispose() => _undo();
        }
    }
}
