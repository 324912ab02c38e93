using System.Net.Http.Headers;
using System.Text.Json;

namespace QualeNia.Core.Services;

/// <summary>
/// The Lemon Squeezy License API over HTTP: form POSTs to activate, validate and deactivate a key.
/// A JSON answer that says no, or a 4xx, rejects the key; no connection, a timeout or a 5xx is
/// NetworkUnavailable, so the caller keeps its offline grace.
/// </summary>
public sealed class LemonSqueezyLicenseClient : ILemonSqueezyLicenseClient
{
    const string DefaultBaseUrl = "https://api.lemonsqueezy.com/";
    const string BaseUrlVariable = "QUALENIA_LICENSE_API_URL";
    const string CheckoutUrl = "https://qualenia.lemonsqueezy.com/buy/qualenia-pro";

    public static LemonSqueezyLicenseClient Default { get; } = new();

    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    LemonSqueezyLicenseClient()
    {
    }

    public async Task<ActivationResponse> ActivateAsync(string licenseKey, string instanceName, CancellationToken ct)
    {
        var answer = await PostAsync("v1/licenses/activate", new Dictionary<string, string>
        {
            ["license_key"] = licenseKey,
            ["instance_name"] = instanceName,
        }, ct).ConfigureAwait(false);

        if (!answer.Reached)
            return new ActivationResponse(ActivationOutcome.NetworkUnavailable, null, answer.Error);

        // An activation without an instance id cannot be validated later, so it counts as a no.
        if (answer.StatusOk && IsTrue(answer.Body, "activated")
            && answer.Body.TryGetProperty("instance", out var instance)
            && StringOf(instance, "id") is { } instanceId)
        {
            return new ActivationResponse(ActivationOutcome.Activated, instanceId, null);
        }
        return new ActivationResponse(ActivationOutcome.Rejected, null, answer.Error);
    }

    public async Task<ValidationResponse> ValidateAsync(string licenseKey, string instanceId, CancellationToken ct)
    {
        var answer = await PostAsync("v1/licenses/validate", new Dictionary<string, string>
        {
            ["license_key"] = licenseKey,
            ["instance_id"] = instanceId,
        }, ct).ConfigureAwait(false);

        if (!answer.Reached)
            return new ValidationResponse(ValidationOutcome.NetworkUnavailable, answer.Error);
        if (answer.StatusOk && IsTrue(answer.Body, "valid"))
            return new ValidationResponse(ValidationOutcome.Valid, null);
        return new ValidationResponse(ValidationOutcome.Invalid, answer.Error);
    }

    public async Task DeactivateAsync(string licenseKey, string instanceId, CancellationToken ct)
    {
        // The answer is not read: the caller clears the license on this device either way.
        await PostAsync("v1/licenses/deactivate", new Dictionary<string, string>
        {
            ["license_key"] = licenseKey,
            ["instance_id"] = instanceId,
        }, ct).ConfigureAwait(false);
    }

    public string BuildCheckoutUrl() => CheckoutUrl;

    /// <summary>
    /// Read on each call, so a test or a staging build can point the client elsewhere.
    /// </summary>
    static Uri BaseUri()
    {
        var url = Environment.GetEnvironmentVariable(BaseUrlVariable);
        if (string.IsNullOrWhiteSpace(url))
            return new Uri(DefaultBaseUrl);
        return new Uri(url.EndsWith('/') ? url : url + "/");
    }

    /// <summary>
    /// Posts the form and sorts the answer: a 5xx, no connection or a timeout is not reached; a
    /// 4xx is reached but not OK, with the body's error or else the status; a success status
    /// carries the JSON body and its error.
    /// </summary>
    async Task<LicenseApiAnswer> PostAsync(string path, Dictionary<string, string> fields, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUri(), path))
        {
            Content = new FormUrlEncodedContent(fields),
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        try
        {
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            var statusMessage = $"The license service answered {status} ({response.ReasonPhrase}).";
            if (status >= 500)
                return new LicenseApiAnswer(false, false, default, statusMessage);

            var body = ParseObject(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var error = StringOf(body, "error");
            if (status >= 400)
                return new LicenseApiAnswer(true, false, body, error ?? statusMessage);

            // A success status without a JSON object did not come from the license service (a
            // proxy or sign-in page, say), so it says nothing about the key.
            if (body.ValueKind != JsonValueKind.Object)
                return new LicenseApiAnswer(false, false, default, "The license service's answer could not be read.");
            return new LicenseApiAnswer(true, true, body, error);
        }
        catch (HttpRequestException ex)
        {
            return new LicenseApiAnswer(false, false, default, ex.Message);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // HttpClient's own timeout; a cancellation by the caller is thrown on.
            return new LicenseApiAnswer(false, false, default, ex.Message);
        }
    }

    /// <summary>
    /// The body as a JSON object, or an undefined element when it is not one.
    /// </summary>
    static JsonElement ParseObject(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : default;
        }
        catch (JsonException)
        {
            return default;
        }
    }

    static bool IsTrue(JsonElement body, string name)
    {
        return body.ValueKind == JsonValueKind.Object
               && body.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.True;
    }

    static string? StringOf(JsonElement body, string name)
    {
        return body.ValueKind == JsonValueKind.Object
               && body.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Reached is false when the service could not give an answer; StatusOk is false for a 4xx.
    /// </summary>
    readonly record struct LicenseApiAnswer(bool Reached, bool StatusOk, JsonElement Body, string? Error);
}
