/*
 * Talks to the BRIRENEX JSON endpoints for the installer dialog. getAuthTokenAsync keeps the
 * returned token in the instance, and every later call on that instance sends it, so the login
 * must come first. The subnet list then feeds getWireGuardConfigs once the caller has set each
 * count. All calls go through SendAsync, which turns HTTP status codes and the listed URL,
 * transport, timeout and JSON exceptions into a German error text instead of throwing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using BRIRENEX.NetzProxy.Views;

namespace BRIRENEX.NetzProxy.Installer;

/// <summary>
/// JSON-Schnittstelle des BRIRENEX für WireGuard-Konfigurationen:
/// POST api/login {user, password} → {token};
/// GET api/wireguard/subnets → [{subnet, countFreeConfigs}];
/// POST api/wireguard/configs [{subnet, count}] → [{name, file}].
/// Nach der Anmeldung trägt jede Anfrage den Token als Bearer. Jeder Aufruf liefert null oder den
/// Fehlertext, den der Dialog nach "Fehler: " zeigt.
/// </summary>
public class BrirenexApi
{
    /// <summary>
    /// A single static client serves all instances; its 30-second timeout surfaces as
    /// TaskCanceledException, which SendAsync turns into text.
    /// </summary>
    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string _url;
    private string? _token;

    private record LoginAnswer(string token);

    public BrirenexApi(string url)
    {
        _url = url.TrimEnd('/');
    }

    public async Task<string?> getAuthTokenAsync(string user, string password)
    {
        var (error, answer) = await SendAsync<LoginAnswer>(HttpMethod.Post, "api/login", new { user, password });
        // A failed login sets the token back to null, so later calls go out without an
        // Authorization header.
        _token = answer?.token;
        return error;
    }

    public async Task<(string?, List<WireGuardSubnet>)> getWireGuardSubnets()
    {
        var (error, subnets) = await SendAsync<List<WireGuardSubnet>>(HttpMethod.Get, "api/wireguard/subnets");
        // On error the list is empty rather than null, so callers can enumerate it without a
        // check.
        return (error, subnets ?? new());
    }

    /// <summary>
    /// Only subnet and count are sent for each entry; countFreeConfigs stays out of the body.
    /// </summary>
    public Task<(string?, List<WireGuardConfig>?)> getWireGuardConfigs(List<WireGuardSubnet> subnets) =>
        SendAsync<List<WireGuardConfig>>(HttpMethod.Post, "api/wireguard/configs", subnets.Select(s => new { s.subnet, s.count }));

    private async Task<(string?, T?)> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        try
        {
            using var request = new HttpRequestMessage(method, $"{_url}/{path}");
            if (_token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            if (body != null)
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(request);
            // 401 is tested before the general success check, so a wrong login gets its own text
            // instead of the status code.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return ("Benutzer oder Passwort ist falsch.", default);
            if (!response.IsSuccessStatusCode)
                return ($"Der BRIRENEX antwortet mit {(int)response.StatusCode} {response.ReasonPhrase}.", default);
            return (null, await response.Content.ReadFromJsonAsync<T>());
        }
        catch (HttpRequestException ex)
        {
            return ($"Der BRIRENEX unter {_url} ist nicht erreichbar: {ex.Message}", default);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UriFormatException or TaskCanceledException or JsonException)
        {
            return ($"Die Anfrage an den BRIRENEX unter {_url} ist fehlgeschlagen: {ex.Message}", default);
        }
    }
}
