/*
 * Guards a local storage root with a marker file naming the owning process, plus an in-process
 * registry mapping each canonical root to one shared entry. Acquire returns a new lease on the
 * existing entry when this process already holds the root. Otherwise it creates the marker
 * exclusively, retrying after reclaiming stale markers. Every lease on a root exposes the same
 * commit semaphore, through which callers serialize mutations. Disposing the last lease removes
 * the entry, disposes the semaphore and deletes the marker, with Gate guarding the registry and
 * counts throughout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Dravonix.Sdk.ObjectStorage;

/// <summary>
/// Local data-root ownership guard shared by <see cref="LocalStorageProvider"/> and the task
/// metadata provider. A durable marker prevents concurrent processes from corrupting one ARM data
/// root, while the reference-counted commit gate preserves one committed mutation per root in this
/// process.
/// </summary>
internal static class LocalStorageBasePathLock
{
    internal const string LockFileName = ".dravonix-arm.lock";
    /// <summary>
    /// Per-root state shared by all leases on that root; RefCount counts undisposed leases and is
    /// only changed while Gate is held.
    /// </summary>
    internal sealed class Entry
    {
        public required string CanonicalBasePath { get; init; }
        public required string LockPath { get; init; }
        public required int OwnerPid { get; init; }
        /// <summary>
        /// One slot, so at most one holder is inside a commit for this root at any time.
        /// </summary>
        public SemaphoreSlim Commit { get; } = new(1, 1);
        public int RefCount;
    }
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Entry> Registry = new(StringComparer.Ordinal);
    /// <summary>
    /// Age after which a marker whose first line is not a positive pid counts as abandoned, such as
    /// one whose writer stopped before writing.
    /// </summary>
    private static readonly TimeSpan AcquisitionGrace = TimeSpan.FromSeconds(5);
    private const int MaxAcquireAttempts = 8;

    internal static Lease Acquire(string basePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(basePath);
        // Canonicalizes the path so different spellings of one folder share one registry entry and
        // one marker. The ordinal key treats case variants as distinct until their marker is read.
        var canonical = Path.GetFullPath(basePath);
        var lockPath = Path.Combine(canonical, LockFileName);
        int ourPid = Environment.ProcessId;

        // Holding Gate for the whole acquisition keeps two threads of this process from both
        // creating or both reclaiming the marker.
        lock (Gate)
        {
            if (Registry.TryGetValue(canonical, out var existing))
            {
                existing.RefCount++;
                return new Lease(canonical, existing);
            }

            // Each reclaim deletes the marker and loops again; eight passes without creating it
            // end in the exception below.
            for (int attempt = 0; attempt < MaxAcquireAttempts; attempt++)
            {
                try
                {
                    // CreateNew throws IOException when the file already exists, so creating the
                    // file is the claim between processes.
                    using (var fs = new FileStream(
                               lockPath,
                               FileMode.CreateNew,
                               FileAccess.Write,
                               FileShare.Read))
                    {
                        // First line is the pid, second a round-trip UTC timestamp; only the first
                        // line is ever read back.
                        var content = Encoding.UTF8.GetBytes(
                            $"{ourPid}\n{DateTime.UtcNow:O}\n");
                        fs.Write(content, 0, content.Length);
                        // Flushing to disk lets another process read the pid even if this one
                        // stops right after.
                        fs.Flush(flushToDisk: true);
                    }

                    var entry = new Entry
                    {
                        CanonicalBasePath = canonical,
                        LockPath = lockPath,
                        OwnerPid = ourPid,
                    };
                    entry.RefCount = 1;
                    Registry[canonical] = entry;
                    return new Lease(canonical, entry);
                }
                catch (IOException) when (File.Exists(lockPath))
                {
                    // Our own marker held by a live lease under a spelling that differs only in
                    // case, as on a case-insensitive file system, is the same root: its entry and
                    // commit semaphore are shared.
                    if (TryReadOwnerPid(lockPath, out var ownerPid) && ownerPid == ourPid && Registry.Values.FirstOrDefault(entry => string.Equals(entry.LockPath, lockPath, StringComparison.OrdinalIgnoreCase)) is { } held)
                    {
                        held.RefCount++;
                        return new Lease(held.CanonicalBasePath, held);
                    }
                    // Reclaims a marker that is unreadable and older than the grace period, that
                    // names this process without a matching entry, or that names a process no
                    // longer running.
                    if (ShouldReclaim(lockPath, ourPid))
                    {
                        TryDelete(lockPath);
                        continue;
                    }
                    // A live foreign owner fails at once, without further attempts.
                    throw new StorageBasePathLockException(canonical);
                }
            }

            throw new StorageBasePathLockException(canonical);
        }
    }

    private static bool ShouldReclaim(string lockPath, int ourPid)
    {
        if (!TryReadOwnerPid(lockPath, out var ownerPid))
        {
            return MarkerOlderThanGrace(lockPath);
        }

        // This process holds no entry for the root here, so a marker naming it is left over and
        // can be replaced.
        if (ownerPid == ourPid)
        {
            return true;
        }

        return !IsProcessAlive(ownerPid);
    }

    private static bool TryReadOwnerPid(string lockPath, out int pid)
    {
        pid = 0;
        try
        {
            using var fs = new FileStream(
                lockPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);
            using var reader = new StreamReader(fs, Encoding.UTF8);
            var firstLine = reader.ReadLine();
            // Only a positive integer counts; an empty file, "0" or text yields false.
            return int.TryParse(firstLine, out pid) && pid > 0;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool MarkerOlderThanGrace(string lockPath)
    {
        try
        {
            // For example, a marker last written six seconds ago exceeds the five-second grace, so
            // it is reclaimed.
            return DateTime.UtcNow - File.GetLastWriteTimeUtc(lockPath) > AcquisitionGrace;
        }
        catch (IOException)
        {
            // On a read failure the marker is kept and the caller gets the lock exception.
            return false;
        }
    }

    private static bool IsProcessAlive(int pid)
    {
        if (pid <= 0) return false;
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which is
            // treated as dead.
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Failures are ignored; if the marker survives, the next CreateNew fails again and the loop
    /// continues.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    internal sealed class Lease : IDisposable
    {
        private readonly string _canonicalBasePath;
        private readonly Entry _entry;
        private bool _disposed;

        internal Lease(string canonicalBasePath, Entry entry)
        {
            _canonicalBasePath = canonicalBasePath;
            _entry = entry;
        }

        internal SemaphoreSlim Commit => _entry.Commit;

        public void Dispose()
        {
            // A second Dispose returns here, so each lease lowers the count at most once.
            if (_disposed) return;
            _disposed = true;
            lock (Gate)
            {
                // Only the last lease tears the entry down; earlier ones just decrement.
                if (_entry.RefCount > 1)
                {
                    _entry.RefCount--;
                    return;
                }
                Registry.Remove(_canonicalBasePath);
                _entry.Commit.Dispose();
                TryDelete(_entry.LockPath);
            }
        }
    }
}

/// <summary>
/// Raised when another running process owns the marker or when all acquisition attempts are used
/// up.
/// </summary>
internal sealed class StorageBasePathLockException : Exception
{
    public StorageBasePathLockException(string canonicalBasePath)
        : base($"The local storage base path is already owned by another process: {canonicalBasePath}")
    {
        CanonicalBasePath = canonicalBasePath;
    }

    public string CanonicalBasePath { get; }
}
