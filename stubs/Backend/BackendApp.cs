// Stand-in for the game's MATSCH web service and its Cupid matchmaker: options and HTTP routes.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Backend;

public sealed class BackendOptions
{
    public string Secret, CupidPassword, TableSettingsFile, GameCommand, LogsDir;
    public int PortMin, PortMax, EntryFee, BetFee, RcPrize, ParticipantCc, WaitingTime;

    public static BackendOptions From(IConfiguration c) => new()
    {
        Secret = c["secret"] ?? "dev-secret",
        CupidPassword = c["cupid-password"] ?? "cupid",
        TableSettingsFile = c["table-settings"],
        GameCommand = c["game"],
        LogsDir = c["logs"] ?? Path.Combine(Path.GetTempPath(), "backend-rooms"),
        PortMin = c.GetValue("port-min", 7780),
        PortMax = c.GetValue("port-max", 7799),
        EntryFee = c.GetValue("entry-fee", 20),         // coins: 5.0 RC
        RcPrize = c.GetValue("rc-prize", 36),           // coins: 9.0 RC, the pot less 10%
        BetFee = c.GetValue("bet-fee", 10),             // percent kept from a rematch pot
        ParticipantCc = c.GetValue("participant-cc", 100),
        WaitingTime = c.GetValue("waiting-time", 10),   // seconds a queue entry lives unseen
    };
}

public static class BackendApp
{
    internal static readonly JsonSerializerOptions Json = new()
    {
        IncludeFields = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    internal static IResult J(object body, int code = 200) => Results.Json(body, Json, statusCode: code);
    internal static IResult Err(int code, string error) => J(new { ok = false, error }, code);

    static async Task<JsonNode> Body(HttpRequest r)
    {
        try { return await JsonNode.ParseAsync(r.Body); } catch (JsonException) { return null; }
    }

    static string S(JsonNode j, string k) => j is JsonObject o && o[k] is JsonValue v && v.TryGetValue(out string s) ? s : null;
    static int I(JsonNode j, string k) => j is JsonObject o && o[k] is JsonValue v && v.TryGetValue(out int i) ? i : 0;
    static string Bearer(HttpRequest r)
    {
        string h = r.Headers.Authorization;
        return h != null && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
    }

    public static WebApplication Build(string[] args, Action<IServiceCollection> configureServices = null)
    {
        var b = WebApplication.CreateBuilder(args);
        b.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var o = BackendOptions.From(b.Configuration);
        b.Services.AddSingleton(o);
        b.Services.AddSingleton<IRcBilling, UnpaidBilling>();
        b.Services.AddSingleton<Rooms>();
        b.Services.AddSingleton<BackendState>();
        configureServices?.Invoke(b.Services);
        var app = b.Build();
        var st = app.Services.GetRequiredService<BackendState>();
        var rooms = app.Services.GetRequiredService<Rooms>();
        rooms.BaseUrl = () =>
        {
            string u = app.Urls.FirstOrDefault(x => x.StartsWith("http:")) ?? app.Urls.First();
            foreach (var any in new[] { "[::]", "0.0.0.0", "+", "*" })
                u = u.Replace("://" + any, "://127.0.0.1");
            return u.TrimEnd('/');
        };
        app.Lifetime.ApplicationStopping.Register(rooms.KillAll);
        bool SecretOk(HttpRequest r) => r.Headers["X-Dedicated-Server-Secret"] == o.Secret;
        bool PasswordOk(string p) => p == o.CupidPassword;

        // MATSCH: accounts
        app.MapPost("/auth/register", async (HttpRequest r) =>
        {
            var j = await Body(r);
            return st.Register(S(j, "username"), S(j, "email"), S(j, "password"));
        });
        app.MapPost("/auth/login", async (HttpRequest r) =>
        {
            var j = await Body(r);
            return st.Login(S(j, "username"), S(j, "password"));
        });
        app.MapGet("/auth/user", (HttpRequest r) => st.UserInfo(Bearer(r)));
        app.MapGet("/auth/rc-packs", () => J(new { ok = true, packs = BackendState.Packs.Select(p => new { id = p.Id, usd = p.Usd, rc = p.Coins }) }));
        app.MapPost("/auth/purchase-rc", async (HttpRequest r) => await st.Purchase(Bearer(r), S(await Body(r), "pack")));
        app.MapGet("/table_settings", () => st.TableSettings(out var t) ? J(t) : Err(500, "Bad table settings file"));
        app.MapGet("/players/{id:int}/rc", (int id) => st.PlayerRc(id));

        // MATSCH: internal routes of the dedicated servers
        app.MapMethods("/internal/match/{id:int}", ["PATCH"], async (int id, HttpRequest r) =>
            !SecretOk(r) ? Err(401, "Invalid dedicated server secret") : st.SetStatus(id, S(await Body(r), "status")));
        app.MapMethods("/internal/match/{id:int}/winner", ["PATCH"], async (int id, HttpRequest r) =>
            !SecretOk(r) ? Err(401, "Invalid dedicated server secret") : st.SetWinner(id, I(await Body(r), "winner_id")));
        app.MapPost("/internal/rematch", async (HttpRequest r) =>
        {
            if (!SecretOk(r)) return Err(401, "Invalid dedicated server secret");
            var j = await Body(r);
            return st.Rematch(I(j, "user_red_id"), I(j, "user_blue_id"), I(j, "entry_fee"));
        });

        // Cupid
        app.MapGet("/settings", (string password = null) =>
            PasswordOk(password) ? (st.TableSettings(out var t) ? J(st.Settings(t)) : Err(500, "Bad table settings file")) : Err(401, "Wrong password"));
        app.MapPost("/queue", (HttpRequest r) => st.JoinOrPoll(Bearer(r)));
        app.MapPost("/queue/cancel", (HttpRequest r) => st.Cancel(Bearer(r)));
        IResult Reopen(string password = null, int port = 0)
        {
            if (!PasswordOk(password)) return Err(401, "Wrong password");
            var (code, body) = rooms.Reopen(port);
            return J(body, code);
        }
        app.MapGet("/reopen", Reopen);
        app.MapGet("/internal/admin/reopen", Reopen);
        return app;
    }
}
