// The start: what the engine's player would do. It reads the settings, registers the scene
// builders, loads the first scene and runs the frame loop. A client reads the device commands of
// stdin; a dedicated server builds the Game scene and serves one match on its port.
using System;
using System.Collections.Generic;
using Mirror.SimpleWeb;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    public static int Main(string[] args)
    {
        var settings = Configure(args);
        if (settings.ContainsKey("server"))
            StartServer(int.Parse(Setting(settings, "port") ?? "7777"), int.Parse(Setting(settings, "match") ?? "0"), Setting(settings, "secret"));
        else
            StartClient();
        Engine.Run();
        return 0;
    }

    /// <summary>Points the game at its web services and prefs file from the command line.</summary>
    public static Dictionary<string, string> Configure(string[] args)
    {
        var settings = ParseArgs(args);
        string api = Setting(settings, "api");
        if (api != null)
        {
            LoginManager.AuthBaseUrl = api.TrimEnd('/');
            GameManager.DedicatedInternalApiBase = api;
        }
        Cupid.CupidURI = Setting(settings, "cupid") ?? Cupid.CupidURI;
        Cupid.SettingsPassword = Setting(settings, "cupid-password") ?? Cupid.SettingsPassword;
        PlayerPrefs.FilePath = Setting(settings, "prefs");
        return settings;
    }

    static Dictionary<string, string> ParseArgs(string[] args)
    {
        var settings = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--"))
                continue;
            bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
            settings[args[i].Substring(2)] = hasValue ? args[++i] : "";
        }
        return settings;
    }

    static string Setting(Dictionary<string, string> settings, string name) =>
        settings.TryGetValue(name, out string value) ? value : null;

    public static void RegisterScenes(bool server)
    {
        SceneManager.RegisterScene("Intro", Scenes.BuildIntro);
        SceneManager.RegisterScene("MainMenu", Scenes.BuildMainMenu);
        SceneManager.RegisterScene("Game", () => Scenes.BuildGame(server));
    }

    static void StartClient()
    {
        RegisterScenes(false);
        SceneManager.LoadScene("Intro");
        DeviceConsole.Start(Console.In, Console.Out);
    }

    static void StartServer(int port, int matchId, string secret)
    {
        RegisterScenes(true);
        SceneManager.LoadScene("Game");
        GameManager.DedicatedServerSecret = secret;
        GameManager.ConfigureDedicatedMatchReporting(matchId);
        new GameObject("ServerAutoClose").AddComponent<ServerAutoClose>();
        ((SimpleWebTransport)Mirror.Transport.active).port = (ushort)port;
        NetManager.instance.StartServer();
        Logger.Log($"Dedicated server for match {matchId} listening on port {port}");
    }
}
