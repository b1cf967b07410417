/*
 * Rewrites a settings file in place. It reads every line, drops two kinds of metadata comment, and
 * splits what remains into a preamble and sections that each begin at a bracketed header line. A
 * single [Diagnostics] section is then moved to the end. The blocks are written back through
 * AppendBlock, which trims blank lines from each block's edges and puts exactly one blank line
 * between blocks, while blank lines inside a block are kept. Nothing is written unless a metadata
 * line was removed or the diagnostics section moved.
 */
namespace BigScale.Core;

public static class SettingsFileText
{
    private const string AcceptableValuesPrefix = "# Acceptable values:";
    private const string MultipleValuesPrefix = "# Multiple values can be set";
    private const string DiagnosticsHeader = "[Diagnostics]";

    /// <summary>
    /// Removes BepInEx's acceptable-values metadata, moves a single diagnostics section to
    /// the end of the file, and restores one separator between consecutive settings sections.
    /// Returns false and leaves the file untouched when there is nothing to change.
    /// </summary>
    public static bool Normalize(string path)
    {
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
        {
            return false;
        }

        var lines = System.IO.File.ReadAllLines(path);
        var filtered = new System.Collections.Generic.List<string>(lines.Length);
        var metadataLinesRemoved = 0;
        foreach (var line in lines)
        {
            // The prefix test runs on the trimmed line with ordinal comparison, so an indented
            // metadata line is still removed, but one whose prefix differs in case is kept.
            var trimmed = line.Trim();
            // Drop the acceptable-values and multiple-values comments. Configuration values
            // are never comments, so this cannot alter player data.
            if (trimmed.StartsWith(AcceptableValuesPrefix, System.StringComparison.Ordinal)
                || trimmed.StartsWith(MultipleValuesPrefix, System.StringComparison.Ordinal))
            {
                metadataLinesRemoved++;
                continue;
            }

            filtered.Add(line);
        }

        var preamble = new System.Collections.Generic.List<string>();
        var sections = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
        foreach (var line in filtered)
        {
            var trimmed = line.Trim();
            // A header is any trimmed line of at least two characters that starts with '[' and
            // ends with ']', so "[Diagnostics]" and even "[]" count, but a lone "[" does not.
            var startsSection = trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[^1] == ']';
            if (startsSection)
            {
                sections.Add(new System.Collections.Generic.List<string> { line });
            }
            else if (sections.Count == 0)
            {
                preamble.Add(line);
            }
            else
            {
                sections[^1].Add(line);
            }
        }

        // Only the first diagnostics section's position is recorded; the count decides whether a
        // move is allowed at all.
        var diagnosticsIndex = -1;
        var diagnosticsSections = 0;
        for (var i = 0; i < sections.Count; i++)
        {
            if (!string.Equals(sections[i][0].Trim(), DiagnosticsHeader, System.StringComparison.Ordinal))
            {
                continue;
            }

            diagnosticsSections++;
            if (diagnosticsSections == 1)
            {
                diagnosticsIndex = i;
            }
        }

        // With two or more diagnostics sections nothing moves. With exactly one, it moves only
        // when not already last; for example sections A, Diagnostics, B become A, B, Diagnostics.
        var diagnosticsMoved = diagnosticsSections == 1 && diagnosticsIndex != sections.Count - 1;
        if (diagnosticsMoved)
        {
            var diagnostics = sections[diagnosticsIndex];
            sections.RemoveAt(diagnosticsIndex);
            sections.Add(diagnostics);
        }

        // Leave the file untouched when there is no metadata to remove and the diagnostics
        // section is already final.
        if (metadataLinesRemoved == 0 && !diagnosticsMoved)
        {
            // Blank-line cleanup alone never causes a write, so a file whose only issue is extra
            // blank lines stays as it is.
            return false;
        }

        var output = new System.Collections.Generic.List<string>(filtered.Count);
        AppendBlock(output, preamble);
        foreach (var section in sections)
        {
            AppendBlock(output, section);
        }

        System.IO.File.WriteAllLines(path, output);
        return true;
    }

    private static void AppendBlock(
        System.Collections.Generic.List<string> output,
        System.Collections.Generic.List<string> block)
    {
        // Whitespace-only lines are trimmed from both ends; for example a block of "", "[A]",
        // "x=1", "", "" emits just "[A]" and "x=1", and an all-blank block emits nothing.
        var start = 0;
        var end = block.Count;
        while (start < end && block[start].Trim().Length == 0)
        {
            start++;
        }

        while (end > start && block[end - 1].Trim().Length == 0)
        {
            end--;
        }

        if (start == end)
        {
            return;
        }

        // The separator goes only between blocks, so an empty preamble never leaves a blank first
        // line.
        if (output.Count != 0)
        {
            output.Add(string.Empty);
        }

        for (var i = start; i < end; i++)
        {
            output.Add(block[i]);
        }
    }
}
