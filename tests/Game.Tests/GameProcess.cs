using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

/// <summary>The web services stand-in in this process, on a free loopback port; paid, it bills RC purchases with the tests' PaidBilling.</summary>
sealed class TestBackend : IDisposable
{
    public static readonly string GameDll = Path.Combine(AppContext.BaseDirectory, "Game.dll");
    public readonly WebApplication App;
    public readonly string Url;
    public readonly string Logs = Directory.CreateTempSubdirectory("rooms").FullName;

    public TestBackend(bool paid = false, params string[] extra)
    {
        int portMin = TestPorts.Free() % 20000 + 30000;
        App = Backend.BackendApp.Build(new[]
        {
            "--urls", "http://127.0.0.1:0", "--secret", "test-secret", "--cupid-password", "cupid",
            "--logs", Logs, "--game", $"dotnet \"{GameDll}\"",
            "--port-min", portMin.ToString(), "--port-max", (portMin + 20).ToString(),
        }.Concat(extra).ToArray(), paid ? s => s.AddSingleton<Backend.IRcBilling, PaidBilling>() : null);
        App.StartAsync().GetAwaiter().GetResult();
        Url = App.Urls.First();
    }

    static readonly HttpClient Http = new HttpClient();

    /// <summary>A GET, or a POST of the given JSON, with the player's token when given.</summary>
    public JsonNode Call(string path, string json = null, string token = null)
    {
        var req = new HttpRequestMessage(json == null ? HttpMethod.Get : HttpMethod.Post, Url + path);
        if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return JsonNode.Parse(Http.Send(req).Content.ReadAsStringAsync().Result);
    }

    public string RoomLog(int port) => File.ReadAllText(Path.Combine(Logs, $"room-{port}.log"));

    public void Dispose() => App.StopAsync().GetAwaiter().GetResult();
}

/// <summary>A game client (or a dedicated server) as a player runs it: a process driven through stdin.</summary>
sealed class GameProcess : IDisposable
{
    readonly Process process;
    readonly List<string> lines = new List<string>();
    int read;

    public GameProcess(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(TestBackend.GameDll);
        foreach (string arg in args)
            info.ArgumentList.Add(arg);
        process = Process.Start(info);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public static GameProcess Client(TestBackend backend, string prefs = null) =>
        new GameProcess("--api", backend.Url, "--cupid", backend.Url, "--cupid-password", "cupid",
            "--prefs", prefs ?? Path.Combine(Directory.CreateTempSubdirectory("prefs").FullName, "prefs.json"));

    public void Send(params string[] commands)
    {
        foreach (string command in commands)
            process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
    }

    public bool HasExited => process.HasExited;

    public string Output { get { lock (lines) return string.Join("\n", lines); } }

    /// <summary>Waits for a line holding text after the lines already waited for, and returns it.</summary>
    public string WaitFor(string text, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            lock (lines)
            {
                for (int i = read; i < lines.Count; i++)
                {
                    if (lines[i].Contains(text))
                    {
                        read = i + 1;
                        return lines[i];
                    }
                }
            }
            Thread.Sleep(50);
        }
        Assert.Fail($"'{text}' did not come within {seconds} s. Output:\n{Output}");
        return null;
    }

    /// <summary>Runs `until` in the game: an active text shows the given text.</summary>
    public void Until(string text, int seconds = 30)
    {
        Send($"until {text} {seconds}");
        Assert.True(WaitFor($"until: ", seconds + 10).Contains("found"), $"'{text}' did not show. Output:\n{Output}");
    }

    /// <summary>The screen's lines that hold the given text.</summary>
    public string[] Screen(string filter)
    {
        Send("screen", "echo-end");
        WaitFor("> echo-end");
        lock (lines)
        {
            int end = lines.FindLastIndex(l => l == "> echo-end");
            int start = lines.FindLastIndex(end, l => l == "> screen");
            return lines.Skip(start + 1).Take(end - start - 1).Where(l => l.Contains(filter)).ToArray();
        }
    }

    /// <summary>Signs up once the sign-in screen's startup check has let its buttons go, then buys 25.0 RC on the menu's buy screen.</summary>
    public void Register(string name)
    {
        for (int i = 0; i < 100; i++)
        {
            Send("wait 0.2");
            if (Screen("btnLogin: button").Any(l => l.EndsWith("button")))
                break;
        }
        Send("click tabRegister", $"type usernameInputRegister {name}", $"type emailInputRegister {name}@example.com",
            "type passwordInputRegister password1", "click btnRegister");
        Until("RC");
        foreach (var (pack, rc) in new[] { ("btnBuyUsd20", "20.0 RC"), ("btnBuyUsd5", "25.0 RC") })
        {
            Send("click btnBuyRc", "click " + pack, "click btnBackdummyBuyScreen");
            Until(rc);
        }
        Send("wait 0.5");
    }

    /// <summary>Red signs up as alice (id 1) and Blue as bob (id 2); Red presses Play first, then Blue. Answers the match and the room's port.</summary>
    public static (int Match, int Port) PressPlay(GameProcess red, GameProcess blue)
    {
        red.Register("alice");
        blue.Register("bob");
        red.Send("click btnGameModes", "click btnPlay", "wait 1.5", "mark");
        red.WaitFor("> mark");
        blue.Send("click btnGameModes", "click btnPlay");
        string[] found = red.WaitFor("found on port").Split(' ');
        Assert.Equal("Red", found[^1]);
        Assert.Equal(string.Join(' ', found[..^1]) + " Blue", blue.WaitFor("found on port"));
        return (int.Parse(found[2]), int.Parse(found[6]));
    }

    /// <summary>Waits until both clients show that it is the mover's turn.</summary>
    public static void Turn(GameProcess mover, GameProcess other)
    {
        mover.Until("Your Turn");
        other.Until("Opponent's Turn");
    }

    public void Dispose()
    {
        try
        {
            if (!process.HasExited)
                process.Kill(true);
        }
        catch (InvalidOperationException)
        {
        }
        process.Dispose();
    }
}
