using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using LiteDB;
using Serilog;
using Velopack;
using Velopack.Sources;

namespace SelriLio.Services;

/// <summary>
/// Outcome of an update check: whether the app is up to date, a new version is downloading for the
/// next close, or the check couldn't reach the update server.
/// </summary>
public enum UpdateCheckOutcome
{
    UpToDate,
    UpdateReady,
    Failed,
    /// <summary>
    /// Returned when the app is not running from an installed package, so no update check applies.
    /// </summary>
    NotInstalled
}
