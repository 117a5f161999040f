/*
 * Holds a product's identity, owning organization, validity window and three feature flags, with
 * non-null defaults on every string and date.
 */
using System;

namespace SyleLio.Data;

public class Product
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = "Name";

    public string OrganizationId { get; set; } = string.Empty;

    /// <summary>
    /// Both dates default to midnight today, so a fresh instance has a zero-length validity window.
    /// </summary>
    public DateTime StartDateTime { get; set; } = DateTime.Today;

    public DateTime ExpiryDateTime { get; set; } = DateTime.Today;

    public bool AllowExperimental { get; set; }

    public bool AllowImport { get; set; }

    public bool AllowBcf { get; set; }
}
