using System.Security.Cryptography;

namespace PelmeNex;

/// <summary>Entry for one manifest file.</summary>
sealed class FileEntry { public string P; public long S; public string H; public bool K; }

#region ---------- Hash cache ----------

/// <summary>Cached size, modification time and hash of a local file.</summary>
sealed class CacheEntry { public long Size; public long Mtime; public string Hash; }

/// <summary>In-progress download resume marker.</summary>
sealed class DlState
{
    public long Got;   // bytes already written
    public IncrementalHash H = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);  // running SHA-256 over the bytes written
    public string Hex() => Paths.Hex(H.GetCurrentHash());
}

#endregion
