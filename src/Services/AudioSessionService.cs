/*
 * Lists and mutes the sound sessions of the default playback device. Both public methods walk the
 * sessions through the Sessions iterator, which opens the device anew on each call and disposes
 * every session once the loop moves past it. Callers therefore read a session's values only inside
 * their loop body.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using QuayManHinh.Models;
using System.Diagnostics;

namespace QuayManHinh.Services;

/// <summary>The apps that play sound on the default playback device, and their mute.</summary>
public sealed class AudioSessionService
{
    public IReadOnlyList<AudioSessionItem> GetActiveSessions()
    {
        var items = new Dictionary<int, AudioSessionItem>();
        foreach (var session in Sessions())
        {
            var processId = (int)session.GetProcessID;
            // Sessions with process 0, inactive sessions and further sessions of a process already
            // listed are skipped, giving one item per process from its first active session.
            if (processId == 0 || session.State != AudioSessionState.AudioSessionStateActive || items.ContainsKey(processId))
                continue;
            items[processId] = new AudioSessionItem
            {
                ProcessId = processId,
                DisplayName = string.IsNullOrWhiteSpace(session.DisplayName) ? ProcessName(processId) : session.DisplayName,
                IsMuted = session.SimpleAudioVolume.Mute
            };
        }
        return [.. items.Values];
    }

    public void SetMute(int processId, bool mute)
    {
        foreach (var session in Sessions())
        {
            // Every session of the process is changed, active or not.
            if ((int)session.GetProcessID == processId)
                session.SimpleAudioVolume.Mute = mute;
        }
    }

    private static IEnumerable<AudioSessionControl> Sessions()
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var sessions = device.AudioSessionManager.Sessions;
        for (var i = 0; i < sessions.Count; i++)
        {
            using var session = sessions[i];
            yield return session;
        }
    }

    private static string ProcessName(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.ProcessName;
        }
        catch (ArgumentException)
        {
            return "PID " + processId; // the app has already closed
        }
    }
}
