/*
 * Starts the built Quiz.dll under dotnet as a child process with all three streams redirected, and
 * lets tests drive it. Reader threads split stdout into screens at each "----" line and append
 * stderr to a log. Meanwhile the test thread types commands and polls LastScreen or Log through
 * Wait until a condition holds or twenty seconds pass. The reader events run on other threads, so
 * both buffers are read and written under locks. A server starts with -batchmode and is returned
 * only once its log mentions OnStartServer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

// The built program started as a user starts it: commands typed on stdin, screens read from stdout.
public sealed class Game : IDisposable
{
    private readonly Process process;
    private readonly List<string> screens = new List<string>();
    private readonly StringBuilder log = new StringBuilder();

    public Game(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Quiz.dll"));
        args.ToList().ForEach(start.ArgumentList.Add);
        process = Process.Start(start);

        // Collects the lines of the screen being printed. They become visible only when the
        // closing "----" line arrives, so a half-printed screen is never returned.
        var block = new StringBuilder();
        process.OutputDataReceived += (_, e) =>
        {
            lock (screens)
            {
                // A null line, which arrives when the stream ends, adds nothing.
                if (e.Data == "----") { screens.Add(block.ToString()); block.Clear(); }
                else if (e.Data != null) block.AppendLine(e.Data);
            }
        };
        process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public static Game Server(int port)
    {
        var server = new Game("-batchmode", "-port", port.ToString());
        Wait(() => server.Log.Contains("OnStartServer"), () => server.Log);
        return server;
    }

    public static Game Client(int port) => new Game("-port", port.ToString());

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system pick a free port; the listener is stopped so the game can bind
        // that port.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static Question FindQuestion(string screen)
    {
        var questions = JsonSerializer.Deserialize<QuestionList>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "Questions.json")), new JsonSerializerOptions { IncludeFields = true });
        // Single throws unless exactly one question's text fills a whole LabelQuestion line; the
        // trailing newline keeps a question from matching a longer one that begins with it.
        return questions.Questions.Single(question => screen.Contains("LabelQuestion: " + question.QuestionText + "\n"));
    }

    public string Log { get { lock (log) return log.ToString(); } }

    public string LastScreen { get { lock (screens) return screens.LastOrDefault() ?? string.Empty; } }

    public int ScreenCount { get { lock (screens) return screens.Count; } }

    public bool HasExited => process.HasExited;

    public void Type(params string[] commands)
    {
        foreach (string command in commands)
        {
            process.StandardInput.WriteLine(command);
        }
    }

    // Waits until the screen last printed shows every one of the lines, whole; returns it.
    public string Shows(params string[] lines)
    {
        // The leading newline lets the first line match as well. Because each line must sit
        // between newlines, "Player 1" is not found inside "Player 10".
        Wait(() => lines.All(line => ("\n" + LastScreen).Contains("\n" + line + "\n")), () => LastScreen);
        return LastScreen;
    }

    // Waits until the screen last printed satisfies the condition; returns it.
    public string Shows(Func<string, bool> condition)
    {
        Wait(() => condition(LastScreen), () => LastScreen);
        return LastScreen;
    }

    // Types the commands and checks that no new screen follows.
    public void TypeChangesNothing(params string[] commands)
    {
        int count = ScreenCount;
        Type(commands);
        Thread.Sleep(1000);
        Assert.Equal(count, ScreenCount);
    }

    public static void Wait(Func<bool> condition, Func<string> seen, int seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        // Polls every 50 ms and fails the test with the text last seen once the time is up.
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "Not seen in time; last seen:\n" + seen());
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
