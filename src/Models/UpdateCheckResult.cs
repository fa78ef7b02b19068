/*
 * Outcome of an update check; DownloadUrl is set only when an update is offered.
 */
namespace QuayManHinh.Models;

public sealed record UpdateCheckResult(bool IsUpdateAvailable, string? DownloadUrl, string Message);
