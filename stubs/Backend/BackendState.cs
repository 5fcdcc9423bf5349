// Stand-in for the game's MATSCH web service (accounts, balances, matches) and its Cupid matchmaker
// (settings, queue): all state in memory. Amounts are coins (4 coins = 1 RC).
using System.Security.Cryptography;
using System.Text.Json;
using static Backend.BackendApp;

namespace Backend;

sealed class User
{
    public int Id, Cc, Rc;
    public long LastSeen;
    public string Username, Email, CreatedAt, LastLoggedAt;
    public byte[] Salt, Hash;
}

sealed class Match
{
    public int Id, Red, Blue, EntryFee, Prize, Port, Winner;
    public long InitTime;
    public bool Started;
    public string Status = "created";
    public DateTime Finished;
}

sealed class TableSettingsDto
{
#pragma warning disable CS0649 // filled by the JSON reader
    public string entry_fee, bet_fee, version, error_msg, warning_msg;
#pragma warning restore CS0649
}

sealed class BackendState(BackendOptions o, IRcBilling billing, Rooms rooms)
{
    public static readonly (string Id, int Usd, int Coins)[] Packs = [("usd_5", 5, 20), ("usd_20", 20, 80), ("usd_50", 50, 200)];
    const string GameName = "matsch";

    readonly object gate = new();
    readonly Dictionary<int, User> users = new();
    readonly Dictionary<string, int> tokens = new();
    readonly Dictionary<int, Match> matches = new();
    readonly List<(int UserId, DateTime Seen)> queue = new();
    readonly Dictionary<int, (int MatchId, DateTime At)> assigned = new();

