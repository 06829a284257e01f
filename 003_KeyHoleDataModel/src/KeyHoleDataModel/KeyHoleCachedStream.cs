using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace KeyHoleDataModel;

/// <summary>
/// The last copy of a streaming table this account saw, written to disk so opening the table
/// after losing the network shows something immediately. A surface renders it as stale, with
/// its own timestamps.
/// </summary>
public sealed class CachedTable
{
    public int Rows { get; set; }
    public int Cols { get; set; }
    public List<TableElement> Cells { get; set; } = new();
    public List<CellFormat> Formats { get; set; } = new();

    /// <summary>When the data was current on the server.</summary>
    public DateTime? AsOf { get; set; }

    /// <summary>When this copy was saved (UTC) — lets a surface bound what it will show.</summary>
    public DateTime SavedAt { get; set; }
}

/// <summary>
/// Persists <see cref="CachedTable"/>s in a folder per server and user, one file per
/// streamRef. The protect/unprotect hooks let each surface encrypt the bytes with its
/// platform's user-scoped protection; by default they are stored as is. A damaged or
/// unreadable file loads as "no cache".
/// </summary>
public sealed class FileStreamCache : IStreamCache
{
    private readonly string _folder;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;
    private readonly object _lock = new();

    public FileStreamCache(string folder,
                           Func<byte[], byte[]>? protect = null,
                           Func<byte[], byte[]>? unprotect = null)
    {
        _folder = folder;
        _protect = protect ?? (b => b);
        _unprotect = unprotect ?? (b => b);
    }

    private static string Hash(string text)
    {
        // The first 32 hex characters (128 bits) of a SHA-256 make folder and file names free of
        // user text and path characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 32).ToLowerInvariant();
    }

    /// <summary>
    /// The user is lowercased, so "A@x" and "a@x" share a folder; the server is used as given.
    /// </summary>
    private string UserFolder(string server, string user) => Path.Combine(_folder, Hash($"{server}\n{user.ToLowerInvariant()}"));

    private string FileFor(string server, string user, string streamRef)
        => Path.Combine(UserFolder(server, user), Hash(streamRef.Trim().ToLowerInvariant()) + ".dat");

    public CachedTable? Load(string server, string user, string streamRef)
    {
        lock (_lock)
        {
            try
            {
                var path = FileFor(server, user, streamRef);
                if (!File.Exists(path)) return null;
                // Any read, unprotect or JSON error is caught below and returns null, the same as
                // no file.
                var json = Encoding.UTF8.GetString(_unprotect(File.ReadAllBytes(path)));
                return JsonConvert.DeserializeObject<CachedTable>(json);
            }
            catch (Exception) { return null; }
        }
    }

    public void Save(string server, string user, string streamRef, CachedTable table)
    {
        lock (_lock)
        {
            var path = FileFor(server, user, streamRef);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var protectedBytes = _protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(table)));
            // Writing a temporary file and moving it over the target means a crash mid-write
            // leaves the previous copy readable.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, protectedBytes);
            File.Move(tmp, path, overwrite: true);
        }
    }

    public void Clear(string server, string user)
    {
        lock (_lock)
        {
            // A missing folder means nothing was cached for this account; any other failure propagates.
            try { Directory.Delete(UserFolder(server, user), true); } catch (DirectoryNotFoundException) { }
        }
    }
}
