/*
 * Tests RegistrationClient's email-code and sign-up calls: which base each request goes to, the
 * form it sends, and which failures move on to the fallback base and which end the call. The
 * client gets device-1, language eng, version 1.2.0 and Fallback as its only extra base; the
 * primary base is passed on each call.
 */
using NorveTix.Core.Registration;

namespace NorveTix.Tests.Core;

public class RegistrationClientTests
{
    private static readonly Uri Primary = new("https://one.test/");
    private static readonly Uri Fallback = new("https://two.test/");

    private static RegistrationClient Create(StubHandler handler) =>
        new(new HttpClient(handler), "device-1", "eng", "1.2.0", [Fallback]);

    [Fact]
    public async Task SendsTheCodeThenSignsUpOnTheFallbackBaseWhenThePrimaryIsDown()
    {
        // Only sign-up on the primary throws, so the code request succeeds there and sign-up falls
        // back to two.test.
        var handler = new StubHandler(request => request.RequestUri!.AbsolutePath == "/v1/signUp" && request.RequestUri.Host == Primary.Host
            ? throw new HttpRequestException("down")
            : StubHandler.Json("""{"errcode":0,"msg":"ok"}"""));
        var client = Create(handler);

        await client.SendEmailCodeAsync(" ann@example.test ", Primary, CancellationToken.None);
        await client.RegisterAsync("ann@example.test", "123456", "secret1", "terms-1", "privacy-1", Primary, CancellationToken.None);

        Assert.Equal("https://one.test/v1/sendEmailVcode", handler.Requests[0].Request.RequestUri!.AbsoluteUri);
        // The email is trimmed before encoding, and platform is sent as w here.
        Assert.Equal("email=ann%40example.test&type=1&lang=eng&deviceid=device-1&platform=w&version=1.2.0", handler.Requests[0].Body);
        Assert.Equal("https://two.test/v1/signUp", handler.Requests[^1].Request.RequestUri!.AbsoluteUri);
        // The code is sent twice, under both vcode and emalicode.
        Assert.Contains("vcode=123456&emalicode=123456&password=secret1", handler.Requests[^1].Body);
    }

    [Fact]
    public async Task ARetryAfterRefusalIsReportedWithoutTryingTheFallbackBase()
    {
        // The refusal carries a machine code and a retry delay in data, which the exception
        // exposes as ErrorCode and RetryAfterSeconds.
        var handler = new StubHandler(_ => StubHandler.Json("""{"errcode":429,"msg":"Too many requests.","data":{"error_code":"RATE_LIMITED","retry_after":42}}"""));

        var error = await Assert.ThrowsAsync<RegistrationApiException>(() => Create(handler).SendEmailCodeAsync("a@b.test", Primary, CancellationToken.None));

        Assert.Equal(("Too many requests.", "RATE_LIMITED", (int?)42), (error.Message, error.ErrorCode, error.RetryAfterSeconds));
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task ATimedOutCodeRequestIsUncertainAndNotSentAgain()
    {
        // A timeout is reported as uncertain delivery rather than retried: one request only, and
        // the fallback base is never tried.
        var handler = new StubHandler(_ => throw new TaskCanceledException("timeout"));

        await Assert.ThrowsAsync<RegistrationCodeDeliveryUncertainException>(() => Create(handler).SendEmailCodeAsync("a@b.test", Primary, CancellationToken.None));
        Assert.Single(handler.Requests);
    }
}
