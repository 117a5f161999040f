/*
 * Plain data record pairing a license key string with a hardware id.
 */
namespace SyleLio.Data;

public class LicenseKey
{
    /// <summary>
    /// Stays null until an id is assigned.
    /// </summary>
    public uint? Id { get; set; }
    /// <summary>
    /// Init-only, so it cannot be changed after the object is created.
    /// </summary>
    public string Value { get; init; }
    public string HardwareId { get; set; }
}
