// Stands in for the NorveTix service's account store and mail outbox: accounts, e-mail codes, tokens and desktop sign-in sessions, in memory.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace NorveTix.StandIn;

internal sealed record Account(string Email, byte[] Salt, byte[] Hash, int Uid, DateTimeOffset CreatedAt);

internal sealed record AuthSession(string Id, string State, Uri RedirectUri, string Challenge, DateTimeOffset ExpiresAt)
{
    public string? Code { get; set; }
    public Account? Account { get; set; }
}

public sealed class StandInState
{
    private static readonly TimeSpan CodeInterval = TimeSpan.FromSeconds(60);
    private readonly Lock _gate = new();
    private readonly Dictionary<string, (string Code, DateTimeOffset SentAt)> _outbox = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _tokens = [];
    private readonly Dictionary<string, AuthSession> _sessions = [];

    /// <summary>
    /// The code last mailed to the address and not yet used for a sign-up, or null.
    /// </summary>
    public string? LastCode(string email)
    {
        lock (_gate) return _outbox.TryGetValue(email.Trim(), out var mail) ? mail.Code : null;
    }

    /// <summary>
    /// Mails a new code, unless one went to the address less than a minute ago: then the seconds left.
    /// </summary>
    internal int? MailCode(string email)
    {
        var now = DateTimeOffset.UtcNow;
        string code;
        lock (_gate)
        {
            if (_outbox.TryGetValue(email, out var last) && now - last.SentAt < CodeInterval)
                return (int)Math.Ceiling((CodeInterval - (now - last.SentAt)).TotalSeconds);
            code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            _outbox[email] = (code, now);
        }
        Console.WriteLine($"[mail] to {email}: your NorveTix verification code is {code}");
        return null;
    }

    /// <summary>
    /// Creates the account; the refusal's message otherwise.
    /// </summary>
    internal string? SignUp(string email, string code, string password)
    {
        lock (_gate)
        {
            if (!_outbox.TryGetValue(email, out var mail) || mail.Code != code) return "The verification code is wrong.";
            if (_accounts.ContainsKey(email)) return "This e-mail address is already registered.";
            var salt = RandomNumberGenerator.GetBytes(16);
            _accounts[email] = new Account(email, salt, Hash(password, salt), 1025 + _accounts.Count, DateTimeOffset.UtcNow);
            _outbox.Remove(email);
            return null;
        }
    }

    internal Account? Login(string email, string password)
    {
        Account? account;
        lock (_gate) _accounts.TryGetValue(email, out account);
        return account is not null && CryptographicOperations.FixedTimeEquals(account.Hash, Hash(password, account.Salt)) ? account : null;
    }

    internal string IssueToken(Account account)
    {
        var token = NewId();
        lock (_gate) _tokens[token] = account;
        return token;
    }

    internal Account? FindToken(string? token)
    {
        lock (_gate) return token is not null && _tokens.TryGetValue(token, out var account) ? account : null;
    }

    internal void Revoke(string token)
    {
        lock (_gate) _tokens.Remove(token);
    }

    internal AuthSession CreateSession(Uri redirectUri, string challenge, TimeSpan lifetime)
    {
        var session = new AuthSession(NewId(), NewId(), redirectUri, challenge, DateTimeOffset.UtcNow + lifetime);
        lock (_gate) _sessions[session.Id] = session;
        return session;
    }

    internal AuthSession? FindSession(string? id)
    {
        lock (_gate) return id is not null && _sessions.TryGetValue(id, out var session) && session.ExpiresAt > DateTimeOffset.UtcNow ? session : null;
    }

    internal string Approve(AuthSession session, Account account)
    {
        lock (_gate)
        {
            session.Account = account;
            return session.Code = NewId();
        }
    }

    /// <summary>
    /// The account that approved the session, when the code is the session's, unused, and the
    /// verifier's S256 challenge is the one the session was created with; the code is used up.
    /// </summary>
    internal Account? Redeem(string sessionId, string code, string verifier)
    {
        lock (_gate)
        {
            if (FindSession(sessionId) is not { Code: not null, Account: { } account } session || session.Code != code
                || Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != session.Challenge)
                return null;
            _sessions.Remove(sessionId);
            return account;
        }
    }

    private static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 50_000, HashAlgorithmName.SHA256, 32);

    private static string NewId() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));
}
