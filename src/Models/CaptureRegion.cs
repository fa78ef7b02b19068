namespace QuayManHinh.Models;

/// <summary>A rectangle of the screen in screen pixels.</summary>
public sealed record CaptureRegion(int X, int Y, int Width, int Height);
