/*
 * Holds details of one available update: version, download link, notes, urgency, optional patch
 * source and a SHA-256 hash string.
 */
namespace ElneRo.Services;

public record UpdateInfo(
    string Version,
    string Url,
    string Notes = "",
    bool IsUrgent = false,
    string PatchUrl = "",
    string PatchFrom = "",
    string Sha256 = "");
