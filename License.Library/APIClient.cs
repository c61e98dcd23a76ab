/*
 * Sends license requests as JSON POSTs to endpoint names relative to a base address and turns each
 * reply into a response object. Every public call goes through PostAsync. PostAsync retries only
 * transport failures, rejects unreadable bodies with LicenseResponseInvalidException and stamps
 * the HTTP status onto the result.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using License.Library.Exceptions;
using License.Requests;
using License.Responses;

namespace License.Library;

/// <summary>
/// HTTP-Client des Lizenzservers. Die Basisadresse kommt aus der Umgebungsvariable LICENSE_API_URL,
/// ohne sie gilt api.lizenzserver.example.
/// </summary>
public class APIClient : IDisposable
{
    /// <summary>
    /// Read once when the type is first used. Setting it later affects only APIClient instances
    /// created afterwards, because each instance builds its HttpClient when it is constructed.
    /// </summary>
    public static string BaseAddress { get; set; } = Environment.GetEnvironmentVariable("LICENSE_API_URL") ?? "https://api.lizenzserver.example/";

    private readonly HttpClient _client = new HttpClient { BaseAddress = new Uri(BaseAddress) };

    /// <summary>
    /// Version of the library assembly, not of the running application.
    /// </summary>
    public static Version? GetVersion() => typeof(APIClient).Assembly.GetName().Version;

    public Task<T> ValidateAsync<T>(ValidateRequest request) where T : BaseResponse => PostAsync<T>("validate", request);

    public Task<T> ActivateAsync<T>(ActivateRequest request) where T : BaseResponse => PostAsync<T>("activate", request);

    public Task<T> DemoAsync<T>(BaseRequest request) where T : BaseResponse => PostAsync<T>("demo", request);

    public Task<T> RegisterAsync<T>(RegisterRequest request) where T : BaseResponse => PostAsync<T>("register", request);

    public Task<T> HeartbeatAsync<T>(HeartbeatRequest request) where T : BaseResponse => PostAsync<T>("heartbeat", request);

    public Task UsageAsync(BaseRequest request) => PostAsync<BaseResponse>("usage", request);

    /// <summary>
    /// Sendet die Anfrage als JSON; Verbindungsfehler werden bis zu API_TRIES mal versucht.
    /// Auch Antworten ohne Erfolgsstatus kommen als Antwortobjekt mit ihrem StatusCode zurück.
    /// </summary>
    private async Task<T> PostAsync<T>(string endpoint, BaseRequest request) where T : BaseResponse
    {
        // Each HttpRequestException before attempt API_TRIES is swallowed and the loop retries at
        // once, with no delay. On the last attempt the filter fails and the exception propagates.
        // JSON and invalid-response errors are never retried.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // Serializing with the runtime type keeps derived fields such as License or
                // LicenseTypeId, which the BaseRequest parameter type would drop.
                using var content = new StringContent(JsonSerializer.Serialize(request, request.GetType()), Encoding.UTF8, "application/json");
                using var response = await _client.PostAsync(endpoint, content);
                T? result;
                try
                {
                    result = JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync());
                }
                catch (JsonException)
                {
                    result = null;
                }

                if (result == null)
                    throw new LicenseResponseInvalidException();

                result.StatusCode = (int)response.StatusCode;
                // A body that claims success is downgraded when the HTTP status is not 2xx, and
                // the status code is kept so callers can react to values such as 401.
                result.IsSuccess &= response.IsSuccessStatusCode;
                return result;
            }
            catch (HttpRequestException) when (attempt < LicenseDefinitions.API_TRIES)
            {
            }
        }
    }

    public void Dispose() => _client.Dispose();
}
