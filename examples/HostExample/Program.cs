// The host's part: plays the game and BepInEx around the mod, driven by one command a line on stdin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BoardDownloadUploadMod;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Reads one command per line from stdin until the input ends, skipping blank lines and lines
    /// that start with '#' and echoing the others; returns 2 at once unless it gets exactly one
    /// argument.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project examples/HostExample -- GAME_DIR < SCRIPT");
            return 2;
        }
        Console.OutputEncoding = Encoding.UTF8;
        var dm = Start(args[0]);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // Splits at the first space only, so "paint 2 1 3 0" gives "paint" and "2 1 3 0".
            string[] p = line.Split(' ', 2);
            string rest = p.Length > 1 ? p[1] : "";
            // A malformed line prints an error and the loop goes on: "board 5" throws
            // IndexOutOfRangeException, "board x" throws FormatException, and an unknown key name
            // throws ArgumentException; any other exception ends the program.
            try
            {
                Run(dm, p[0], rest);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException)
            {
                Console.WriteLine("error: " + line + ": " + ex.Message);
            }
        }
        return 0;
    }

    // Loads the plug-in as BepInEx's chainloader does, then creates the game's DrawingManager.
    public static DrawingManager Start(string gameDir)
    {
        // The stub plug-in constructor reads Paths.ConfigPath to find its .cfg file, so the path
        // must be set before the plug-in is added.
        BepInEx.Paths.ConfigPath = Path.Combine(Path.GetFullPath(gameDir), "BepInEx", "config");
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        // AddComponent runs Awake at once, so ModShared is filled before the DrawingManager is
        // created.
        new GameObject("BepInEx_Manager").AddComponent<BoardDownloadUploadPlugin>();
        return new GameObject("DrawingManager").AddComponent<DrawingManager>();
    }

    public static void Run(DrawingManager dm, string command, string rest)
    {
        int[] n = command == "board" || command == "paint" || command == "frames" ? Array.ConvertAll(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries), int.Parse) : null;
        switch (command)
        {
            // board W H: one blank W by H board replaces any others, gets five brush colours, and
            // drawing is switched on.
            case "board":
                dm.CurrentBoards.Clear();
                dm.CurrentBoards.Add(NewBoard(n[0], n[1]));
                dm.BrushColors = new List<Color> { Color.black, Color.white, new Color(1f, 0f, 0f, 1f), new Color(0f, 0.6f, 0f, 1f), new Color(0f, 0f, 1f, 1f) };
                dm.ActivateDrawing(true);
                StandInEngine.RunFrame();
                break;
            case "leave":
                dm.ActivateDrawing(false);
                StandInEngine.RunFrame();
                break;
            case "paint":
                // paint Y X0 X1 C fills row Y, columns X0 to X1 inclusive, with C+1, since 0 marks
                // an empty cell; "paint 2 1 3 0" sets three cells to 1, which Show prints as 0. No
                // frame runs.
                for (int x = n[1]; x <= n[2]; x++) dm.CurrentBoards[0].PaintColors[x].Ints[n[0]] = n[3] + 1;
                break;
            case "key":
                // Takes a KeyCode name such as F7; the press lasts for this one frame.
                StandInEngine.PressKey(Enum.Parse<KeyCode>(rest));
                StandInEngine.RunFrame();
                break;
            case "click":
                // Matches a button by its label text; a click that no button takes is dropped when
                // the frame ends.
                StandInEngine.ClickButton(rest);
                StandInEngine.RunFrame();
                break;
            case "type":
                StandInEngine.TypeText(rest);
                StandInEngine.RunFrame();
                break;
            case "frames":
                for (int i = 0; i < n[0]; i++) StandInEngine.RunFrame();
                break;
            case "show":
                Show(dm);
                break;
            default:
                Console.WriteLine("error: unknown command: " + command);
                break;
        }
    }

    /// <summary>
    /// Cells are indexed PaintColors[x].Ints[y], column by column; every column starts as h zeros,
    /// so all cells are empty.
    /// </summary>
    static QuadPainterGPU NewBoard(int w, int h)
    {
        var board = new GameObject("Blackboard").AddComponent<QuadPainterGPU>();
        board.gridSize = new Vector2Int(w, h);
        board.PaintColors = new IntList[w];
        for (int x = 0; x < w; x++)
        {
            board.PaintColors[x] = new IntList(h);
            board.PaintColors[x].Ints.AddRange(new int[h]);
        }
        board.IsActive = true;
        return board;
    }

    /// <summary>
    /// Prints the rows top first, starting from y = 0, followed by the texts of the last OnGUI
    /// pass.
    /// </summary>
    static void Show(DrawingManager dm)
    {
        if (dm.CurrentBoards.Count > 0)
        {
            var board = dm.CurrentBoards[0];
            for (int y = 0; y < board.gridSize.y; y++) Console.WriteLine(Row(board, y));
            Console.WriteLine("stamps sent: " + board.StampsSent);
        }
        Console.WriteLine("panel: " + string.Join(" | ", StandInEngine.DrawnTexts));
    }

    // A row of the board: '.' for an empty cell, else its colour index.
    public static string Row(QuadPainterGPU board, int y)
    {
        var row = new StringBuilder();
        for (int x = 0; x < board.gridSize.x; x++)
        {
            int v = board.PaintColors[x].Ints[y];
            row.Append(v == 0 ? "." : (v - 1).ToString());
        }
        return row.ToString();
    }
}
