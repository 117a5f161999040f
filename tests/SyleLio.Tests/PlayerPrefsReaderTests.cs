/*
 * Tests PlayerPrefsReader against an XML prefs file written under a temporary HOME. The tests
 * cover string entries, int entries and the removal of one entry. The constructor swaps HOME
 * before each test and Dispose restores it, so the reader's Linux paths resolve inside the temp
 * folder.
 */
using Xunit;

namespace SyleLio.Tests;

/// <summary>
/// Reads a prefs file under a temp HOME (~/.config/unity3d/&lt;company&gt;/&lt;product&gt;/prefs).
/// </summary>
public class PlayerPrefsReaderTests : IDisposable
{
    private const string Prefs = """
        <unity_prefs>
            <pref name="Token" type="string">SGVsbG8gd29ybGQ=</pref>
            <pref name="Plain" type="string">not base64!</pref>
            <pref name="Count" type="int">42</pref>
        </unity_prefs>
        """;

    private readonly string? previousHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string prefsPath;
    /// <summary>
    /// Field initializers run before the constructor body, so this reader exists before HOME is
    /// changed; the tests rely on it still finding the file under the new HOME.
    /// </summary>
    private readonly PlayerPrefsReader reader = new("melmeto", "melmeto");

    public PlayerPrefsReaderTests()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        var folder = Directory.CreateDirectory(Path.Combine(home, ".config", "unity3d", "melmeto", "melmeto"));
        prefsPath = Path.Combine(folder.FullName, "prefs");
        File.WriteAllText(prefsPath, Prefs);
    }

    public void Dispose() => Environment.SetEnvironmentVariable("HOME", previousHome);

    [Fact]
    public void Strings_are_decoded_from_base64_and_other_text_is_given_back_as_it_is()
    {
        Assert.True(reader.TryGetStringLinux("Token", out var token));
        Assert.Equal("Hello world", token);
        Assert.True(reader.TryGetStringLinux("Plain", out var plain));
        Assert.Equal("not base64!", plain);
    }

    [Fact]
    public void Ints_are_read_and_entries_of_another_type_refused()
    {
        Assert.True(reader.TryGetIntLinux("Count", out var count));
        Assert.Equal(42, count);
        // Token is a string entry, so the int read refuses it even though the key exists.
        Assert.False(reader.TryGetIntLinux("Token", out _));
    }

    [Fact]
    public void ClearKey_removes_the_entry_line_and_keeps_the_others()
    {
        reader.ClearKey("Token");

        // The expected text is the original with the Token line and its newline removed, so the
        // indentation and the other lines must be kept exactly.
        Assert.Equal(Prefs.Replace("    <pref name=\"Token\" type=\"string\">SGVsbG8gd29ybGQ=</pref>\n", ""), File.ReadAllText(prefsPath));
    }
}
