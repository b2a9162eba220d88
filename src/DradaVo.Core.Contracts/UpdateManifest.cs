/*
 * Update manifest in which every field is nullable, so missing values stay null.
 */
namespace DradaVo.Core.Contracts;

public sealed record UpdateManifest(
    string? Version,
    int? Build,
    string? DownloadUrl,
    string? ReleaseNotes,
    bool? Mandatory);
