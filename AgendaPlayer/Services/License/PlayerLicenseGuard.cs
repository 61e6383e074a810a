using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace AgendaPlayer.Services.License;

/// <summary>Holds this player's seat on the licence server from activation until exit.</summary>
public sealed class PlayerLicenseGuard : IDisposable
{
    private readonly HttpClient _http = HttpFactory.Create();
    private string? _key;
    private string? _seatId;

    public PlayerLicenseGuard() => _http.Timeout = TimeSpan.FromSeconds(20);

    /// <summary>Asks the server for a seat; the key is saved only when the seat is granted.</summary>
    public async Task<PlayerSeatResponse> TryOpenAsync(string key)
    {
        var normalized = PlayerLicenseLocalStore.NormalizeKey(key);
        PlayerSeatResponse result;
        try
        {
            using var response = await _http.PostAsJsonAsync(Endpoint("open"),
                new { key = normalized, machine = Environment.MachineName, version = AppVersion.Number }).ConfigureAwait(false);
            result = await ReadAsync(response).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new PlayerSeatResponse { Status = "offline", Message = ex.Message };
        }

        if (result.Ok)
        {
            _key = normalized;
            _seatId = result.SeatId;
            PlayerLicenseLocalStore.SaveKey(normalized);
        }

        return result;
    }

    /// <summary>Releases the seat, if one is held.</summary>
    public async Task CloseAsync()
    {
        if (_key is null) return;
        var body = new { key = _key, seat = _seatId };
        _key = _seatId = null;
        using var response = await _http.PostAsJsonAsync(Endpoint("close"), body).ConfigureAwait(false);
    }

    public void Dispose() => _http.Dispose();

    private static string Endpoint(string action) => PlayerLicenseConfig.ServerUrl.TrimEnd('/') + "/api/seat/" + action;

    // A seat counts only when the server says ok with a success status; anything else is a refusal.
    private static async Task<PlayerSeatResponse> ReadAsync(HttpResponseMessage response)
    {
        PlayerSeatResponse? parsed = null;
        try
        {
            parsed = await response.Content.ReadFromJsonAsync<PlayerSeatResponse>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
        }

        parsed ??= new PlayerSeatResponse { Message = $"HTTP {(int)response.StatusCode}" };
        parsed.Ok &= response.IsSuccessStatusCode;
        return parsed;
    }
}
