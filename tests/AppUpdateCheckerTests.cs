/*
 * Checks that AppUpdateChecker.Parse turns an upgrade table into app records, ordered with
 * security-sensitive apps ahead of the rest, and that IsSensitive makes that choice from an app's
 * name and id.
 */
using Alneto.Core;

namespace Alneto.Tests;

public class AppUpdateCheckerTests
{
    /// <summary>
    /// A spinner drawn with carriage returns comes before the header and a count line comes after
    /// the rows, and neither may become an app: exactly three apps are expected.
    /// </summary>
    private const string Table =
        "   -\r   \\\r   |\rName                          Id                         Version  Available Source\n" +
        "-----------------------------------------------------------------------------------------\n" +
        "Microsoft Visual Studio Code  Microsoft.VisualStudioCode 1.85.0   1.95.3    winget\n" +
        "Mozilla Firefox (x64 en-US)   Mozilla.Firefox            120.0    133.0     winget\n" +
        "7-Zip 22.01 (x64)             7zip.7zip                  22.01    24.08     winget\n" +
        "3 upgrades available.\n";

    [Fact]
    public void ParseReadsColumnsBehindTheSpinnerAndPutsSensitiveAppsFirst()
    {
        var apps = AppUpdateChecker.Parse(Table)!;
        // The last table row moves to the front and the first row, which is not sensitive, drops
        // to the end, so output order is not table order.
        Assert.Equal(["7-Zip 22.01 (x64)", "Mozilla Firefox (x64 en-US)", "Microsoft Visual Studio Code"], apps.Select(a => a.Name));
        var ff = apps[1];
        Assert.Equal(("Mozilla.Firefox", "120.0", "133.0", "winget", true), (ff.Id, ff.Installed, ff.Available, ff.Source, ff.SecuritySensitive));
        Assert.False(apps[2].SecuritySensitive);
    }

    /// <summary>
    /// Text with no header row gives null, not an empty list.
    /// </summary>
    [Fact]
    public void ParseWithoutATableGivesNull() => Assert.Null(AppUpdateChecker.Parse("No installed package found matching input criteria."));

    [Theory]
    [InlineData("Google Chrome", "Google.Chrome", true)]
    [InlineData("Spotify", "Spotify.Spotify", false)]
    public void SensitiveAppsAreBrowsersReadersAndTheLike(string name, string id, bool sensitive) =>
        Assert.Equal(sensitive, AppUpdateChecker.IsSensitive(name, id));
}
