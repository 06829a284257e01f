/*
 * Checks the file cache of listened tables. Entries are keyed by server, user and stream. A saved
 * table reloads with its cells, formats and as-of time, and Clear removes the entries of one
 * server and user. The second test gives the cache a pair of byte transforms for protecting and
 * unprotecting files and shows that a cache without them can't read what they wrote.
 */
using System.Text;

namespace KeyHoleDataModel.Tests;

public class CacheTests
{
    static CachedTable Sample() => new()
    {
        Rows = 1, Cols = 2, AsOf = new DateTime(2026, 5, 6, 7, 8, 9), SavedAt = DateTime.UtcNow,
        Cells = new() { KeyHoleTableCodec.Cell(0, 0, "a"), KeyHoleTableCodec.Cell(0, 1, 2.0) },
        Formats = new() { new CellFormat { c = 1, f = "0.00" } },
    };

    [Fact]
    public void SavedTablesLoadPerServerUserAndStreamUntilCleared()
    {
        var cache = new FileStreamCache(TestEnvironment.NewFolder());
        // The key parts are saved with mixed case and looked up below with other case and padding,
        // so user and stream name must match ignoring case and surrounding spaces.
        cache.Save("http://s/api", "Ann@x", "Prices", Sample());

        var loaded = cache.Load("http://s/api", "ann@X", " prices ");
        Assert.Equal((1, 2, 2.0), (loaded.Rows, loaded.Cols, loaded.Cells[1].v));
        Assert.Equal("0.00", loaded.Formats[0].f);
        Assert.Equal(Sample().AsOf, loaded.AsOf);
        // A different server with the same user and stream finds nothing.
        Assert.Null(cache.Load("http://other/api", "ann@x", "prices"));

        cache.Clear("http://s/api", "ann@x");
        Assert.Null(cache.Load("http://s/api", "ann@x", "prices"));
        // Clearing a second time must not throw when no entries remain.
        cache.Clear("http://s/api", "ann@x");   // nothing left to clear
    }

    [Fact]
    public void ProtectedFilesNeedTheirUnprotectAndDamagedFilesLoadAsNone()
    {
        var folder = TestEnvironment.NewFolder();
        // XOR with a fixed byte undoes itself, so one function serves as both the protect and the
        // unprotect transform.
        static byte[] Flip(byte[] b) => b.Select(x => (byte)(x ^ 0x5A)).ToArray();
        new FileStreamCache(folder, Flip, Flip).Save("s", "u", "t", Sample());

        var file = Directory.GetFiles(folder, "*.dat", SearchOption.AllDirectories).Single();
        Assert.DoesNotContain("0.00", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        Assert.NotNull(new FileStreamCache(folder, Flip, Flip).Load("s", "u", "t"));
        // Without the transform the file can't be read back, and Load returns null instead of
        // throwing.
        Assert.Null(new FileStreamCache(folder).Load("s", "u", "t"));
    }
}
