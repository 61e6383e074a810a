namespace AgendaPlayer.Services.License;

/// <summary>
/// The licence server's answer to a seat request. Status is one of "ok", "already_open",
/// "expired", "revoked", "invalid", or "offline" when no server answered.
/// </summary>
public sealed class PlayerSeatResponse
{
    public bool Ok { get; set; }
    public string Status { get; set; } = "";
    public string? Message { get; set; }
    public string? SeatId { get; set; }
}
