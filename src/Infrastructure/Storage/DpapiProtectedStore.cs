using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlwaysAwake.App.Domain.License;

namespace AlwaysAwake.App.Infrastructure.Storage;

/// <summary>
/// Typed recovery state for the local secure store. The caller decides how to recover without
/// treating corruption as a transport or licensing outage.
/// </summary>
public sealed class SecureStoreCorruptedException : Exception
{
    public SecureStoreCorruptedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Current-user protected local state for install identity and licensing bootstrap data.
/// </summary>
public sealed class DpapiProtectedStore
{
    /// <summary>
    /// One lock object per normalized path, shared across instances, so two stores on the same file
    /// serialize; case-insensitive to match Windows paths.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> PathLocks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Changing this entropy makes every existing store undecryptable, which then surfaces as
    /// SecureStoreCorruptedException.
    /// </summary>
    private static readonly byte[] Entropy = "A2_SecureStore_Entropy_V1"u8.ToArray();

    private readonly string _storeFilePath;
    private readonly object _pathLock;
    private readonly Action<string>? _beforeAtomicCommit;

    public DpapiProtectedStore()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _storeFilePath = NormalizePath(Path.Combine(localAppData, "AlwaysAwake", "secure_store.dat"));
        // The path is normalized before keying the lock so differing spellings of one file map to
        // the same lock.
        _pathLock = PathLocks.GetOrAdd(_storeFilePath, _ => new object());
    }

    // Production calls use the parameterless constructor. This keeps the temp-file hook testable
    // without adding public API or changing the on-disk format, temp pattern, or DPAPI entropy.
    internal DpapiProtectedStore(
        string storeFilePath,
        Action<string>? beforeAtomicCommit = null)
    {
        _storeFilePath = NormalizePath(storeFilePath);
        _pathLock = PathLocks.GetOrAdd(_storeFilePath, _ => new object());
        _beforeAtomicCommit = beforeAtomicCommit;
    }

    public void SaveState(AppSecureState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        lock (_pathLock)
        {
            SaveStateUnlocked(state);
        }
    }

    public AppSecureState LoadState()
    {
        lock (_pathLock)
        {
            return LoadStateUnlocked();
        }
    }

    public void UpdateState(Action<AppSecureState> update)
    {
        ArgumentNullException.ThrowIfNull(update);

        lock (_pathLock)
        {
            // Load, mutate and save happen under one lock so concurrent updates cannot lose each
            // other's changes.
            var state = LoadStateUnlocked();
            update(state);
            SaveStateUnlocked(state);
        }
    }

    public TResult UpdateState<TResult>(Func<AppSecureState, TResult> update)
    {
        ArgumentNullException.ThrowIfNull(update);

        lock (_pathLock)
        {
            var state = LoadStateUnlocked();
            var result = update(state);
            SaveStateUnlocked(state);
            return result;
        }
    }

    public void ClearState()
    {
        lock (_pathLock)
        {
            if (File.Exists(_storeFilePath))
            {
                File.Delete(_storeFilePath);
            }
        }
    }

    public void SavePendingSession(PendingPurchaseSession session)
    {
        UpdateState(state => state.PendingPurchase = session);
    }

    private AppSecureState LoadStateUnlocked()
    {
        // A missing file is a first run and yields an empty state rather than an error.
        if (!File.Exists(_storeFilePath))
        {
            return new AppSecureState();
        }

        try
        {
            var protectedBytes = File.ReadAllBytes(_storeFilePath);
            // CurrentUser scope ties decryption to this Windows user; another account or a copied
            // profile fails here with CryptographicException.
            var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(bytes);
            return JsonSerializer.Deserialize<AppSecureState>(json)
                   ?? throw new JsonException("Secure store payload is null.");
        }
        catch (Exception ex) when (ex is IOException or
                                       UnauthorizedAccessException or
                                       CryptographicException or
                                       JsonException)
        {
            // Read, decrypt and parse failures all map to this one type so callers can recover
            // uniformly; other exceptions pass through unchanged.
            throw new SecureStoreCorruptedException(
                "The protected store could not be read.",
                ex);
        }
    }

    private void SaveStateUnlocked(AppSecureState state)
    {
        var json = JsonSerializer.Serialize(state);
        var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(json),
            Entropy,
            DataProtectionScope.CurrentUser);

        var directory = Path.GetDirectoryName(_storeFilePath)
                        ?? throw new InvalidOperationException("Secure store path has no directory.");
        Directory.CreateDirectory(directory);

        // Keep the temp on the destination volume and name it in the existing
        // dot-prefixed hidden convention.
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(_storeFilePath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            // CreateNew fails if the temp name already exists instead of truncating it;
            // WriteThrough plus the flush put the bytes on disk before the swap.
            using (var stream = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       bufferSize: 4096,
                       FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                stream.Flush(flushToDisk: true);
            }

            _beforeAtomicCommit?.Invoke(temporaryPath);

            // File.Replace needs an existing destination, so the first save uses Move.
            if (File.Exists(_storeFilePath))
            {
                File.Replace(temporaryPath, _storeFilePath, destinationBackupFileName: null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temporaryPath, _storeFilePath);
            }
        }
        finally
        {
            // After a successful replace/move this is a no-op; if anything fails earlier,
            // clean the complete private temp copy before reporting the save failure.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
                // Cleanup is best-effort; it must not mask the original failure or create a new one.
            }
        }
    }

    private static string NormalizePath(string path)
    {
        // Trailing separators are trimmed so "C:\a\" and "C:\a" share one lock key.
        var fullPath = Path.GetFullPath(path);
        return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}

/// <summary>
/// JSON state document protected by the local secure store.
/// </summary>
public sealed class AppSecureState
{
    public Guid? InstallationId { get; set; }

    public string? DeviceToken { get; set; }

    public string? SupportId { get; set; }

    public PendingPurchaseSession? PendingPurchase { get; set; }

    public PendingPurchaseAttempt? PendingPurchaseAttempt { get; set; }

    public string? SignedLease { get; set; }

    public string? LicenseEmail { get; set; }

    public DateTimeOffset? TrialExpiresAtUtc { get; set; }

    public DateTimeOffset? LastCheckedAtUtc { get; set; }

    public int? LicensedSeatCount { get; set; }

    public int? ActivatedSeatCount { get; set; }

    public bool FormerPaidEntitlement { get; set; }

    // Local acceptance ledgers use the same secure-store DPAPI protection and
    // key scope as the rest of this state.
    public string? InstallerAcceptanceLastSyncedSourceKey { get; set; }

    public string? InstallerAcceptanceLastPoisonedSourceKey { get; set; }
}

/// <summary>
/// Loads or creates the client-generated installation identifier.
/// </summary>
public sealed class InstallationIdProvider
{
    private readonly DpapiProtectedStore _store;

    public InstallationIdProvider(DpapiProtectedStore store)
    {
        _store = store;
    }

    public Guid GetOrCreateInstallationId()
    {
        return _store.UpdateState(state =>
        {
            if (state.InstallationId is { } existing)
            {
                return existing;
            }

            var created = Guid.NewGuid();
            state.InstallationId = created;
            return created;
        });
    }
}