    static string Now => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
    static long Unix => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static string Rc(int coins) => $"{coins / 4}.{coins % 4} RC";
    static byte[] Hash(string pw, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(pw, salt, 100_000, HashAlgorithmName.SHA256, 32);

    string NewToken(User u)
    {
        string t = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        tokens[t] = u.Id;
        u.LastLoggedAt = Now;
        return t;
    }

    User Auth(string token)
    {
        lock (gate) return token != null && tokens.TryGetValue(token, out int id) ? users[id] : null;
    }

    static bool ValidEmail(string e)
    {
        int at = e.IndexOf('@');
        if (at <= 0 || e.IndexOf('@', at + 1) >= 0 || e.Any(char.IsWhiteSpace)) return false;
        int dot = e[(at + 1)..].LastIndexOf('.');
        return dot > 0 && dot < e.Length - at - 2;
    }

    public IResult Register(string username, string email, string password)
    {
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            return Err(400, "Please fill in all fields");
        email = email.Trim().ToLowerInvariant();
        if (!ValidEmail(email)) return Err(400, "Please enter a valid email address");
        if (username.Length is < 3 or > 16) return Err(400, "Username must be between 3 and 16 characters");
        if (password.Length is < 8 or > 20) return Err(400, "Password must be between 8 and 20 characters");
        byte[] salt = RandomNumberGenerator.GetBytes(16), hash = Hash(password, salt);
        lock (gate)
        {
            if (users.Values.Any(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
                return Err(409, "Username is already taken");
            if (users.Values.Any(u => u.Email == email)) return Err(409, "Email is already registered");
            var user = new User
            {
                Id = users.Count + 1, Username = username, Email = email, Salt = salt, Hash = hash, CreatedAt = Now
            };
            users[user.Id] = user;
            return J(new { ok = true, token = NewToken(user) });
        }
    }

    public IResult Login(string username, string password)
    {
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)) return Err(400, "Please fill in all fields");
        User u;
        lock (gate) u = users.Values.FirstOrDefault(x => string.Equals(x.Username, username, StringComparison.OrdinalIgnoreCase));
        if (u == null || !CryptographicOperations.FixedTimeEquals(Hash(password, u.Salt), u.Hash))
            return Err(401, "Invalid username or password");
        lock (gate) return J(new { ok = true, token = NewToken(u) });
    }

    public IResult UserInfo(string token)
    {
        var u = Auth(token);
        if (u == null) return Err(401, "Session expired. Please sign in again.");
        lock (gate)
            return J(new
            {
                ok = true,
                user = new { id = u.Id, username = u.Username, email = u.Email, cc = u.Cc, rc = u.Rc, created_at = u.CreatedAt, last_logged_at = u.LastLoggedAt }
            });
    }

    public async Task<IResult> Purchase(string token, string pack)
    {
        var u = Auth(token);
        if (u == null) return Err(401, "Session expired. Please sign in again.");
        var p = Packs.FirstOrDefault(x => x.Id == pack);
        if (p.Id == null) return Err(400, "Invalid pack (use usd_5, usd_20, or usd_50)");
        var paid = await billing.ChargeAsync(u.Id, p.Id, p.Usd, p.Coins);
        if (paid == null || !paid.Paid) return J(new { ok = false, error = paid?.Error ?? "Purchase failed" });
        lock (gate) u.Rc += p.Coins;
        return J(new { ok = true });
    }

    public bool TableSettings(out TableSettingsDto t)
    {
        t = new TableSettingsDto { version = "1.0", entry_fee = Rc(o.EntryFee), bet_fee = $"{o.BetFee}%" };
        if (o.TableSettingsFile == null) return true;
        try { t = JsonSerializer.Deserialize<TableSettingsDto>(File.ReadAllText(o.TableSettingsFile), Json); return t != null; }
        catch (Exception e) when (e is IOException or JsonException) { return false; }
    }

    public object Settings(TableSettingsDto t) => new
    {
        minimum_players = 2, maximum_players = 2, waiting_time = o.WaitingTime,
        port_range_min = o.PortMin, port_range_max = o.PortMax,
        games = new[] { new { name = GameName, exe = o.GameCommand ?? "Game" } },
        entry_fee = o.EntryFee, bet_fee = o.BetFee, rc_prize = o.RcPrize, table_settings = t
    };

    public IResult PlayerRc(int id)
    {
        lock (gate)
            return users.TryGetValue(id, out var u) ? J(new { ok = true, player_id = id, rc = (float)u.Rc }) : Err(404, "Player not found");
    }

    public IResult SetStatus(int id, string status)
    {
        if (string.IsNullOrWhiteSpace(status)) return Err(400, "status is required");
        lock (gate)
        {
            if (!matches.TryGetValue(id, out var m)) return Err(404, "Match not found");
            m.Status = status;
            return J(new { ok = true, id, status });
        }
    }

    public IResult SetWinner(int id, int winner)
    {
        lock (gate)
        {
            if (!matches.TryGetValue(id, out var m)) return Err(404, "Match not found");
            if (m.Winner != 0) return Err(409, "Winner already recorded");
            if (winner == 0 || (winner != m.Red && winner != m.Blue)) return Err(400, "winner_id is not a player of this match");
            m.Winner = winner;
            m.Finished = DateTime.UtcNow;
            users[winner].Rc += m.Prize;
            users[m.Red].Cc += o.ParticipantCc;
            users[m.Blue].Cc += o.ParticipantCc;
            return J(new
            {
                ok = true, id, winner_id = winner,
                economy = new { entry_fee_rc = m.EntryFee, rc_prize = m.Prize, participant_cc = o.ParticipantCc }
            });
        }
    }

    public IResult Rematch(int red, int blue, int fee)
    {
        lock (gate)
        {
            if (!users.TryGetValue(red, out var r) || !users.TryGetValue(blue, out var b)) return Err(404, "Unknown user");
            if (red == blue) return Err(400, "user_red_id and user_blue_id must differ");
            if (fee <= 0) return Err(400, "entry_fee must be positive");
            var poor = new[] { r, b }.FirstOrDefault(u => u.Rc < fee);
            if (poor != null) return Err(402, $"Not enough RC: {poor.Username}");
            int port = rooms.FreePort();
            if (port == 0) return Err(503, "No free room port");
            int pot = 2 * fee;
            r.LastSeen = b.LastSeen = Unix;
            return J(MatchBody(StartMatch(red, blue, fee, pot - pot * o.BetFee / 100, port), 0));
        }
    }

    Match StartMatch(int red, int blue, int fee, int prize, int port)
    {
        users[red].Rc -= fee;
        users[blue].Rc -= fee;
        var m = new Match { Id = matches.Count + 1, Red = red, Blue = blue, EntryFee = fee, Prize = prize, Port = port, InitTime = Unix };
        matches[m.Id] = m;
        m.Started = rooms.Start(port, m.Id);
        return m;
    }

    object MatchBody(Match m, int forUser)
    {
        object P(int id)
        {
            var u = users[id];
            var l10 = matches.Values.Where(x => x.Winner != 0 && (x.Red == id || x.Blue == id)).OrderByDescending(x => x.Finished).Take(10).ToList();
            int w = l10.Count(x => x.Winner == id);
            return new { Name = u.Username, u.LastSeen, l10_wins = w, l10_losses = l10.Count - w, UserId = id, rc = (float)u.Rc };
        }
        var players = new[] { P(m.Red), P(m.Blue) };
        object Side(string team) => new
        {
            Players = players, GameName, m.Port, m.InitTime, instance_started = m.Started, match_id = m.Id,
            entry_fee = m.EntryFee, rc_prize = m.Prize, your_team = team
        };
        return new
        {
            ok = true, entry_fee = m.EntryFee, rc_prize = m.Prize, for_red = Side("red"), for_blue = Side("blue"),
            your_team = forUser == m.Red ? "red" : forUser == m.Blue ? "blue" : null
        };
    }

    /// <summary>Joins the queue or keeps the entry alive; answers the match once this player is in one.</summary>
    public IResult JoinOrPoll(string token)
    {
        var u = Auth(token);
        if (u == null) return Err(401, "Session expired. Please sign in again.");
        lock (gate)
        {
            var now = DateTime.UtcNow;
            queue.RemoveAll(e => (now - e.Seen).TotalSeconds > o.WaitingTime);
            foreach (var k in assigned.Where(a => (now - a.Value.At).TotalSeconds > o.WaitingTime).Select(a => a.Key).ToList())
                assigned.Remove(k);
            if (!assigned.ContainsKey(u.Id))
            {
                int i = queue.FindIndex(e => e.UserId == u.Id);
                if (u.Rc < o.EntryFee)
                {
                    if (i >= 0) queue.RemoveAt(i);
                    return Err(402, "Not enough RC to play");
                }
                if (i >= 0) queue[i] = (u.Id, now); else queue.Add((u.Id, now));
                u.LastSeen = Unix;
                queue.RemoveAll(e => users[e.UserId].Rc < o.EntryFee);
                while (queue.Count >= 2)
                {
                    int port = rooms.FreePort();
                    if (port == 0) break;
                    var m = StartMatch(queue[0].UserId, queue[1].UserId, o.EntryFee, o.RcPrize, port);
                    queue.RemoveRange(0, 2);
                    assigned[m.Red] = assigned[m.Blue] = (m.Id, now);
                }
            }
            if (assigned.Remove(u.Id, out var a)) return J(MatchBody(matches[a.MatchId], u.Id));
            return J(new { ok = true, entry_fee = o.EntryFee, rc_prize = o.RcPrize });
        }
    }

    public IResult Cancel(string token)
    {
        var u = Auth(token);
        if (u == null) return Err(401, "Session expired. Please sign in again.");
        lock (gate) return J(new { ok = true, removed = queue.RemoveAll(e => e.UserId == u.Id) > 0 });
    }
}
