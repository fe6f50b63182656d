using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimHolster.Tests
{
    /// <summary>
    /// The plug-in starts once per process, through the host's loader part, in a new working
    /// folder whose config file holds an old Portuguese key. Each test runs the player's actions
    /// as host script lines.
    /// </summary>
    internal static class Game
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "holster-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string ConfigFile = Path.Combine(Folder, "BepInEx", "config", "ValheimHolster", "ValheimHolster.cfg");
        public static readonly string StartLog;
        public static readonly HostSession Session;

        static Game()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, "[2 - Corpo]\nDuracao da animacao = 0.35\n");
            TextWriter stdout = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try { Session = HostSession.Start(Folder); }
            finally { System.Console.SetOut(stdout); }
            StartLog = log.ToString();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Folder, true); } catch (IOException) { } };
        }

        /// <summary>Runs script lines; a failing line fails the test. Returns what they printed.</summary>
        public static string Run(params string[] lines)
        {
            string all = "";
            foreach (string line in lines)
            {
                string output = Session.Run(line);
                Assert.False(output.StartsWith("error:"), output);
                all += output + "\n";
            }
            return all;
        }

        /// <summary>A new local player with an empty inventory, as after a respawn.</summary>
        public static void NewPlayer()
        {
            Run("config 2 - Body|Smooth motion|true", "config 1 - General|Language|English");
            if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            GameWorld.SpawnLocalPlayer();
            // A character younger than a second doesn't animate its weapons.
            Run("wait 1.2");
        }

        /// <summary>The active model of an item under the local player's body, or null.</summary>
        public static Transform Model(string item)
        {
            return Player.m_localPlayer.GetComponentsInChildren<Transform>()
                .FirstOrDefault(t => t.name == item && t.gameObject.activeInHierarchy);
        }

        /// <summary>Items put into the inventory and marked with the mark key (H).</summary>
        public static void Marked(params string[] items)
        {
            Run("inventory open");
            foreach (string item in items) Run("hover " + item.Split(' ')[0], "tap H");
            Run("inventory close");
        }
    }
}
