namespace QuayManHinh.Models;

/// <summary>Percent is null when the server sends no length.</summary>
public sealed record UpdateDownloadProgress(long ReceivedBytes, int? Percent, bool Verified);
