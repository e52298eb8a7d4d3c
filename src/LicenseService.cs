/*
 * Keeps one trial record per installation, encrypted with the current user's DPAPI key, in a file
 * and optionally also in the registry, and reports license status from it. Load merges the two
 * copies once, and it creates and saves a fresh record only when neither store holds any data.
 * Status, StartTrial and Import each call Load first and then work on the cached record. Save
 * writes both stores and stamps lastWrite, which limits LastSeenUtc refreshes to about one a
 * minute. An imported token is verified before it is stored, and Status verifies it again on every
 * read.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using TotalScreenCatcher.Licensing;

namespace TotalScreenCatcher;
sealed class LicenseService(string directory, string publicKey, bool registry = false, Func<DateTimeOffset>? clock = null)
{
    public const string TermsVersion = "2026-11-12-v1";
    const string RegistryPath = @"Software\GarnoLin\TotalScreenCatcher";
    readonly string directory = Path.GetFullPath(directory);
    /// <summary>
    /// Tests can inject a clock; the default reads UTC now.
    /// </summary>
    readonly Func<DateTimeOffset> clock = clock ?? (() => DateTimeOffset.UtcNow);
    State? state = null;
    /// <summary>
    /// Once set, this stays set, so Load never retries and never overwrites stores that conflict or
    /// hold unreadable data.
    /// </summary>
    bool invalid;
    /// <summary>
    /// Starts at DateTimeOffset.MinValue, so the first time Status passes the one-minute check it
    /// refreshes LastSeenUtc.
    /// </summary>
    DateTimeOffset lastWrite;
    string StateFile => Path.Combine(directory, "trial-state.bin");
    string ActiveFile => Path.Combine(directory, "active-license.bin");
    internal static byte[] Protect(byte[] bytes) => ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
    internal static byte[] Unprotect(byte[] bytes) => ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
    static State? Read(byte[]? bytes)
    {
        // Returns null for missing, oversized, undecryptable or malformed data, and for any record
        // whose times are out of order.
        if (bytes is null || bytes.Length > 65_536) return null;
        try
        {
            var s = JsonSerializer.Deserialize<State>(Unprotect(bytes));
            // CreatedUtc must be set, LastSeenUtc must not fall before it, and any trial start
            // must lie between the two.
            if (s is not null && Guid.TryParse(s.InstallationId, out _) && s.CreatedUtc != default && (s.LastSeenUtc >= s.CreatedUtc) &&
                (s.TrialStartedUtc is null || (s.TrialStartedUtc.Value >= s.CreatedUtc && s.TrialStartedUtc.Value <= s.LastSeenUtc))) return s;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException) { }
        return null;
    }
    void Load()
    {
        if (state is not null || invalid) return;
        bool fileExists = File.Exists(StateFile);
        State? local = null, external = null;
        bool valueExists = false;
        if (fileExists && new FileInfo(StateFile).Length <= 65_536) local = Read(File.ReadAllBytes(StateFile));
        if (registry)
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            // This records that a value is present even when it can't be read, so corrupt registry
            // data counts as invalid state and not as a new install.
            valueExists = key?.GetValue("TrialState") is not null;
            external = Read(key?.GetValue("TrialState") as byte[]);
        }
        // Two readable copies with different identities can't be merged, so the state is marked
        // invalid.
        if (local is not null && external is not null && (local.InstallationId != external.InstallationId || local.CreatedUtc != external.CreatedUtc)) { invalid = true; return; }
        // If only one copy is readable it is used; if both are, the one with the later LastSeenUtc
        // wins.
        state = local is null || external is null ? local ?? external : local.LastSeenUtc >= external.LastSeenUtc ? local : external;
        if (state is not null && local is not null && external is not null)
        {
            var starts = new[] { local.TrialStartedUtc, external.TrialStartedUtc }.Where(x => x.HasValue).Select(x => x!.Value).ToArray();
            // Takes the earliest trial start of the two copies, so a local start on day 3 and a
            // registry start on day 1 give day 1. Accepted terms count as current if either copy
            // has them.
            state = state with { TrialStartedUtc = starts.Length == 0 ? null : starts.Min(),
                AcceptedTerms = local.AcceptedTerms == TermsVersion || external.AcceptedTerms == TermsVersion ? TermsVersion : state.AcceptedTerms };
        }
        if (state is null)
        {
            // A fresh record is made only when both stores are empty; data that exists but can't
            // be read latches invalid.
            if (fileExists || valueExists) { invalid = true; return; }
            var n = clock();
            state = new State(Guid.NewGuid().ToString("N"), n, null, n, null);
            Save();
        }
    }
    void Atomic(string path, byte[] content)
    {
        Directory.CreateDirectory(directory);
        // The unique temp name keeps concurrent writers from colliding, and File.Move with
        // overwrite replaces the target in one step.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using(var f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) f.Write(content);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    void Save()
    {
        // Both stores get the same encrypted bytes, so a later Load can compare them.
        var bytes = Protect(JsonSerializer.SerializeToUtf8Bytes(state!));
        Atomic(StateFile, bytes);
        if (registry)
        {
            using(var key = Registry.CurrentUser.CreateSubKey(RegistryPath)) key.SetValue("TrialState", bytes, RegistryValueKind.Binary);
        }
        lastWrite = clock();
    }
    public string InstallationCode
    {
        get { try { Load(); return state is null ? "—" : "TSC-" + state.InstallationId.ToUpperInvariant(); } catch (Exception ex) when (IsStorageException(ex)) { return "—"; } }
    }
    static bool IsStorageException(Exception ex) => ex is IOException or UnauthorizedAccessException or CryptographicException or System.Security.SecurityException;
    public LicenseStatus Status
    {
        get
        {
            try
            {
                Load();
                if (state is null) return new(LicenseKind.LocalStateInvalid, false, 0, null, null, null);
                var now = clock();
                if (File.Exists(ActiveFile))
                {
                    if (new FileInfo(ActiveFile).Length > 65_536) return new(LicenseKind.Invalid, false, 0, null, null, null);
                    var error = LicenseProtocol.Verify(Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(ActiveFile))), publicKey, state.InstallationId, typeof(ProductInfo).Assembly.GetName().Version!.Major, now, out var data);
                    switch (error)
                    {
                        case LicenseError.UnsupportedVersion: return new(LicenseKind.UnsupportedVersion, false, 0, null, null, null);
                        case LicenseError.Expired: return new(LicenseKind.Expired, false, 0, null, null, null);
                        case LicenseError.None:
                            if (data!.ExpiresUtc is not null)
                            {
                                // Only licenses with an expiry check for a rolled-back clock and
                                // refresh LastSeenUtc.
                                if (now < state.LastSeenUtc - TimeSpan.FromMinutes(5)) return new(LicenseKind.ClockBackInvalid, false, 0, null, null, null);
                                if (now - lastWrite >= TimeSpan.FromMinutes(1)) { state = state with { LastSeenUtc = now > state.LastSeenUtc ? now : state.LastSeenUtc }; Save(); }
                            }
                            return new(LicenseKind.Licensed, true, 0, data.BuyerName, data.LicenseId, data.ExpiresUtc);
                        default: return new(LicenseKind.Invalid, false, 0, null, null, null);
                    }
                }
                // There is five minutes of tolerance: with LastSeenUtc at 12:00, a clock reading
                // 11:56 passes and 11:54 fails.
                if (now < state.LastSeenUtc - TimeSpan.FromMinutes(5)) return new(LicenseKind.ClockBackInvalid, false, 0, null, null, null);
                // Until the current terms are accepted and a trial is started, the full 15 days
                // are reported as available.
                if (state.AcceptedTerms != TermsVersion || state.TrialStartedUtc is null) return new(LicenseKind.NotStarted, false, 15, null, null, null);
                if (now - lastWrite >= TimeSpan.FromMinutes(1)) { state = state with { LastSeenUtc = now > state.LastSeenUtc ? now : state.LastSeenUtc }; Save(); }
                var diff = state.TrialStartedUtc.Value.AddDays(15) - now;
                // Days left are rounded up and clamped to 1–15: 4.5 days remaining shows as 5.
                return diff > TimeSpan.Zero ? new(LicenseKind.Trial, true, Math.Clamp((int)Math.Ceiling(diff.TotalDays), 1, 15), null, null, state.TrialStartedUtc.Value.AddDays(15))
                    : new(LicenseKind.TrialExpired, false, 0, null, null, null);
            }
            catch (Exception ex) when (IsStorageException(ex)) { return new(LicenseKind.LocalStateUnavailable, false, 0, null, null, null); }
        }
    }
    public void StartTrial(bool accepted)
    {
        if (!accepted) throw new InvalidOperationException(L.T("Aceptá los términos para continuar."));
        Load();
        if (state is null) throw new InvalidOperationException(L.T("No se pudo leer el estado de licencia."));
        var n = clock();
        if (n < state.LastSeenUtc - TimeSpan.FromMinutes(5)) throw new InvalidOperationException(L.T("Revisá la fecha de Windows o contactá a soporte."));
        var old = state;
        // An existing trial start is kept, so accepting again doesn't extend the trial. A new
        // start is never set before CreatedUtc.
        state = state with { TrialStartedUtc = state.TrialStartedUtc ?? (n > state.CreatedUtc ? n : state.CreatedUtc), AcceptedTerms = TermsVersion, LastSeenUtc = n > state.LastSeenUtc ? n : state.LastSeenUtc };
        // The cached record is restored if the save fails, so memory doesn't hold a change that
        // may not have been saved.
        try { Save(); } catch { state = old; throw; }
    }
    public LicenseError Import(string token, bool accepted)
    {
        if (!accepted) throw new InvalidOperationException(L.T("Aceptá los términos para continuar."));
        Load();
        if (state is null) return LicenseError.Invalid;
        // The token is bound to this installation's id and the assembly's major version.
        var error = LicenseProtocol.Verify(token, publicKey, state.InstallationId, typeof(ProductInfo).Assembly.GetName().Version!.Major, clock(), out _);
        if (error != LicenseError.None) return error;
        state = state with { AcceptedTerms = TermsVersion };
        Save();
        // The token is trimmed and encrypted before it is written.
        Atomic(ActiveFile, Protect(Encoding.UTF8.GetBytes(token.Trim())));
        return LicenseError.None;
    }
    sealed record State(string InstallationId, DateTimeOffset CreatedUtc, DateTimeOffset? TrialStartedUtc, DateTimeOffset LastSeenUtc, string? AcceptedTerms);
}
