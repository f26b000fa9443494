/*
 * Covers desktop browser sign-in. DesktopAuthClient creates a session and exchanges the code;
 * DesktopAuthCallbackParser validates the loopback redirect; DesktopAuthPkce produces the verifier
 * and challenge pair. StubHandler answers and records the HTTP side, while the parser and PKCE
 * helpers are checked with fixed inputs.
 */
using NorveTix.Core.Authentication;

namespace NorveTix.Tests.Core;

public class DesktopAuthTests
{
    /// <summary>
    /// A session answer with a 600-second lifetime, which the client accepts in the first test.
    /// </summary>
    private const string Created = """{"session_id":"s1","state":"st","authorization_url":"https://two.test/authorize?session_id=s1","expires_in":600}""";

    [Fact]
    public async Task CreatesTheSessionOnTheNextBaseAndExchangesTheCodeThere()
    {
        var handler = new StubHandler(request => request.RequestUri!.AbsolutePath.EndsWith("/token")
            ? StubHandler.Ok("""{"email":"ann@example.test","token":"tok"}""")
            : StubHandler.Ok(Created));
        // The plain-http base is listed first, yet the session comes back bound to the https base.
        // The exchange then posts to the session's base, while the control base passed in is only
        // carried into the result.
        var client = new DesktopAuthClient(new HttpClient(handler), [new Uri("http://one.test/"), new Uri("https://two.test/")]);

        var session = await client.CreateSessionAsync(new Uri("http://127.0.0.1:5000/callback"), "challenge", "en", "1.2.0", CancellationToken.None);
        var signedIn = await client.ExchangeAsync(session, "code", "verifier", new Uri("https://control.test/"), CancellationToken.None);

        Assert.Equal(new DesktopAuthSessionInfo(new Uri("https://two.test/"), "s1", "st", new Uri("https://two.test/authorize?session_id=s1"), 600), session);
        Assert.Equal(("ann@example.test", "tok", "https://control.test/"), (signedIn.Email, signedIn.Token, signedIn.ControlApiBaseUri.AbsoluteUri));
        Assert.Equal("https://two.test/api/client/desktop-auth/token", handler.Requests[^1].Request.RequestUri!.AbsoluteUri);
        Assert.Equal("session_id=s1&code=code&code_verifier=verifier", handler.Requests[^1].Body);
    }

    [Theory]
    [InlineData("""{"errcode":1,"msg":"no"}""")]
    [InlineData("""{"errcode":0,"data":{"session_id":"s1","state":"st","authorization_url":"http://two.test/a","expires_in":60}}""")]
    [InlineData("""{"errcode":0,"data":{"session_id":"s1","state":"st","authorization_url":"https://two.test/a","expires_in":601}}""")]
    [InlineData("""{"errcode":0,"data":{"session_id":"s1","authorization_url":"https://two.test/a","expires_in":60}}""")]
    public async Task RejectedSessionAnswersFailAfterEveryBase(string answer)
    {
        var handler = new StubHandler(_ => StubHandler.Json(answer));
        var client = new DesktopAuthClient(new HttpClient(handler), [new Uri("https://one.test/"), new Uri("https://two.test/")]);

        var error = await Assert.ThrowsAsync<DesktopAuthException>(() => client.CreateSessionAsync(new Uri("http://127.0.0.1:5000/callback"), "c", "en", "1", CancellationToken.None));

        Assert.Equal("DESKTOP_AUTH_UNAVAILABLE_AFTER_FALLBACK", error.Message);
        Assert.Equal(2, handler.Requests.Count);
    }

    [Theory]
    [InlineData("http://127.0.0.1:5000/callback?code=a+b%2Fc&state=st&session_id=s1", "a b/c")]
    [InlineData("https://127.0.0.1:5000/callback?code=x&state=st&session_id=s1", null)]
    [InlineData("http://127.0.0.1/callback?code=x&state=st&session_id=s1", null)]
    [InlineData("http://example.test:5000/callback?code=x&state=st&session_id=s1", null)]
    [InlineData("http://127.0.0.1:5000/other?code=x&state=st&session_id=s1", null)]
    [InlineData("http://127.0.0.1:5000/callback?code=x&state=other&session_id=s1", null)]
    [InlineData("http://127.0.0.1:5000/callback?code=x&state=st&session_id=s2", null)]
    [InlineData("http://127.0.0.1:5000/callback?code=%20&state=st&session_id=s1", null)]
    public void CallbackIsAcceptedOnlyOnTheLoopbackListenerWithMatchingStateAndSession(string callback, string? code)
    {
        var parse = () => DesktopAuthCallbackParser.Parse(new Uri(callback), "st", "s1");
        if (code is null) Assert.Equal("DESKTOP_AUTH_CALLBACK_INVALID", Assert.Throws<DesktopAuthException>(parse).Message);
        else Assert.Equal(code, parse().Code);
    }

    [Fact]
    public void PkceChallengeIsTheS256OfTheVerifier()
    {
        // The example pair of RFC 7636, appendix B.
        Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", DesktopAuthPkce.ChallengeFor("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));
        // Create yields a 43-character verifier whose challenge equals ChallengeFor applied to it.
        var pair = DesktopAuthPkce.Create();
        Assert.Equal(43, pair.Verifier.Length);
        Assert.Equal(DesktopAuthPkce.ChallengeFor(pair.Verifier), pair.Challenge);
    }
}
