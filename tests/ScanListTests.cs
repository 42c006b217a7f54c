/*
 * Tests the two list readers used by scans: HashBlocklist, which takes hash lines, and
 * YaraScanner.ParseOutput, which turns output lines into rule and file pairs.
 */
using Alneto.Core;

namespace Alneto.Tests;

public class ScanListTests
{
    private const string A = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    private const string B = "BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBB";

    [Fact]
    public void BlocklistTakesOnlyWholeHashesIgnoringCommentsAndCase()
    {
        // Of these seven lines only A (trimmed, with its trailing comment dropped) and B count.
        // The upper-case A repeats A, while "cccc" and "d"+A are not whole-length hashes, which
        // gives a Count of 2.
        var list = new HashBlocklist([
            "# known bad files", "", "  " + A + "  # dropper", B, "cccc", A.ToUpperInvariant(), "d" + A,
        ]);
        Assert.Equal(2, list.Count);
        Assert.True(list.IsKnownBad(A.ToUpperInvariant()));
        Assert.True(list.IsKnownBad(B.ToLowerInvariant()));
        Assert.False(list.IsKnownBad("cccc"));
    }

    /// <summary>
    /// The rule is the first word and the file is the rest of the line, spaces included. Blank
    /// lines, a rule with no file, and the surrounding whitespace are dropped.
    /// </summary>
    [Theory]
    [InlineData("Evil /tmp/my files/a.exe\r\nPacker /tmp/b\r\n", "Evil=/tmp/my files/a.exe;Packer=/tmp/b")]
    [InlineData("\n   \nlonely\nX  /y \n", "X=/y")]
    public void YaraOutputIsOneMatchPerLine(string output, string expected) =>
        Assert.Equal(expected, string.Join(";", YaraScanner.ParseOutput(output).Select(m => $"{m.Rule}={m.File}")));
}
