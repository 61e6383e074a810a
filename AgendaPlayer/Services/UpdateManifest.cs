/*
 * Holds the update manifest deserialized by UpdateClient. The JSON names come from the attributes,
 * and the defaults decide how missing keys are treated.
 */
using System;
using System.Text.Json.Serialization;

namespace AgendaPlayer.Services;

internal sealed class UpdateManifest
{
    /// <summary>
    /// An absent "product" key defaults to the expected product, so CheckAsync accepts it. Empty
    /// Version or PackageUrl make the manifest invalid.
    /// </summary>
    [JsonPropertyName("product")] public string Product { get; set; } = UpdateServerConfig.ProductId;
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("packageUrl")] public string PackageUrl { get; set; } = "";
    [JsonPropertyName("packageSha256")] public string PackageSha256 { get; set; } = "";
    [JsonPropertyName("packageSize")] public long PackageSize { get; set; }
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    [JsonPropertyName("publishedUtc")] public DateTimeOffset PublishedUtc { get; set; }
    [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
}
