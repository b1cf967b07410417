/*
 * Checks that SettingsFileText.Normalize rewrites a config file in place. It drops generated
 * "Acceptable values" and "Multiple values" comment lines and moves a single Diagnostics section
 * to the end. It reports whether it changed anything.
 */
using System;
using System.IO;
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

/// <summary>
/// Each test gets its own temporary folder, created in the constructor and deleted with all its
/// contents in Dispose.
/// </summary>
public sealed class SettingsFileTextTests : IDisposable
{
    /// <summary>
    /// A Guid in the name keeps test instances from sharing a folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "BigScale.Tests." + Guid.NewGuid().ToString("N"));
    private readonly string _path;

    public SettingsFileTextTests()
    {
        Directory.CreateDirectory(_folder);
        _path = Path.Combine(_folder, "settings.cfg");
    }

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Writes the text, normalizes the file and reads it back. Line endings are turned into \n so
    /// the expected strings hold whatever endings Normalize writes.
    /// </summary>
    private string Normalized(string text, out bool changed)
    {
        File.WriteAllText(_path, text);
        changed = SettingsFileText.Normalize(_path);
        return File.ReadAllText(_path).ReplaceLineEndings("\n");
    }

    [Fact]
    public void DropsMetadataAndMovesDiagnosticsLast()
    {
        var text = "## header\n\n[Diagnostics]\nLog = true\n\n\n[General]\n# Setting type: Boolean\n" +
                   "# Acceptable values: On, Off\n  # Multiple values can be set at the same time\nMode = On\n\n" +
                   "[Neural]\nPasses = 2\n";
        // The indented "Multiple values" line is dropped as well, while "Setting type" stays.
        // Sections end up separated by single blank lines.
        var result = Normalized(text, out var changed);
        Assert.True(changed);
        Assert.Equal("## header\n\n[General]\n# Setting type: Boolean\nMode = On\n\n[Neural]\nPasses = 2\n\n" +
                     "[Diagnostics]\nLog = true\n", result);
    }

    [Fact]
    public void LeavesAFileWithNothingToChangeUntouched()
    {
        var text = "[General]\nMode = On\n\n\n\n[Diagnostics]\nLog = true";
        // Three blank lines and a missing final newline survive when nothing else needs changing.
        // A missing file also reports no change.
        Assert.Equal(text, Normalized(text, out var changed));
        Assert.False(changed);
        Assert.False(SettingsFileText.Normalize(Path.Combine(_folder, "missing.cfg")));
    }

    [Fact]
    public void KeepsTheOrderWhenDiagnosticsIsDuplicated()
    {
        var text = "[Diagnostics]\nA = 1\n[General]\n# Acceptable values: 1, 2\nMode = 1\n[Diagnostics]\nB = 2\n";
        // With two Diagnostics sections nothing is moved, but the metadata line is still dropped
        // and a blank line now separates each section.
        var result = Normalized(text, out var changed);
        Assert.True(changed);
        Assert.Equal("[Diagnostics]\nA = 1\n\n[General]\nMode = 1\n\n[Diagnostics]\nB = 2\n", result);
    }
}
