// Stand-in for the room launcher of the game's Cupid matchmaker: one dedicated Game server process per
// port, started with --server --port --match --api --secret, its output kept in a log file per port.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Backend;

sealed class Room
{
    public int Port, MatchId;
    public Process Proc;
    public bool Running { get { try { return Proc != null && !Proc.HasExited; } catch { return false; } } }
}

sealed class Rooms(BackendOptions o)
{
    readonly Dictionary<int, Room> byPort = new();
    public Func<string> BaseUrl = () => "http://127.0.0.1:5080";

    public string LogPath(int port) => Path.Combine(o.LogsDir, $"room-{port}.log");

    /// <summary>A port of the range with no running room that can be bound on 127.0.0.1; never-used ports first.</summary>
    public int FreePort()
    {
        lock (byPort)
            return Enumerable.Range(o.PortMin, Math.Max(0, o.PortMax - o.PortMin + 1))
                .Where(p => !(byPort.TryGetValue(p, out var r) && r.Running))
                .OrderBy(p => byPort.ContainsKey(p))
                .FirstOrDefault(Bindable);
    }

    static bool Bindable(int port)
    {
        try { var l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); return true; }
        catch (SocketException) { return false; }
    }

    public bool Start(int port, int matchId)
    {
        var r = new Room { Port = port, MatchId = matchId };
        lock (byPort) { byPort[port] = r; return Launch(r); }
    }

    /// <summary>Starts the room's server again when it has exited.</summary>
    public (int code, object body) Reopen(int port)
    {
        lock (byPort)
        {
            if (!byPort.TryGetValue(port, out var r))
                return (404, new { ok = false, error = $"No room on port {port}" });
            if (r.Running)
                return (200, new { ok = true, port, match_id = r.MatchId, running = true, reopened = false });
            if (!Bindable(port))
                return (409, new { ok = false, error = $"Port {port} is in use" });
            return Launch(r)
                ? (200, new { ok = true, port, match_id = r.MatchId, running = true, reopened = true })
                : (500, new { ok = false, error = "Could not start the room's server" });
        }
    }

    public void KillAll()
    {
        lock (byPort)
            foreach (var r in byPort.Values)
                try { if (r.Running) r.Proc.Kill(true); } catch { }
    }

    bool Launch(Room r)
    {
        var parts = Regex.Matches(o.GameCommand ?? DefaultGame(), "\"([^\"]*)\"|(\\S+)")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
        if (parts.Count == 0) return false;
        var psi = new ProcessStartInfo(parts[0])
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
        };
        foreach (var a in parts.Skip(1).Concat(["--server", "--port", r.Port.ToString(), "--match", r.MatchId.ToString(),
                     "--api", BaseUrl(), "--secret", o.Secret]))
            psi.ArgumentList.Add(a);

        Directory.CreateDirectory(o.LogsDir);
        var log = new StreamWriter(LogPath(r.Port), true) { AutoFlush = true };
        void W(string s) { lock (log) try { log.WriteLine(s); } catch (ObjectDisposedException) { } }
        W($"--- {DateTime.UtcNow:O} match {r.MatchId}: {psi.FileName} {string.Join(' ', psi.ArgumentList)}".Replace(o.Secret, "***"));
        try { r.Proc = Process.Start(psi); }
        catch (Exception e) { W("--- start failed: " + e.Message); log.Dispose(); return false; }
        var p = r.Proc;
        p.OutputDataReceived += (_, e) => { if (e.Data != null) W(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) W(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        p.WaitForExitAsync().ContinueWith(_ => { W($"--- {DateTime.UtcNow:O} exited ({p.ExitCode})"); lock (log) log.Dispose(); });
        return true;
    }

    /// <summary>`dotnet Game.dll` of the repository this process was built in (bin/&lt;cfg&gt;/net10.0 at its root).</summary>
    static string DefaultGame()
    {
        var baseDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
        string cfg = baseDir.Parent?.Name ?? "Debug";
        for (var d = baseDir; d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "Game.csproj")))
            {
                var dlls = new[] { cfg, "Debug", "Release" }.Select(c => Path.Combine(d.FullName, "bin", c, "net10.0", "Game.dll"));
                return $"dotnet \"{dlls.FirstOrDefault(File.Exists) ?? dlls.First()}\"";
            }
        return "dotnet Game.dll";
    }
}
