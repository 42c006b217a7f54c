/*
 * Checks that QuarantineStore refuses the files and ids it must not act on, and that a failed
 * restore leaves the disk and the store as they were. Each test gets a new instance with its own
 * temporary folder, which holds the audit log, the quarantine folder and a directory the store is
 * given as the Windows directory. A test makes a file through NewFile, quarantines or offers it
 * with a PreApprovedConfirmer, then checks the file system, the audit log and the store's list.
 * Dispose removes the folder.
 */
using Alneto.Core;

namespace Alneto.Tests;

public class QuarantineStoreTests : IDisposable
{
    /// <summary>
    /// Everything the store and the log write lives under this folder, so the recursive delete in
    /// Dispose cleans up the whole test.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("alneto-q").FullName;
    private readonly AuditLog _audit;
    private readonly QuarantineStore _store;

    public QuarantineStoreTests()
    {
        _audit = new AuditLog(Path.Combine(_dir, "audit.jsonl"));
        // The third path is the directory the store protects; putting it inside _dir lets the
        // theory below create a file there.
        _store = new QuarantineStore(Path.Combine(_dir, "quarantine"), _audit, Path.Combine(_dir, "Windows"));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private string NewFile(string relative)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "suspicious bytes");
        return path;
    }

    [Fact]
    public void TamperedBlobIsNotRestored()
    {
        var file = NewFile("bad.exe");
        var entry = _store.Quarantine(file, new PreApprovedConfirmer("test"));
        // Appending to the stored blob changes its bytes after quarantine, so the check made on
        // restore must fail; the test relies on the blob being named by the entry id plus .qdat.
        File.AppendAllText(Path.Combine(_dir, "quarantine", entry.Id + ".qdat"), "swapped");

        Assert.Throws<InvalidDataException>(() => _store.Restore(entry.Id, new PreApprovedConfirmer("test")));
        // The original path stays empty, so a blob that fails the check is never written back.
        Assert.False(File.Exists(file));
        Assert.Contains(_audit.ReadAll(), l => l.Contains("\"integrity-failure\""));
    }

    [Theory]
    [InlineData("quarantine/inner.bin")]   // already inside the quarantine folder
    [InlineData("Windows/System32/x.dll")] // inside the Windows directory
    public void FilesItMustNotTakeAreRefusedBeforeAsking(string relative)
    {
        var file = NewFile(relative);
        var confirmer = new PreApprovedConfirmer("test");
        Assert.Throws<InvalidOperationException>(() => _store.Quarantine(file, confirmer));
        Assert.True(File.Exists(file));
        // Answered stays empty, so the refusal happens before the confirmer is asked.
        Assert.Empty(confirmer.Answered);
    }

    /// <summary>
    /// An id that climbs out of the quarantine folder is rejected with ArgumentException instead of
    /// being resolved to a path.
    /// </summary>
    [Fact]
    public void IdsNotMadeByTheStoreAreRefused() =>
        Assert.Throws<ArgumentException>(() => _store.Restore("../../etc/passwd", new PreApprovedConfirmer("test")));

    [Fact]
    public void RestoreNeverOverwritesAnExistingFile()
    {
        var file = NewFile("doc.txt");
        var entry = _store.Quarantine(file, new PreApprovedConfirmer("test"));
        // A new file takes the original path after the quarantine, so a restore would have to
        // overwrite it.
        File.WriteAllText(file, "a new file in its place");

        Assert.Throws<IOException>(() => _store.Restore(entry.Id, new PreApprovedConfirmer("test")));
        Assert.Equal("a new file in its place", File.ReadAllText(file));
        // Exactly one entry is still listed, so the refused restore keeps the quarantined copy.
        Assert.Single(_store.List());
    }
}
