/*
 * One app's sound session: its process, shown name and mute state.
 */
namespace QuayManHinh.Models;

public sealed class AudioSessionItem
{
    public int ProcessId { get; init; }
    public string DisplayName { get; init; } = "";
    public bool IsMuted { get; set; }
}
