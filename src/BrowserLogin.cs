using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyleLio.Data;

namespace SyleLio;

public class BrowserLoginException : Exception
{
	public BrowserLoginException(string message)
		: base(message)
	{
	}
}

/// <summary>
/// Signs the desktop client in through the portal's OAuth 2.0 authorization
/// code flow with PKCE (RFC 7636). The system browser is sent to the
/// portal's authorize page. After sign-in, the portal redirects the browser
/// back to <c>http://127.0.0.1:&lt;port&gt;/callback</c>, where a listener
/// waits on a port chosen by the operating system.
///
/// The desktop client then exchanges the authorization code with the portal
/// for the signed-in user. It presents the code verifier, which never leaves
/// the device. Because the authorization code can only be exchanged by the
/// holder of that verifier, an attacker who intercepts it gains nothing.
/// </summary>
public class BrowserLogin
{
	private readonly HttpClient _httpClient;
	private readonly string _portalUri;

	/// <summary>
	/// How long the browser has to complete sign-in before the attempt is
	/// abandoned.
	/// </summary>
	private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(3);

	public BrowserLogin(HttpClient httpClient, string portalUri)
	{
		_httpClient = httpClient;
		_portalUri = portalUri.TrimEnd('/');
	}

	/// <summary>
	/// Starts sign-in at the portal and resolves with the signed-in user once
	/// the browser has been redirected back to
	/// <c>http://127.0.0.1:&lt;port&gt;/callback</c>. The browser isn't opened
	/// directly; instead, the sign-in link is passed to
	/// <paramref name="openBrowser"/>, which decides how to open it.
	/// </summary>
	public async Task<User> SignInAsync(Func<Uri, Task<bool>> openBrowser, CancellationToken cancellationToken)
	{
		// Port 0 lets the operating system pick a free port. Binding to loopback keeps the
		// listener reachable only from this machine.
		using var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		// The linked source ends the wait either when the caller cancels or when LoginTimeout
		// passes. The catch filter below tells these two cases apart.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeout.CancelAfter(LoginTimeout);
		try
		{
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			var redirectUri = $"http://127.0.0.1:{port}/callback";

			// 32 random bytes become a 43-character Base64Url string. That fits the 43 to 128
			// character verifier length PKCE allows.
			var codeVerifier = CreateToken(32);
			var codeChallenge = CreateChallenge(codeVerifier);
			// The state value is echoed back by the portal. Callbacks carrying any other state are
			// answered and ignored.
			var state = CreateToken(32);

			var login = new StringBuilder(_portalUri);
			login.Append("/desktop/authorize");
			login.Append("?redirect_uri=").Append(Uri.EscapeDataString(redirectUri));
			login.Append("&state=").Append(Uri.EscapeDataString(state));
			login.Append("&code_challenge=").Append(Uri.EscapeDataString(codeChallenge));
			login.Append("&code_challenge_method=S256");

			// A false result from openBrowser ends the attempt at once, rather than waiting out
			// the timeout.
			if (!await openBrowser(new Uri(login.ToString())))
				throw new BrowserLoginException("Could not open the browser. Please try again.");

			var result = await WaitForCallbackAsync(listener, state, timeout.Token);
			if (result.Error != null)
				throw new BrowserLoginException(result.Error);

			var request = new DesktopTokenRequest
			{
				Code = result.Code,
				CodeVerifier = codeVerifier,
				RedirectUri = redirectUri,
			};
			var json = JsonSerializer.Serialize(request, AppJsonSerializerContext.Default.DesktopTokenRequest);
			using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
			using (var response = await _httpClient.PostAsync(_portalUri + "/desktop/token", content, timeout.Token))
			{
				if (!response.IsSuccessStatusCode)
					throw new BrowserLoginException(await ReadErrorAsync(response, timeout.Token));

				return await response.Content
					.ReadFromJsonAsync(AppJsonSerializerContext.Default.User, timeout.Token)
					?? throw new BrowserLoginException("The portal returned an empty response.");
			}
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
		{
			// Only the timeout reaches here, because the filter excludes caller cancellation. A
			// cancellation by the caller propagates as OperationCanceledException.
			throw new BrowserLoginException("Browser login timed out. Please try again.");
		}
		finally
		{
			// Runs on every exit path, so the port is released even when sign-in fails.
			listener.Stop();
		}
	}

	private static async Task<CallbackResult> WaitForCallbackAsync(
		TcpListener listener,
		string expectedState,
		CancellationToken cancellationToken)
	{
		while (true)
		{
			// Each connection is disposed after one request. The browser's extra requests, such as
			// for a favicon, arrive as separate connections.
			using var tcpClient = await listener.AcceptTcpClientAsync(cancellationToken);
			try
			{
				// A null result means the request was answered but was not the redirect, so the
				// loop keeps accepting.
				var result = await HandleClientAsync(tcpClient, expectedState, cancellationToken);
				if (result != null)
					return result;
			}
			catch (Exception) when (!cancellationToken.IsCancellationRequested)
			{
				// A malformed request (for example a port scanner) is
				// ignored; keep listening for the genuine redirect.
				continue;
			}
		}
	}

	/// <summary>
	/// Reads one HTTP request off the loopback connection and validates it.
	/// Returns <c>null</c> for requests that aren't the OAuth redirect
	/// (favicon requests, and so on), so the caller keeps waiting.
	/// </summary>
	private static async Task<CallbackResult?> HandleClientAsync(
		TcpClient tcpClient,
		string expectedState,
		CancellationToken cancellationToken)
	{
		tcpClient.NoDelay = true;
		using var stream = tcpClient.GetStream();
		// leaveOpen is true because the network stream is disposed by its own using and is still
		// written to after reading.
		using var reader = new StreamReader(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);

		var requestLine = await reader.ReadLineAsync(cancellationToken);
		if (string.IsNullOrEmpty(requestLine))
			return null;

		// "GET /callback?code=...&state=... HTTP/1.1". Everything but the
		// method and the request target is discarded.
		var parts = requestLine.Split(' ');
		// A request line needs at least a method and a target. The target must be origin-form
		// (starting with '/'), so absolute-form targets are rejected.
		if (parts.Length < 2 || !parts[0].Equals("GET", StringComparison.OrdinalIgnoreCase)
			|| !parts[1].StartsWith('/'))
		{
			await WriteResponseAsync(stream, 400, "Bad Request", HtmlPage("Login failed", "Invalid request."), cancellationToken);
			return null;
		}

		// Prefixing a host turns the target into an absolute URI that Uri can split into path and
		// query. A malformed target throws here, and WaitForCallbackAsync swallows the exception.
		var callback = new Uri("http://127.0.0.1" + parts[1]);
		if (callback.AbsolutePath != "/callback")
		{
			await WriteResponseAsync(stream, 404, "Not Found", HtmlPage("Not found", "This page is not part of the login flow."), cancellationToken);
			return null;
		}

		var query = ParseQuery(callback.Query);
		var code = query.GetValueOrDefault("code");
		var state = query.GetValueOrDefault("state");
		var error = query.GetValueOrDefault("error");
		var errorDescription = query.GetValueOrDefault("error_description");

		// State is checked before the error parameter. An error redirect with the wrong state
		// therefore doesn't end the wait.
		if (!string.Equals(state, expectedState, StringComparison.Ordinal))
		{
			await WriteResponseAsync(stream, 400, "Bad Request", HtmlPage("Login failed", "The login response was not valid."), cancellationToken);
			return null;
		}

		if (error != null)
		{
			await WriteResponseAsync(stream, 400, "Bad Request", HtmlPage("Login failed", errorDescription ?? "The portal rejected the login."), cancellationToken);
			// Returning a result, not null, stops the wait. SignInAsync then throws with this
			// description.
			return new CallbackResult(null, errorDescription ?? "The portal rejected the login.");
		}

		if (string.IsNullOrEmpty(code))
		{
			await WriteResponseAsync(stream, 400, "Bad Request", HtmlPage("Login failed", "The login response was not valid."), cancellationToken);
			return null;
		}

		await WriteResponseAsync(stream, 200, "OK", HtmlPage("Login complete", "You can close this tab and return to melmeto."), cancellationToken);
		return new CallbackResult(code, null);
	}

	private static Dictionary<string, string> ParseQuery(string query)
	{
		// Names compare ordinally. A repeated name keeps its last value, and a name without '='
		// maps to an empty string.
		var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
		{
			var separator = pair.IndexOf('=');
			var name = separator < 0 ? pair : pair[..separator];
			var value = separator < 0 ? string.Empty : pair[(separator + 1)..];
			// UrlDecode also turns '+' into a space, as form encoding does.
			parameters[WebUtility.UrlDecode(name)] = WebUtility.UrlDecode(value);
		}
		return parameters;
	}

	private static async Task WriteResponseAsync(Stream stream, int status, string reason, string html, CancellationToken cancellationToken)
	{
		var body = Encoding.UTF8.GetBytes(html);
		var headers = new StringBuilder();
		headers.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
		headers.Append("Content-Type: text/html; charset=utf-8\r\n");
		// Content-Length counts UTF-8 bytes of the body, not characters. These differ once a
		// message contains non-ASCII text.
		headers.Append("Content-Length: ").Append(body.Length).Append("\r\n");
		headers.Append("Connection: close\r\n\r\n");

		await stream.WriteAsync(Encoding.ASCII.GetBytes(headers.ToString()), cancellationToken);
		await stream.WriteAsync(body, cancellationToken);
		await stream.FlushAsync(cancellationToken);
	}

	private static string HtmlPage(string title, string message)
	{
		var page = new StringBuilder();
		page.Append("<!doctype html><html><head><meta charset=\"utf-8\">");
		page.Append("<title>").Append(WebUtility.HtmlEncode(title)).Append("</title>");
		page.Append("<style>:root{color-scheme:light dark}");
		page.Append("body{margin:0;min-height:100vh;box-sizing:border-box;padding:1em;");
		page.Append("display:flex;flex-direction:column;align-items:center;justify-content:center;");
		page.Append("text-align:center;gap:.5rem;font-family:system-ui,sans-serif}");
		page.Append("h1{margin:0}");
		page.Append("p{margin:0}</style></head><body>");
		page.Append("<h1>").Append(WebUtility.HtmlEncode(title)).Append("</h1>");
		page.Append("<p>").Append(WebUtility.HtmlEncode(message)).Append("</p>");
		page.Append("</body></html>");
		return page.ToString();
	}

	/// <summary>
	/// Body shape read here is a JSON object such as {"detail":"..."}. Any other shape falls back
	/// to the generic message.
	/// </summary>
	private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
	{
		try
		{
			var text = await response.Content.ReadAsStringAsync(cancellationToken);
			using var doc = JsonDocument.Parse(text);
			if (doc.RootElement.TryGetProperty("detail", out var detail)
				&& detail.ValueKind == JsonValueKind.String)
			{
				return detail.GetString() ?? "The login could not be completed.";
			}
		}
		catch (Exception ex) when (ex is JsonException or NotSupportedException)
		{
			// Fall through to the generic message below.
		}
		return "The login could not be completed.";
	}

	private static string CreateToken(int byteCount)
	{
		// No padding is added. For example, 32 bytes give 43 characters drawn from A-Z, a-z, 0-9,
		// '-' and '_'.
		return Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(byteCount));
	}

	private static string CreateChallenge(string codeVerifier)
	{
		// S256 method: challenge = BASE64URL(SHA256(ASCII(verifier))). The portal repeats this on
		// the verifier sent to /desktop/token and compares.
		var digest = SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier));
		return Base64Url.EncodeToString(digest);
	}

	private sealed record CallbackResult(string? Code, string? Error);
}
