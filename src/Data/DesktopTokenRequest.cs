/*
 * Holds a code, its verifier and a redirect URI, each defaulting to empty.
 */
namespace SyleLio.Data;

public class DesktopTokenRequest
{
    public string Code { get; set; } = string.Empty;
    public string CodeVerifier { get; set; } = string.Empty;
    public string RedirectUri { get; set; } = string.Empty;
}
