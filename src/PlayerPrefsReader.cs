/*
 * Reads and removes PlayerPrefs values stored under a company and product name pair. The Windows
 * path uses the current user's registry and the Linux path uses an XML prefs file. Each call
 * rebuilds the location from the two constructor values and opens the store afresh, so no handle
 * or parsed document is kept between calls. The read methods follow the Try pattern: a missing
 * store, key or type mismatch yields false with a null or zero output. ClearKey is the only member
 * that picks a platform itself; callers of the other public methods must choose the Windows or
 * Linux variant.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace SyleLio;

public sealed class PlayerPrefsReader
{
    /// <summary>
    /// Used as given in both store locations, with no checks.
    /// </summary>
    private readonly string _company;
    private readonly string _product;

    public PlayerPrefsReader(string company, string product)
    {
        _company = company;
        _product = product;
    }

    /// <summary>
    /// For company "Studio" and product "Demo" this yields Software\Studio\Demo, relative to
    /// HKEY_CURRENT_USER.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private string WindowsRegistryPath => $@"Software\{_company}\{_product}";

    [SupportedOSPlatform("windows")]
    public bool TryGetStringWindows(string key, out string? value)
    {
        // Opened read-only; null means the key path does not exist.
        using var root = Registry.CurrentUser.OpenSubKey(WindowsRegistryPath);
        if (root is null)
        {
            value = null;
            return false;
        }

        // Only binary registry values are read as strings; an absent value or one of another
        // registry type returns false.
        if (root.GetValue(key) is not byte[] bytes)
        {
            value = null;
            return false;
        }

        // Unity PlayerPrefs registry entries often include a null terminator
        if (bytes.Length > 0 && bytes[^1] == 0)
        {
            // Only one trailing zero is dropped: bytes 68 69 00 become 68 69, decoding to "hi"
            // with no NUL character.
            bytes = bytes[..^1];
        }

        value = System.Text.Encoding.UTF8.GetString(bytes);
        return true;
    }

    [SupportedOSPlatform("windows")]
    public bool TryGetIntWindows(string key, out int value)
    {
        using var root = Registry.CurrentUser.OpenSubKey(WindowsRegistryPath);
        if (root is null)
        {
            value = 0;
            return false;
        }

        var rawValue = root.GetValue(key);
        // Only a DWORD value, which the registry returns as an int, counts; a stored string such
        // as "5" gives false and 0.
        if (rawValue is int intValue)
        {
            value = intValue;
            return true;
        }

        value = 0;
        return false;
    }

    // When the full key is unknown (e.g., Editor hash ends in an unknown character),
    // enumerate all value names and find ones matching a prefix.
    [SupportedOSPlatform("windows")]
    public IEnumerable<string> FindKeysStartingWithWindows(string prefix)
    {
        using var root = Registry.CurrentUser.OpenSubKey(WindowsRegistryPath);
        if (root is null)
        {
            return Array.Empty<string>();
        }

        var names = root.GetValueNames();
        var results = new System.Collections.Generic.List<string>();
        foreach (var name in names)
        {
            // Matching ignores case, so prefix "score" finds both "Score_x1" and "SCORE_y". Names
            // are copied into a list before the key is disposed.
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                results.Add(name);
            }
        }
        return results;
    }

    // ── Linux helpers ─────────────────────────────────────────────────────────

    // Default PlayerPrefs path on Linux: ~/.config/unity3d/<company>/<product>/prefs
    [SupportedOSPlatform("linux")]
    private string LinuxPrefsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".config",
        "unity3d",
        _company,
        _product,
        "prefs"
    );

    /// <summary>
    /// The prefs file lives at ~/.config/unity3d/&lt;company&gt;/&lt;product&gt;/prefs under the
    /// user profile.
    /// </summary>
    [SupportedOSPlatform("linux")]
    public bool TryGetStringLinux(string key, out string? value)
    {
        value = null;

        string prefsPath = LinuxPrefsPath;
        if (!File.Exists(prefsPath))
        {
            return false;
        }

        // The prefs file is an XML document rooted at <unity_prefs>.
        // Each key is stored as <pref name="KeyName" type="string">base64-encoded value</pref>.
        var doc = new System.Xml.XmlDocument();
        // Malformed XML makes Load throw, and nothing here catches it.
        doc.Load(prefsPath);

        // We iterate all matches and take the first non-empty one.
        var nodes = doc.DocumentElement!.SelectNodes($"/unity_prefs/pref[@name='{key}']");
        // The key is placed into the XPath text verbatim, so the name match is exact and
        // case-sensitive.
        if (nodes is null || nodes.Count == 0)
        {
            return false;
        }

        System.Xml.XmlNode? node = null;
        // Several entries may share a name; the first with non-empty text wins, and if all are
        // empty the result is false.
        foreach (System.Xml.XmlNode candidate in nodes)
        {
            if (!string.IsNullOrEmpty(candidate.InnerText))
            {
                node = candidate;
                break;
            }
        }

        if (node is null)
        {
            return false;
        }

        var type = node.Attributes?["type"]?.Value;
        var raw = node.InnerText;

        // A type other than "string", including a missing type attribute, returns false.
        if (type == "string")
        {
            // Unity stores PlayerPrefs strings as base64
            if (string.IsNullOrEmpty(raw))
            {
                value = "";
                return true;
            }
            // Text "aGk=" decodes to bytes 68 69 and the string "hi"; text that is not valid
            // base64, such as "hi!", is returned unchanged and still counts as success.
            try
            {
                var bytes = Convert.FromBase64String(raw);
                value = System.Text.Encoding.UTF8.GetString(bytes);
                return true;
            }
            catch
            {
                // If base64 decode fails, try returning raw as-is
                value = raw;
                return true;
            }
        }

        return false;
    }

    [SupportedOSPlatform("linux")]
    public bool TryGetIntLinux(string key, out int value)
    {
        value = 0;

        string prefsPath = LinuxPrefsPath;
        if (!File.Exists(prefsPath))
        {
            return false;
        }

        var doc = new System.Xml.XmlDocument();
        doc.Load(prefsPath);

        // Unlike the string reader, only the first entry with this name is examined.
        var node = doc.DocumentElement!.SelectSingleNode($"/unity_prefs/pref[@name='{key}']");
        if (node is null)
        {
            return false;
        }

        var type = node.Attributes?["type"]?.Value;
        // TryParse uses the current culture, and text out of the 32-bit range fails, leaving value
        // at 0.
        if (type == "int" && int.TryParse(node.InnerText, out value))
        {
            return true;
        }

        return false;
    }

    // Removes a PlayerPrefs entry from the platform backing store.
    public void ClearKey(string key)
    {
        // On any other operating system nothing happens and no error is raised.
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            ClearKeyWindows(key);
        }
        else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
        {
            ClearKeyLinux(key);
        }
    }

    [SupportedOSPlatform("windows")]
    private void ClearKeyWindows(string key)
    {
        // Opened writable so values can be deleted.
        using var root = Registry.CurrentUser.OpenSubKey(WindowsRegistryPath, writable: true);
        if (root is null)
        {
            return;
        }

        foreach (var valueName in root.GetValueNames())
        {
            // Every value whose name starts with key, ignoring case, is removed, so clearing
            // "token" also removes "Token_a1".
            if (valueName.StartsWith(key, StringComparison.OrdinalIgnoreCase))
            {
                root.DeleteValue(valueName, throwOnMissingValue: false);
            }
        }
    }

    [SupportedOSPlatform("linux")]
    private void ClearKeyLinux(string key)
    {
        string prefsPath = LinuxPrefsPath;
        if (!File.Exists(prefsPath))
        {
            return;
        }

        try
        {
            var xml = File.ReadAllText(prefsPath);
            // The file is edited as text: each pref element named exactly key, with no '<' in its
            // content, is removed with its leading spaces or tabs and one following line break.
            // For example, a whole line holding <pref name="a" type="int">3</pref> disappears.
            var cleaned = System.Text.RegularExpressions.Regex.Replace(
                xml,
                $@"[ \t]*<pref name=""{System.Text.RegularExpressions.Regex.Escape(key)}""[^>]*>[^<]*</pref>\r?\n?",
                string.Empty
            );
            // When nothing matched, the file is not rewritten.
            if (cleaned != xml)
            {
                File.WriteAllText(prefsPath, cleaned);
            }
        }
        catch (Exception ex)
        {
            // Read and write failures are printed and swallowed, so the Linux clear path never
            // throws to its caller.
            Console.WriteLine(ex);
        }
    }
}
