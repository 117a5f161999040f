/*
 * Tests BrowserLogin end to end against a Python portal stub, started as a child process on a free
 * loopback port. Browse plays the browser by following the sign-in link with plain HTTP. The
 * portal's redirect then reaches the client's redirect_uri, and SignInAsync completes. Other tests
 * rewrite that link to forge callbacks, and they check which failures surface as
 * BrowserLoginException messages.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Web;
using Xunit;

namespace SyleLio.Tests;

public class BrowserLoginTests
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Starts stubs/portal.py on a free port; disposing it ends the portal.
    /// </summary>
    private sealed class Portal : IDisposable
    {
        private readonly Process process;

        public Portal(params string[] account)
        {
            // Port 0 lets the OS pick a free port, which is read back and then released so the
            // portal can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(TestSupport.Root, "stubs", "portal.py"));
            start.ArgumentList.Add("--port");
            start.ArgumentList.Add(port.ToString());
            foreach (var argument in account)
                start.ArgumentList.Add(argument);
            process = Process.Start(start)!;
            // Blocks until the portal prints its first line, so no request is sent before it
            // listens.
            process.StandardOutput.ReadLine(); // "listening on …"
            Uri = $"http://127.0.0.1:{port}";
        }

        public string Uri { get; }

        public void Dispose()
        {
            // Each test's using block ends its portal here, so no stub outlives its test.
            process.Kill();
            process.Dispose();
        }
    }

    /// <summary>
    /// These arguments give the portal a signed-in account; a Portal built with no arguments has
    /// none, and the failure test relies on that.
    /// </summary>
    private static Portal WithAccount() =>
        new("--name", "Ada Lovelace", "--email", "ada@example.org", "--organization", "org-1");

    /// <summary>
    /// The browser's part: follows the sign-in link in the background, as a browser does.
    /// </summary>
    private static Task<bool> Browse(Uri uri)
    {
        // The GET is started but not awaited, so SignInAsync keeps running and its callback
        // listener can receive the redirect while this request is still pending.
        _ = Http.GetAsync(uri);
        return Task.FromResult(true);
    }

    [Fact]
    public async Task Sign_in_returns_the_portal_account()
    {
        using var portal = WithAccount();

        var user = await new BrowserLogin(Http, portal.Uri).SignInAsync(Browse, TestContext.Current.CancellationToken);

        Assert.Equal("Ada Lovelace", user.Name);
        Assert.Equal("ada@example.org", user.Email);
        Assert.Equal("org-1", user.OrganizationId);
        Assert.NotEmpty(user.AuthenticationToken);
    }

    [Fact]
    public async Task Sign_in_failures_end_with_their_message()
    {
        using var portal = WithAccount();
        using var refusing = new Portal();
        var cancellation = TestContext.Current.CancellationToken;

        var denied = await Assert.ThrowsAsync<BrowserLoginException>(() =>
            new BrowserLogin(Http, refusing.Uri).SignInAsync(Browse, cancellation));
        Assert.Equal("No account is signed in at the portal.", denied.Message);

        // A code the portal never issued, sent to the client's callback with the right state.
        var unknownCode = await Assert.ThrowsAsync<BrowserLoginException>(() =>
            new BrowserLogin(Http, portal.Uri).SignInAsync(uri =>
            {
                var query = HttpUtility.ParseQueryString(uri.Query);
                // The real state is escaped back in, so the client accepts the callback and goes
                // on to redeem the code, which the portal then rejects.
                return Browse(new Uri($"{query["redirect_uri"]}?code=never-issued&state={Uri.EscapeDataString(query["state"]!)}"));
            }, cancellation));
        Assert.Equal("The sign-in code is unknown or already used.", unknownCode.Message);

        var noBrowser = await Assert.ThrowsAsync<BrowserLoginException>(() =>
            new BrowserLogin(Http, portal.Uri).SignInAsync(_ => Task.FromResult(false), cancellation));
        Assert.StartsWith("Could not open the browser", noBrowser.Message);
    }

    [Fact]
    public async Task A_callback_with_the_wrong_state_is_ignored()
    {
        using var portal = WithAccount();
        Task<HttpResponseMessage>? wrongState = null;

        var user = await new BrowserLogin(Http, portal.Uri).SignInAsync(uri =>
        {
            var redirect = HttpUtility.ParseQueryString(uri.Query)["redirect_uri"];
            // The forged callback is sent and answered before the real link is followed, so the
            // client must refuse it and keep waiting for the real code.
            wrongState = Task.Run(async () =>
            {
                var response = await Http.GetAsync($"{redirect}?code=forged&state=wrong");
                await Http.GetAsync(uri);
                return response;
            });
            return Task.FromResult(true);
        }, TestContext.Current.CancellationToken);

        // The client's listener answers the forged callback with Bad Request, while the sign-in
        // still completes with the portal's account.
        Assert.Equal(HttpStatusCode.BadRequest, (await wrongState!).StatusCode);
        Assert.Equal("ada@example.org", user.Email);
    }
}
