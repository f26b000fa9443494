/*
 * Exercises ControlClient and PlanSummaryClient through StubHandler, which answers each request
 * from a lambda and records the request with its body. The cases cover the sign-in to sign-out
 * sequence on a chosen base, failover across the configured bases, how a refusal differs from a
 * server error, which base URIs the constructor accepts, and the upgrade and plan endpoints.
 */
using NorveTix.Core.Control;
using NorveTix.Core.Models;
using NorveTix.Core.Plans;

namespace NorveTix.Tests.Core;

public class ControlClientTests
{
    private static readonly Uri First = new("https://one.test/");
    private static readonly Uri Second = new("https://two.test/");

    /// <summary>
    /// The default bases are First then Second, the client version is 1.2.0 and maxAttempts is 3.
    /// </summary>
    private static ControlClient Create(StubHandler handler, IReadOnlyList<Uri>? apiBases = null, int maxAttempts = 3, bool allowLoopbackHttp = false) =>
        new(new HttpClient(handler), null, null, apiBases ?? [First, Second], allowLoopbackHttp, "windows", "en", "1.2.0", maxAttempts);

    [Fact]
    public async Task SignsInLoadsNodesAndMaterialThenSignsOut()
    {
        var handler = new StubHandler(request =>
        {
            var path = request.RequestUri!.AbsolutePath;
            // Every call after login must carry the token from the login answer as a bearer
            // header.
            if (path != "/v1/login") Assert.Equal("Bearer tok", request.Headers.Authorization?.ToString());
            return path switch
            {
                "/v1/login" => StubHandler.Ok("""{"email":"Ann@example.test","token":"tok"}"""),
                "/v1/nodes" => StubHandler.Ok("""{"nodes":[{"id":"n1","name":"Tokyo","host":"node.test","areaId":"jp","areaName":"Japan","port":443,"usage":"12%","level":"free"}]}"""),
                "/v1/connect" => StubHandler.Ok("""{"ipOrHost":"node.test","port":4242,"secret":"s","encrypt":"aes","nodePort":8443,"remoteDns":"10.0.0.53"}"""),
                _ => StubHandler.Ok("{}")
            };
        });
        var client = Create(handler);

        // Passing Second pins the session to that base: every recorded request goes there and the
        // session stores it. The email is trimmed in the form, while the session keeps the casing
        // the service answered.
        var session = await client.LoginAsync(" ann@example.test ", "pw", "device-1", Second, CancellationToken.None);
        var nodes = await client.GetNodesAsync(session, CancellationToken.None);
        var material = await client.GetConnectionMaterialAsync(session, nodes[0].Id, CancellationToken.None);
        await client.LogoutAsync(session, CancellationToken.None);

        Assert.Equal(new CalrezoSession("Ann@example.test", "tok", Second), session);
        Assert.Equal("Tokyo", Assert.Single(nodes).Name);
        // Server joins the host with nodePort, not port, giving node.test:8443. port 4242 becomes
        // Uid, and remoteDns passes through unchanged.
        Assert.Equal(("node.test:8443", 4242, "10.0.0.53"), (material.Server, material.Uid, material.RemoteDns));
        Assert.All(handler.Requests, r => Assert.Equal(Second.Host, r.Request.RequestUri!.Host));
        Assert.Contains("email=ann%40example.test&password=pw&lang=en&deviceid=device-1&platform=windows&version=1.2.0", handler.Requests[0].Body);
        Assert.Equal("node_id=n1", handler.Requests[2].Body);
        Assert.Equal("/v1/logout", handler.Requests[3].Request.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task SelectsTheFirstBaseThatAnswersAndStopsAfterMaxAttempts()
    {
        // Requests to First throw, so the first base that answers is Second.
        var handler = new StubHandler(request => request.RequestUri!.Host == First.Host
            ? throw new HttpRequestException("down")
            : StubHandler.Ok("{}"));
        Assert.Equal(Second, await Create(handler).SelectAvailableApiBaseAsync(CancellationToken.None));

        var down = new StubHandler(_ => throw new HttpRequestException("down"));
        // With every base down, the attempts cycle through the list (one, two, one) and stop after
        // maxAttempts = 3 with a ControlApiException.
        await Assert.ThrowsAsync<ControlApiException>(() => Create(down, maxAttempts: 3).SelectAvailableApiBaseAsync(CancellationToken.None));
        Assert.Equal(["one.test", "two.test", "one.test"], down.Requests.Select(r => r.Request.RequestUri!.Host));
    }

    [Fact]
    public async Task ARefusalEndsTheCallWithTheServiceMessageAndAServerErrorTriesTheNextBase()
    {
        // First answers 502 with a non-JSON body, which counts as a failure and moves on to
        // Second. Second's errcode 1001 is a refusal: its msg becomes the exception message, and
        // no third request follows.
        var handler = new StubHandler(request => request.RequestUri!.Host == First.Host
            ? StubHandler.Json("oops", System.Net.HttpStatusCode.BadGateway)
            : StubHandler.Json("""{"errcode":1001,"msg":"Wrong password"}"""));

        var error = await Assert.ThrowsAsync<ControlApiException>(() => Create(handler).LoginAsync("a@b.test", "x", "d", null, CancellationToken.None));

        Assert.Equal("Wrong password", error.Message);
        Assert.Equal(2, handler.Requests.Count);
    }

    [Theory]
    [InlineData("http://api.test/", true, false)]
    [InlineData("http://127.0.0.1:8080/", false, false)]
    [InlineData("http://127.0.0.1:8080/", true, true)]
    [InlineData("https://api.test/", false, true)]
    public void OnlyHttpsOrLoopbackHttpInTestModeIsAccepted(string apiBase, bool allowLoopbackHttp, bool accepted)
    {
        // Plain http to a non-loopback host is rejected even with the flag. Loopback http needs
        // the flag. https is accepted either way. Rejection is an ArgumentException from the
        // constructor.
        var create = () => Create(new StubHandler(_ => StubHandler.Ok("{}")), [new Uri(apiBase)], allowLoopbackHttp: allowLoopbackHttp);
        if (accepted) create();
        else Assert.Throws<ArgumentException>(create);
    }

    [Fact]
    public async Task UpgradeCheckGoesToTheOverrideAndMapsTheStatus()
    {
        // Only a query carrying the client version 1.2.0 gets the stable answer. Any other version
        // gets status nightly, which the check does not map and reports as ControlApiException.
        var handler = new StubHandler(request => request.RequestUri!.Query.Contains("version=1.2.0")
            ? StubHandler.Ok("""{"status":"stable","latest_version":"1.3.0","download_url":"https://one.test/NorveTix-1.3.0.exe","sha256":"ab","size":12}""")
            : StubHandler.Ok("""{"status":"nightly"}"""));

        var result = await Create(handler).CheckForUpgradeAsync(CancellationToken.None);

        // The upgrade check uses /api/client/upgrade rather than the /v1 paths, on the first base.
        Assert.Equal("/api/client/upgrade", handler.Requests[0].Request.RequestUri!.AbsolutePath);
        Assert.True(result.HasUpgrade);
        Assert.Equal(new CalrezoUpgradeCheckResult(CalrezoUpgradeStatus.Stable, "1.3.0", new Uri("https://one.test/NorveTix-1.3.0.exe"), "ab", 12), result);
        var unknown = new ControlClient(new HttpClient(handler), null, null, [First], false, "windows", "en", "9.0.0", 1);
        await Assert.ThrowsAsync<ControlApiException>(() => unknown.CheckForUpgradeAsync(CancellationToken.None));
    }

    [Fact]
    public async Task PlanSummaryIsReadWithTheTokenFromTheNextBaseWhenOneIsDown()
    {
        // First is down, so the plan is read from Second. The lang value is passed through
        // unchanged as a query parameter, and the token is sent as a bearer header.
        var handler = new StubHandler(request => request.RequestUri!.Host == First.Host
            ? throw new HttpRequestException("down")
            : StubHandler.Ok("""{"name":"Standard","summary":"30 days","expires_at":"2027-01-12T00:00:00Z"}"""));

        var plan = await new PlanSummaryClient(new HttpClient(handler), [First, Second]).GetCurrentAsync("tok", "jap", CancellationToken.None);

        Assert.Equal(new CalrezoPlanSummary("Standard", "30 days", new DateTimeOffset(2027, 1, 12, 0, 0, 0, TimeSpan.Zero)), plan);
        Assert.Equal("https://two.test/api/client/plan?lang=jap", handler.Requests[1].Request.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer tok", handler.Requests[1].Request.Headers.Authorization?.ToString());
    }
}
