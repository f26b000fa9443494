// Stands in for the NorveTix service: its control API (v1/...), service API (api/client/...) and a VPN node's /work endpoint.
using System.Buffers.Text;
using System.Net.WebSockets;
using System.Security.Cryptography;
using Microsoft.AspNetCore.WebUtilities;

namespace NorveTix.StandIn;

internal sealed record Node(string Id, string Name, string Host, string AreaId, string AreaName, string Usage, string Level, int? Port = null, string? Flag = null);

public static class StandInServer
{
    /// <summary>
    /// Settings come from appsettings.json beside the program and from args (--urls, --StandIn:...).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            // Settings are read once, so that many stand-ins in one process hold no file watchers.
            Args = ["--hostBuilder:reloadConfigOnChange=false", .. args],
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Services.AddSingleton<StandInState>();
        var app = builder.Build();
        var state = app.Services.GetRequiredService<StandInState>();
        var settings = app.Configuration.GetSection("StandIn");
        app.UseWebSockets();

        IResult WithAccount(HttpRequest request, Func<Account, IResult> answer) => state.FindToken(Token(request)) is { } account
            ? answer(account)
            : Fail("Sign in again: the session token is missing or unknown.", status: StatusCodes.Status401Unauthorized);

        var v1 = app.MapGroup("v1");
        v1.MapGet("ping", () => Ok(new { time = DateTimeOffset.UtcNow }));
        v1.MapPost("sendEmailVcode", async (HttpRequest request) =>
        {
            var email = (await request.ReadFormAsync())["email"].ToString().Trim();
            if (email.Length == 0) return Fail("An e-mail address is required.");
            return state.MailCode(email) is { } wait
                ? Fail($"A code was sent less than a minute ago; try again in {wait} s.", new { retry_after = wait })
                : Ok(new { email });
        });
        v1.MapPost("signUp", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var email = form["email"].ToString().Trim();
            var code = form["vcode"].ToString() is { Length: > 0 } vcode ? vcode : form["emalicode"].ToString();
            return state.SignUp(email, code.Trim(), form["password"].ToString()) is { } refusal ? Fail(refusal) : Ok(new { email });
        });
        v1.MapPost("login", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            return state.Login(form["email"].ToString().Trim(), form["password"].ToString()) is { } account
                ? Ok(new { email = account.Email, token = state.IssueToken(account) })
                : Fail("The e-mail address or password is wrong.");
        });
        v1.MapGet("nodes", (HttpRequest request) => WithAccount(request, _ => Ok(new { nodes = Nodes(settings) })));
        v1.MapPost("connect", async (HttpRequest request) =>
        {
            var nodeId = (await request.ReadFormAsync())["node_id"].ToString();
            return WithAccount(request, account => Nodes(settings).Any(node => node.Id == nodeId)
                ? Ok(new
                {
                    // The node is this stand-in's own /work endpoint, reached as the request reached it.
                    ipOrHost = request.Host.Host,
                    port = account.Uid,
                    secret = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(18)),
                    encrypt = settings["Encrypt"],
                    nodePort = request.Host.Port ?? 443,
                    remoteDns = settings["RemoteDns"]
                })
                : Fail($"There is no node {nodeId}."));
        });
        v1.MapPost("logout", (HttpRequest request) => WithAccount(request, account =>
        {
            state.Revoke(Token(request)!);
            return Ok(new { email = account.Email });
        }));

        var api = app.MapGroup("api/client");
        api.MapPost("desktop-auth/sessions", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var challenge = form["code_challenge"].ToString();
            if (!Uri.TryCreate(form["redirect_uri"].ToString(), UriKind.Absolute, out var redirectUri) || challenge.Length == 0)
                return Fail("redirect_uri and code_challenge are required.");
            var seconds = settings.GetValue("DesktopAuthSeconds", 300);
            var session = state.CreateSession(redirectUri, challenge, TimeSpan.FromSeconds(seconds));
            return Ok(new
            {
                session_id = session.Id,
                state = session.State,
                authorization_url = $"{Origin(request)}/api/client/desktop-auth/authorize?session_id={session.Id}",
                expires_in = seconds
            });
        });
        api.MapGet("desktop-auth/authorize", (string? session_id) => state.FindSession(session_id) is null ? Expired() : SignInPage(""));
        api.MapPost("desktop-auth/authorize", async (HttpRequest request, string? session_id) =>
        {
            if (state.FindSession(session_id) is not { } session) return Expired();
            var form = await request.ReadFormAsync();
            if (state.Login(form["email"].ToString().Trim(), form["password"].ToString()) is not { } account)
                return SignInPage("The e-mail address or password is wrong.");
            return Results.Redirect(QueryHelpers.AddQueryString(session.RedirectUri.AbsoluteUri, new Dictionary<string, string?>
            {
                ["code"] = state.Approve(session, account),
                ["state"] = session.State,
                ["session_id"] = session.Id
            }));
        });
        api.MapPost("desktop-auth/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            return state.Redeem(form["session_id"].ToString(), form["code"].ToString(), form["code_verifier"].ToString()) is { } account
                ? Ok(new { email = account.Email, token = state.IssueToken(account) })
                : Fail("The sign-in code is wrong, used or expired, or does not match the code verifier.");
        });
        api.MapGet("upgrade", (HttpRequest request, string? version) =>
        {
            var latest = settings["Upgrade:Version"]!;
            var package = new FileInfo(PackagePath(settings));
            using var stream = package.OpenRead();
            return Ok(new
            {
                status = Version.TryParse(latest, out var offered) && Version.TryParse(version, out var asked) && offered > asked ? "stable" : "latest",
                latest_version = latest,
                download_url = $"{Origin(request)}/download/{Uri.EscapeDataString(package.Name)}",
                sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)),
                size = package.Length
            });
        });
        api.MapGet("plan", (HttpRequest request) => WithAccount(request, account =>
        {
            var days = settings.GetValue("Plan:Days", 30);
            var expiresAt = account.CreatedAt.AddDays(days);
            var daysLeft = Math.Max(0, (int)Math.Ceiling((expiresAt - DateTimeOffset.UtcNow).TotalDays));
            return Ok(new { name = settings["Plan:Name"], summary = $"{daysLeft} of {days} days left", expires_at = expiresAt.ToString("O") });
        }));
        app.MapGet("download/{name}", (string name) => PackagePath(settings) is var path && name == Path.GetFileName(path)
            ? Results.File(path, "application/octet-stream", name)
            : Results.NotFound());

        app.Map("/work", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[64 * 1024];
            var firstPacketRead = false;
            try
            {
                while (true)
                {
                    var received = await socket.ReceiveAsync(buffer.AsMemory(), context.RequestAborted);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, context.RequestAborted);
                        return;
                    }
                    // The first packet is encrypted for the real service's key: it is read, not answered.
                    if (firstPacketRead)
                        await socket.SendAsync(buffer.AsMemory(0, received.Count), received.MessageType, received.EndOfMessage, context.RequestAborted);
                    firstPacketRead |= received.EndOfMessage;
                }
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException) { }
        });
        return app;
    }

    private static IResult Ok(object data) => Results.Json(new { errcode = 0, msg = "ok", data });

    private static IResult Fail(string msg, object? data = null, int status = StatusCodes.Status200OK) =>
        Results.Json(new { errcode = 1, msg, data = data ?? new { } }, statusCode: status);

    private static string? Token(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;

    private static Node[] Nodes(IConfiguration settings) => settings.GetSection("Nodes").Get<Node[]>() ?? [];

    private static string PackagePath(IConfiguration settings) => Path.Combine(AppContext.BaseDirectory, settings["Upgrade:PackageFile"]!);

    private static string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static IResult Expired() => Results.Content("This sign-in request is unknown or has expired.", "text/plain", statusCode: StatusCodes.Status404NotFound);

    private static IResult SignInPage(string error) => Results.Content($"""
        <!doctype html><meta charset="utf-8"><title>NorveTix sign-in</title>
        <form method="post"><h1>Sign in to NorveTix</h1><p>{error}</p>
        <p><input name="email" type="email" placeholder="E-mail" required> <input name="password" type="password" placeholder="Password" required></p>
        <button>Sign in</button></form>
        """, "text/html; charset=utf-8");
}
