using System;
using System.Collections.Generic;

namespace AgendaPlayer.Models;

public enum PlaylistKind { Xtream, M3u }

public enum CatalogKind { Live, Movie, Series }

public enum DownloadStatus { None, Queued, Downloading, Completed, Failed, Partial, Cancelled }

/// <summary>Everything the player keeps across restarts (saved by PlaylistStore).</summary>
public sealed class AppState
{
    public List<SavedPlaylist> Playlists { get; set; } = new();
    public List<FavoriteEntry> Favorites { get; set; } = new();
    public List<DownloadRecord> Downloads { get; set; } = new();
    public string? LastPlaylistId { get; set; }
    public string ThemeId { get; set; } = "";
    public string LanguageId { get; set; } = "";
}

/// <summary>A saved Xtream login or M3U link; the password is kept only in protected form.</summary>
public sealed class SavedPlaylist
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public PlaylistKind Kind { get; set; }
    public string Server { get; set; } = "";
    public string Username { get; set; } = "";
    public string PasswordProtected { get; set; } = "";
    public DateTime? ExpiresAt { get; set; }
    public string? Status { get; set; }
}

public sealed class FavoriteEntry
{
    public string PlaylistId { get; set; } = "";
    public string ItemId { get; set; } = "";
    public CatalogKind Kind { get; set; }
    public string Name { get; set; } = "";
    public string? Logo { get; set; }
    public string? PlayUrl { get; set; }
    public string? Plot { get; set; }
    public bool IsSeries { get; set; }
    public string? CategoryId { get; set; }
    public string? EpisodeId { get; set; }
    public string? EpisodeTitle { get; set; }
    public bool FromDownload { get; set; }
}

public sealed class DownloadRecord
{
    public string Key { get; set; } = "";
    public string PlaylistId { get; set; } = "";
    public CatalogKind Kind { get; set; }
    public string ItemId { get; set; } = "";
    public string? SeriesId { get; set; }
    public string Name { get; set; } = "";
    public string? Logo { get; set; }
    public string SourceUrl { get; set; } = "";
    public string LocalPath { get; set; } = "";
    public string? Plot { get; set; }
    public string? CategoryId { get; set; }
    public bool IsSeries { get; set; }
    public int ExpectedCount { get; set; }
    public DownloadStatus Status { get; set; }
    public double Progress { get; set; }
}
