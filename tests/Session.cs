/*
 * Player runs one built game process and feeds it typed commands on standard input while
 * collecting every line it prints. Session owns the Player instances of one test, gives them a
 * private Steam folder, and supplies the shared moves: hosting, joining, gathering a lobby, and
 * reading team order off a screen. Every wait goes through Until, which polls for up to 20 seconds
 * and fails with the player's full output. Dispose kills any process still running and deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>A process of the built start, driven by typed commands as a user drives it.</summary>
public sealed class Player
{
    private readonly Process process;
    private readonly List<string> output = new List<string>();
    public readonly string Name;

    public Player(string steamDir, string name, string mic)
    {
        Name = name;
        // The game runs as Player.dll from the test output folder; its environment carries the
        // shared folder, the user name and, only when given, a microphone file.
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Player.dll")) { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.Environment["STEAM_DIR"] = steamDir;
        info.Environment["STEAM_USER"] = name;
        if (mic != null) info.Environment["STEAM_MIC"] = mic;
        process = Process.Start(info);
        // Output arrives on a background thread, so every access to the list takes the same lock.
        process.OutputDataReceived += (_, e) => { lock (output) if (e.Data != null) output.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it while new output keeps arriving.
    /// </summary>
    public string[] Lines { get { lock (output) return output.ToArray(); } }
    public string Log => string.Join("\n", Lines);

    public void Do(params string[] commands)
    {
        // Commands are written as one line each and flushed together so the process sees them at
        // once.
        foreach (string command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
    }

    public void WaitFor(string text) { Session.Until(() => Log.Contains(text), $"{Name} to print {text}", this); }

    /// <summary>Prints the screen until it shows what the test waits for; returns that screen.</summary>
    public string Screen(Func<string, bool> until)
    {
        string screen = null;
        Session.Until(() =>
        {
            // Only lines printed after this request count, so an older screen cannot satisfy the
            // wait.
            int start = Lines.Length;
            Do("show");
            // The inner wait blocks until this particular "show" has finished printing; the outer
            // Until then repeats "show" every 50 ms until the predicate holds.
            Session.Until(() => Lines.Skip(start).Contains("end of screen"), "a screen", this);
            var lines = Lines.Skip(start).SkipWhile(l => l != "screen:").TakeWhile(l => l != "end of screen");
            // Trimming removes indentation, so Teams and the tests can compare whole lines
            // exactly.
            screen = string.Join("\n", lines.Select(l => l.Trim()));
            return until(screen);
        }, $"{Name}'s screen", this);
        return screen;
    }

    public string Screen(string shows) { return Screen(s => s.Contains(shows)); }

    public int Quit(string command = null)
    {
        // Without a command, closing standard input ends the process's input instead.
        if (command != null) Do(command); else process.StandardInput.Close();
        Session.Until(() => process.HasExited, $"{Name} to exit", this);
        return process.ExitCode;
    }

    public void Kill() { if (!process.HasExited) process.Kill(); }
}

/// <summary>Players of one test, meeting in a Steam folder of their own.</summary>
public class Session : IDisposable
{
    protected readonly string SteamDir = Path.Combine(Path.GetTempPath(), "lobby-tests", Guid.NewGuid().ToString());
    private readonly List<Player> players = new List<Player>();

    /// <summary>The Steam stand-in's files of one kind: "users" or "lobbies".</summary>
    protected string[] SteamFiles(string kind)
    {
        string dir = Path.Combine(SteamDir, kind);
        return Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
    }

    protected Player Start(string name, string mic = null)
    {
        var player = new Player(SteamDir, name, mic);
        players.Add(player);
        return player;
    }

    /// <summary>The player creates a lobby with password 1234; returns its code.</summary>
    protected static string Host(Player host)
    {
        host.Do("type passwordInputField_Create 1234", "click createLobbyButton");
        // Waiting for "CODE: " makes sure the lobby exists before the six capital letters are
        // read.
        return Regex.Match(host.Screen("CODE: "), "CODE: ([A-Z]{6})").Groups[1].Value;
    }

    protected static void JoinByCode(Player player, string code, string password = "1234")
    {
        player.Do($"type codeInputField {code}", $"type passwordInputField_Join {password}", "click joinLobbyButton");
    }

    /// <summary>The first player hosts; the others join by code one by one.</summary>
    protected static string Gather(params Player[] players)
    {
        string code = Host(players[0]);
        foreach (var player in players.Skip(1))
        {
            JoinByCode(player, code);
            // The leading space matches a whole name entry in Teams output, and waiting here makes
            // each join finish before the next one starts.
            players[0].Screen(s => Teams(s).Contains(" " + player.Name));
        }
        return code;
    }

    /// <summary>The players in the order of the screen's team panels, e.g. "red: Alice* Carol | blue: Bob" (* marks the host star).</summary>
    protected static string Teams(string screen)
    {
        // Example: the lines redTeamPanel, nameText "Alice", hostStarIcon, blueTeamPanel give
        // "red: Alice* | blue:".
        string teams = "";
        foreach (string line in screen.Split('\n'))
        {
            if (line == "redTeamPanel") teams += "red:";
            else if (line == "blueTeamPanel") teams += " | blue:";
            else if (line.StartsWith("nameText ")) teams += " " + line.Split('"')[1];
            else if (line == "hostStarIcon") teams += "*";
        }
        return teams;
    }

    public static void Until(Func<bool> done, string what, Player player = null)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            // The timeout message includes the player's whole output so a failure shows what the
            // process did print.
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Waited for {what}. Output:\n{player?.Log}");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        players.ForEach(p => p.Kill());
        // An IOException during deletion is swallowed so cleanup never fails the test.
        try { Directory.Delete(SteamDir, true); } catch (IOException) { }
    }
}
