// The tests' part around the host example: BepInEx loads the plug-in once for the run, then the player acts
// through the host's commands (the stand-in engine's keyboard, mouse and screen) on the stand-in game's boards.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoardDownloadUploadMod.Tests
{
    /// <summary>
    /// Shared by all tests: the plug-in starts once and every test drives the same boards, hence no
    /// parallel tests.
    /// </summary>
    internal static class Game
    {
        private static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "bdu-tests-" + Guid.NewGuid().ToString("N"), "BepInEx", "config");
        public static readonly string FilesDir = Path.Combine(ConfigDir, "BoardDownloadUploadMod", "files");
        public static readonly IList<string> StartPanel;
        private static readonly StringWriter Output = new StringWriter();
        private static readonly DrawingManager Dm;

        static Game()
        {
            Directory.CreateDirectory(FilesDir);
            // Written before Start so the plug-in binds F5 to download.
            File.WriteAllText(Path.Combine(ConfigDir, BoardDownloadUploadPlugin.GUID + ".cfg"), "[Keys]\nDownloadKey = F5\n");
            File.WriteAllText(Path.Combine(FilesDir, "old.json"), "{}");
            File.WriteAllText(Path.Combine(FilesDir, "new.json"), "{}");
            // One hour older, so new.json is the newest and is selected at start.
            File.SetLastWriteTimeUtc(Path.Combine(FilesDir, "old.json"), DateTime.UtcNow.AddHours(-1));
            Console.SetOut(Output);

            // Start takes the folder holding BepInEx, two levels above config.
            Dm = Program.Start(Path.GetDirectoryName(Path.GetDirectoryName(ConfigDir)));
            Board(4, 4, keepFiles: true);
            StartPanel = Panel;
        }

        public static QuadPainterGPU Current { get { return Dm.CurrentBoards[0]; } }
        public static IList<string> Panel { get { return StandInEngine.DrawnTexts.ToList(); } }

        // The player steps up to a new empty board; the panel is open with an empty name field.
        public static void Board(int w, int h, bool keepFiles = false)
        {
            Leave();
            if (!keepFiles) foreach (string f in Directory.GetFiles(FilesDir)) File.Delete(f);
            Program.Run(Dm, "board", w + " " + h);
            // Reopens a panel folded to D.
            if (Panel.SequenceEqual(new[] { "D" })) Click("D");
            Type("");
            // Refresh so the list drops the deleted files; TakeLog drops setup messages.
            if (!keepFiles) Click("刷新");
            TakeLog();
        }

        public static void Leave() { Program.Run(Dm, "leave", ""); }
        public static void Paint(int y, int x0, int x1, int color) { Program.Run(Dm, "paint", y + " " + x0 + " " + x1 + " " + color); }
        public static void Key(KeyCode key) { Program.Run(Dm, "key", key.ToString()); }
        public static void Click(string text) { Program.Run(Dm, "click", text); }
        public static void Type(string text) { Program.Run(Dm, "type", text); }
        public static void Frames(int n) { Program.Run(Dm, "frames", n.ToString()); }

        public static string Row(int y) { return Program.Row(Current, y); }

        public static string[] Files()
        {
            // Ordinal, so expected arrays do not depend on culture.
            return Directory.GetFiles(FilesDir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        // What the mod logged since the last call.
        public static string TakeLog()
        {
            string s = Output.ToString();
            // Cleared so each call returns only newer output.
            Output.GetStringBuilder().Clear();
            return s;
        }
    }
}
