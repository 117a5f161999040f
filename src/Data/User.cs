/*
 * Holds a user's name, email, organization id and authentication token, each initialised to an
 * empty string.
 */
namespace SyleLio.Data;

public class User
{
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string OrganizationId { get; set; } = string.Empty;
    public string AuthenticationToken { get; set; } = string.Empty;
}
