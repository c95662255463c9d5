using System.Net.Http.Json;
using System.Text.Json;
using Serilog;

namespace SelriLio.Services;

/// <summary>
/// Sends user feedback to the feedback API. Stateless —
/// failures are logged and swallowed; the caller shows the outcome.
/// </summary>
public static class FeedbackService
{
    private const string Endpoint = "https://feedback.example/submit";

    /// <summary>
    /// Shared instance — <see cref="HttpClient"/> is documented as safe for concurrent
    /// use; a per-call instance would exhaust ephemeral ports.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // Bounds how long the caller waits for the result; a timeout lands in the catch and
        // returns false.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // TryAddWithoutValidation keeps a version string the header parser rejects from throwing
        // during static initialisation.
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", AppVersionInfo.UserAgent);
        return client;
    }

    /// <returns>True only on HTTP success.</returns>
    public static async Task<bool> SubmitAsync(string email, string message)
    {
        try
        {
            // Email and message are trimmed before sending; null arguments throw and are caught,
            // returning false.
            var payload = new
            {
                email = email.Trim(),
                message = message.Trim(),
                version = AppVersionInfo.AppVersion,
                platform = "Windows"
            };

            using var response = await Http.PostAsJsonAsync(Endpoint, payload);
            if (response.IsSuccessStatusCode)
            {
                Log.Information("Feedback submitted");
                return true;
            }
            // Only the status code is logged, so the user's email and message stay out of the
            // logs.
            Log.Warning("Feedback submission failed: HTTP {Status}", (int)response.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Feedback submission failed");
            return false;
        }
    }
}
