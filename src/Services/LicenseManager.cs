/*
 * Holds the app's license state in one shared instance and persists the key, activation id, a
 * machine-bound proof and a rejection-strike record as generic Windows credentials. The
 * constructor restores state from those credentials, ActivateAsync and DeactivateAsync call the
 * Polar license-key endpoints, and StartPeriodicRevalidation runs ValidateInBackground now and
 * every 24 hours. A validate 404 or a missing activation id triggers re-activation. Only a
 * key-not-found rejection repeated at least a day after the first one deactivates locally, with
 * the timing rule taken from LicensePolicy.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Serilog;

namespace SelriLio.Services;

public sealed class LicenseManager
{
    private const string PolarOrgId = "YOUR_POLAR_ORGANIZATION_ID";
    private const string CredTarget = "SelriLio:license-key";
    private const string ActivationCredTarget = "SelriLio:activation-id";
    private const string ProofCredTarget = "SelriLio:activation-proof";
    private const string ProofVersion = "v1";
    /// <summary>
    /// Holds the time of the first key-not-found rejection in the form written by
    /// LicensePolicy.FormatStrike; its absence means no strike is pending.
    /// </summary>
    private const string Strikes404CredTarget = "SelriLio:revalidation-404-strikes";

    private const uint CRED_TYPE_GENERIC = 1;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>
    /// Single instance whose private constructor reads the stored credentials when the class is
    /// initialised.
    /// </summary>
    public static readonly LicenseManager Shared = new LicenseManager();

    /// <summary>
    /// One client is shared by all requests; the 15-second timeout surfaces as an exception that
    /// each caller's catch treats as offline.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// True after startup found a key and activation id but no matching proof; any successful
    /// validate or activation clears it, and otherwise it only appears in logs.
    /// </summary>
    private bool _provisional;
    private Timer? _revalidationTimer;

    [DllImport("advapi32.dll", EntryPoint = "CredWrite", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL userCredential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredRead", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint reservedFlag, out nint credentialPtr);

    [DllImport("advapi32.dll", EntryPoint = "CredDelete", CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(nint buffer);

    public bool IsActivated { get; private set; }

    public LicenseStatus Status { get; private set; }

    /// <summary>
    /// Shows only the tail of the key, as produced by MaskKey; it stays empty until a key is loaded
    /// or activated and is emptied again by DeactivateAsync.
    /// </summary>
    public string MaskedKey { get; private set; } = string.Empty;

    private LicenseManager()
    {
        var key = ReadCredential(CredTarget);
        var activationId = ReadCredential(ActivationCredTarget);

        // Both credentials are required; a key alone leaves the instance not activated and only
        // logs a warning.
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(activationId))
        {
            if (!string.IsNullOrEmpty(key))
                Log.Warning("License key present without activation ID - not activating");
            return;
        }

        // A proof that decrypts and matches the key, activation id and this machine lets startup
        // trust the license without any network call.
        if (VerifyActivationProof(key, activationId))
        {
            IsActivated = true;
            Status = LicenseStatus.Valid;
            MaskedKey = MaskKey(key);
            Log.Information("License verified via machine-bound activation proof - activated");
            return;
        }

        // Without such proof the license is still usable now, but Status stays Unknown until
        // ValidateInBackground gets a definite answer.
        IsActivated = true;
        Status = LicenseStatus.Unknown;
        MaskedKey = MaskKey(key);
        _provisional = true;
        Log.Information("License present without machine-bound proof - provisional activation pending online revalidation");
    }

    /// <summary>
    /// Shared by user-driven activation and background recovery, so both send the same key,
    /// organization id and machine name.
    /// </summary>
    private static object BuildActivatePayload(string key) =>
        new LicenseActivateRequest<string, string, string>(key, PolarOrgId, Environment.MachineName);

    /// <summary>
    /// Returns success plus a user-facing message that is empty on success; the key is trimmed
    /// first so pasted whitespace does not count.
    /// </summary>
    public async Task<(bool, string)> ActivateAsync(string key)
    {
        key = key.Trim();
        if (string.IsNullOrEmpty(key))
            return (false, "Please enter a license key.");

        try
        {
            var payload = BuildActivatePayload(key);
            var response = await Http.PostAsJsonAsync("https://api.polar.sh/v1/customer-portal/license-keys/activate", payload);

            switch ((int)response.StatusCode)
            {
                case 200:
                    var json = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                    // A 200 without an id field is treated as failure, since nothing could be
                    // validated or deactivated later without it.
                    if (json == null || !json.TryGetValue("id", out var idValue))
                        return (false, "Invalid response from license server.");

                    var activationId = idValue?.ToString() ?? string.Empty;
                    // Key and activation id are saved before any in-memory state changes; if
                    // either write fails, the call reports failure and the in-memory state stays
                    // as it was.
                    if (!WriteCredential(CredTarget, key) || !WriteCredential(ActivationCredTarget, activationId))
                    {
                        Log.Error("Failed to write license credentials to Windows Credential Manager");
                        return (false, "Failed to save license key. Please try again.");
                    }

                    // Proof failures are only logged, so a missing proof makes the next startup
                    // provisional rather than undoing this activation.
                    WriteActivationProof(key, activationId);
                    ClearStrikes();
                    IsActivated = true;
                    _provisional = false;
                    Status = LicenseStatus.Valid;
                    MaskedKey = MaskKey(key);
                    Log.Information("License activated successfully");
                    return (true, string.Empty);

                case 403:
                    Status = LicenseStatus.Invalid;
                    return (false, "This license has reached its activation limit. Deactivate it on another device first.");

                case 404:
                case 422:
                    Status = LicenseStatus.Invalid;
                    return (false, "This license key is not valid. Please check and try again.");

                default:
                    return (false, $"Activation failed (HTTP {(int)response.StatusCode}).");
            }
        }
        catch (Exception ex)
        {
            // Network failures, timeouts and unreadable response bodies all land here and leave
            // the state unchanged.
            Log.Warning(ex, "License activation network error");
            return (false, "Could not connect to the license server. Check your internet connection.");
        }
    }

    /// <summary>
    /// Runs one check immediately, then the timer fires 24 hours later and every 24 hours after
    /// that; the ??= keeps repeated calls from adding timers, though each call still runs an
    /// immediate check.
    /// </summary>
    public void StartPeriodicRevalidation()
    {
        ValidateInBackground();
        _revalidationTimer ??= new Timer(_ => ValidateInBackground(), null, TimeSpan.FromHours(24), TimeSpan.FromHours(24));
    }

    /// <summary>
    /// Fire-and-forget: reads the key on the caller's thread and returns at once if none is stored,
    /// then does the network work on the thread pool with every exception caught inside the task.
    /// </summary>
    public void ValidateInBackground()
    {
        var key = ReadCredential(CredTarget);
        if (string.IsNullOrEmpty(key))
            return;

        Task.Run(async () =>
        {
            try
            {
                var activationId = ReadCredential(ActivationCredTarget);
                // A key without an activation id cannot be validated, so it is re-activated to
                // obtain a fresh id.
                if (string.IsNullOrEmpty(activationId))
                {
                    Log.Information("License revalidation: no activation ID - re-activating to self-heal");
                    await RecoverByReactivatingAsync(key);
                    return;
                }

                var request = new LicenseKeyRequest<string, string, string>(key, PolarOrgId, activationId);
                var response = await Http.PostAsJsonAsync("https://api.polar.sh/v1/customer-portal/license-keys/validate", request);
                var code = (int)response.StatusCode;

                // Checked before the success test because a 404 is a non-success code and would
                // otherwise be dropped as inconclusive; the body is not needed, since the code
                // alone decides.
                if (LicensePolicy.ClassifyValidate(code, null) == LicensePolicy.ValidateOutcome.StaleActivation)
                {
                    Log.Information("License revalidation: validate 404 (stale activation?) - re-activating to self-heal");
                    await RecoverByReactivatingAsync(key);
                    return;
                }

                // Any other non-2xx code, such as a 5xx, keeps the current state, including
                // provisional status.
                if (!response.IsSuccessStatusCode)
                {
                    Log.Information("License revalidation: validate HTTP {Code} - inconclusive, keeping current state (provisional={Provisional})", code, _provisional);
                    return;
                }

                var json = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                // Dictionary values arrive as JSON elements; ToString yields the status text, or
                // an empty string when the field is missing.
                var status = json?.GetValueOrDefault("status")?.ToString() ?? string.Empty;
                var outcome = LicensePolicy.ClassifyValidate(code, status);

                if (outcome == LicensePolicy.ValidateOutcome.Granted)
                {
                    Status = LicenseStatus.Valid;
                    _provisional = false;
                    ClearStrikes();
                    // Re-mints the proof when it is missing or no longer matches, for example
                    // after MachineGuid changed, so the next startup can be Valid offline again.
                    if (!VerifyActivationProof(key, activationId))
                    {
                        WriteActivationProof(key, activationId);
                        Log.Information("License revalidation: valid - minted machine-bound proof");
                        return;
                    }
                    Log.Information("License revalidation: valid");
                    return;
                }

                // Revoked or disabled keys are wiped locally; Status is set to Expired here
                // because DeactivateLocal leaves Status unchanged.
                if (outcome == LicensePolicy.ValidateOutcome.Revoked)
                {
                    Status = LicenseStatus.Expired;
                    DeactivateLocal(status);
                    return;
                }

                Log.Warning("License revalidation: unrecognized status={Status} - inconclusive, keeping current state (provisional={Provisional})", status, _provisional);
            }
            catch (JsonException ex)
            {
                // ReadFromJsonAsync throws JsonException when a 2xx body is not JSON; the state is
                // kept.
                Log.Warning(ex, "License revalidation: server returned non-JSON response (possible CDN error page)");
            }
            catch (Exception ex)
            {
                Log.Information(ex, "License revalidation skipped - offline or network error");
            }
        });
    }

    /// <summary>
    /// Re-activates this machine and stores the new id when the activation is stale or missing.
    /// Only a confirmed key-not-found, repeated a day apart, deactivates; every other result,
    /// including network errors, keeps the user activated.
    /// </summary>
    private async Task RecoverByReactivatingAsync(string key)
    {
        try
        {
            var payload = BuildActivatePayload(key);
            var response = await Http.PostAsJsonAsync("https://api.polar.sh/v1/customer-portal/license-keys/activate", payload);

            switch ((int)response.StatusCode)
            {
                case 200:
                    var json = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                    var activationId = json?.GetValueOrDefault("id")?.ToString() ?? string.Empty;
                    // Without an id the credentials cannot be updated, so the previous state is
                    // kept.
                    if (string.IsNullOrEmpty(activationId))
                    {
                        Log.Warning("License recovery: activate 200 but no activation id - keeping current state");
                        return;
                    }

                    WriteCredential(CredTarget, key);
                    WriteCredential(ActivationCredTarget, activationId);
                    WriteActivationProof(key, activationId);
                    ClearStrikes();
                    IsActivated = true;
                    _provisional = false;
                    Status = LicenseStatus.Valid;
                    MaskedKey = MaskKey(key);
                    Log.Information("License recovery: re-activated - self-healed stale activation");
                    return;

                // A 403 means the key exists but has no free slot, which shows the key is still
                // valid, so pending strikes are cleared.
                case 403:
                    ClearStrikes();
                    Log.Information("License recovery: activate 403 (activation limit) - key valid, keeping activation");
                    return;

                case 404:
                    var body = await response.Content.ReadAsStringAsync();
                    // Only a body whose error field is ResourceNotFound counts as a rejected key;
                    // other 404s are treated as inconclusive.
                    if (!LicensePolicy.IsKeyNotFound(404, body))
                    {
                        Log.Warning("License recovery: activate 404 without Polar's key-not-found body - inconclusive, keeping user working");
                        return;
                    }

                    // Two-strike rule measured from the first recorded strike, which Tolerate
                    // never overwrites. A first rejection at 10:00 is recorded, another at 20:00
                    // the same day is tolerated (10 h < 24 h), and one at 11:00 the next day (25
                    // h) deactivates.
                    var now = DateTime.UtcNow;
                    var firstStrike = LicensePolicy.ParseFirstStrike(ReadCredential(Strikes404CredTarget));
                    switch (LicensePolicy.OnKeyRejected(firstStrike, now))
                    {
                        case LicensePolicy.StrikeAction.RecordFirst:
                            WriteCredential(Strikes404CredTarget, LicensePolicy.FormatStrike(now));
                            Log.Warning("License recovery: activate rejected key (strike 1) - tolerating, re-checking after {Hours}h", LicensePolicy.MinStrikeSpacing.TotalHours);
                            return;

                        case LicensePolicy.StrikeAction.Tolerate:
                            Log.Warning("License recovery: activate rejected key again within {Hours}h of strike 1 ({First:u}) - same incident, tolerating", LicensePolicy.MinStrikeSpacing.TotalHours, firstStrike);
                            return;

                        case LicensePolicy.StrikeAction.Deactivate:
                            Log.Warning("License recovery: activate rejected key again, first rejection {First:u} - deactivating (key deleted/invalid)", firstStrike);
                            DeactivateLocal($"key rejected on re-activation twice, first at {firstStrike:u}");
                            return;
                    }
                    return;

                default:
                    Log.Warning("License recovery: activate HTTP {Code} - keeping user working", (int)response.StatusCode);
                    return;
            }
        }
        catch (Exception ex)
        {
            Log.Information(ex, "License recovery skipped - offline or network error (keeping user working)");
        }
    }

    /// <summary>
    /// Clears activation and deletes every stored license credential, including the proof and
    /// strikes; Status and MaskedKey are not changed here.
    /// </summary>
    private void DeactivateLocal(string reason)
    {
        IsActivated = false;
        _provisional = false;
        DeleteCredential(CredTarget);
        DeleteCredential(ActivationCredTarget);
        DeleteCredential(ProofCredTarget);
        ClearStrikes();
        Log.Warning("License deactivated locally: {Reason}", reason);
    }

    private static void ClearStrikes()
    {
        DeleteCredential(Strikes404CredTarget);
    }

    /// <summary>
    /// Asks the server to release this machine's activation slot, then deletes the local
    /// credentials. With no stored key or id, released stays true and local state is simply cleared
    /// with a success result. If the server does not confirm the release and removeLocallyAnyway is
    /// false, nothing is removed and the license stays active.
    /// </summary>
    public async Task<(bool, string)> DeactivateAsync(bool removeLocallyAnyway = false)
    {
        var key = ReadCredential(CredTarget);
        var activationId = ReadCredential(ActivationCredTarget);
        var released = true;

        if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(activationId))
        {
            released = false;
            try
            {
                var request = new LicenseKeyRequest<string, string, string>(key, PolarOrgId, activationId);
                var response = await Http.PostAsJsonAsync("https://api.polar.sh/v1/customer-portal/license-keys/deactivate", request);
                var code = (int)response.StatusCode;
                // The body is read only for failures, where IsDeactivateConfirmed looks for a
                // key-not-found 404.
                var body = response.IsSuccessStatusCode ? null : await response.Content.ReadAsStringAsync();

                released = LicensePolicy.IsDeactivateConfirmed(code, body);
                if (released)
                    Log.Information("License deactivated via API (HTTP {Code})", code);
                else
                    Log.Warning("License deactivate via API failed: HTTP {Code} - activation slot not released", code);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not reach the license server to deactivate - activation slot not released");
            }
        }

        if (!released && !removeLocallyAnyway)
            return (false, "Could not release this PC's activation with the license server (check your internet connection). Your license is still active here - try again, or remove it from this PC anyway.");

        DeleteCredential(CredTarget);
        DeleteCredential(ActivationCredTarget);
        DeleteCredential(ProofCredTarget);
        IsActivated = false;
        Status = LicenseStatus.Unknown;
        MaskedKey = string.Empty;

        return released
            ? (true, "License deactivated. You can now activate it on another PC.")
            : (false, "License removed from this PC, but the license server did not release its activation slot. To use the key on another PC, free the slot from your Polar customer portal.");
    }

    /// <summary>
    /// Identifies the machine for the proof. A missing, empty or unreadable MachineGuid falls back
    /// to the machine name, which does not match a proof minted with the GUID, so startup stays
    /// provisional until revalidation re-mints the proof.
    /// </summary>
    private static string GetMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string guid && !string.IsNullOrEmpty(guid))
                return guid;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not read MachineGuid; falling back to machine name");
        }
        return Environment.MachineName;
    }

    /// <summary>
    /// Builds the text v1|key|activationId|machineGuid, encrypts it with DPAPI for the current user
    /// and stores it base64-encoded; any failure is logged and swallowed.
    /// </summary>
    private static void WriteActivationProof(string key, string activationId)
    {
        try
        {
            var proof = $"{ProofVersion}|{key}|{activationId}|{GetMachineGuid()}";
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(proof), null, DataProtectionScope.CurrentUser);
            WriteCredential(ProofCredTarget, Convert.ToBase64String(protectedBytes));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to write activation proof");
        }
    }

    /// <summary>
    /// Any failure, such as missing or corrupt data or DPAPI refusing to decrypt, counts as
    /// unverified. Exactly four '|'-separated parts are required, so a key or id containing '|'
    /// never verifies.
    /// </summary>
    private static bool VerifyActivationProof(string key, string activationId)
    {
        try
        {
            var stored = ReadCredential(ProofCredTarget);
            if (string.IsNullOrEmpty(stored))
                return false;

            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
            var parts = Encoding.UTF8.GetString(bytes).Split('|');
            return parts.Length == 4
                && parts[0] == ProofVersion
                && parts[1] == key
                && parts[2] == activationId
                && parts[3] == GetMachineGuid();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Activation proof verification failed");
            return false;
        }
    }

    /// <summary>
    /// Keeps at most the last 8 characters: the 14-character key ABCD-1234-EFGH becomes
    /// ****-234-EFGH, and a key of 8 or fewer characters appears whole after the prefix.
    /// </summary>
    private static string MaskKey(string key)
    {
        var visible = Math.Min(8, key.Length);
        return "****-" + key.Substring(key.Length - visible);
    }

    /// <summary>
    /// Stores the value as a UTF-16 blob, so its size is two bytes per character; the unmanaged
    /// copy is freed after CredWrite in every case, and CredWrite's result is returned.
    /// </summary>
    private static bool WriteCredential(string target, string value)
    {
        var credential = new CREDENTIAL
        {
            Flags = 0,
            Type = CRED_TYPE_GENERIC,
            TargetName = target,
            CredentialBlobSize = (uint)(value.Length * 2),
            CredentialBlob = Marshal.StringToCoTaskMemUni(value),
            Persist = CRED_PERSIST_LOCAL_MACHINE,
            UserName = Environment.UserName
        };

        try
        {
            return CredWrite(ref credential, 0);
        }
        finally
        {
            if (credential.CredentialBlob != IntPtr.Zero)
                Marshal.FreeCoTaskMem(credential.CredentialBlob);
        }
    }

    /// <summary>
    /// Returns null when the credential does not exist, cannot be read or has an empty blob. The
    /// blob size in bytes is halved to get the UTF-16 character count, and the buffer CredRead
    /// allocated is always released with CredFree.
    /// </summary>
    private static string? ReadCredential(string target)
    {
        if (!CredRead(target, CRED_TYPE_GENERIC, 0, out var credentialPtr))
            return null;

        try
        {
            var credential = Marshal.PtrToStructure<CREDENTIAL>(credentialPtr);
            if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0)
                return null;

            return Marshal.PtrToStringUni(credential.CredentialBlob, (int)(credential.CredentialBlobSize / 2));
        }
        finally
        {
            CredFree(credentialPtr);
        }
    }

    private static void DeleteCredential(string target)
    {
        // The result is ignored, so deleting a credential that does not exist is not an error.
        CredDelete(target, CRED_TYPE_GENERIC, 0);
    }

    /// <summary>
    /// Field order and types mirror the native CREDENTIALW structure that CredRead and CredWrite
    /// exchange; changing them breaks marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string TargetName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string TargetAlias;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string UserName;
    }
}
