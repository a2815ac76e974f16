/*
 * Lists, reads and changes Windows audio endpoints through NAudio's Core Audio API, for
 * microphones (capture) and outputs (render). The public methods only choose a data flow and
 * delegate. Listing goes through GetDevicesAsync, while reads, mute changes and volume changes all
 * go through RunDeviceOperationAsync with an operation delegate. Each call runs on the thread pool
 * and creates its own MMDeviceEnumerator, disposing it and every endpoint it opens, so no device
 * state is kept between calls. Failures come back as an empty list or an unavailable state;
 * cancellation observed before the work starts surfaces as a cancelled task.
 */
using NAudio.CoreAudioApi;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

public sealed class VoiceAudioDeviceService : IVoiceAudioDeviceService
{
    /// <summary>
    /// Upper bound of the percentage scale for volumes, and the volume reported for an unavailable
    /// device.
    /// </summary>
    private const double DefaultVolume = 100d;

    public Task<IReadOnlyList<VoiceAudioDeviceOption>> GetInputDevicesAsync(CancellationToken cancellationToken = default) =>
        GetDevicesAsync(DataFlow.Capture, "默认麦克风", cancellationToken);

    public Task<IReadOnlyList<VoiceAudioDeviceOption>> GetOutputDevicesAsync(CancellationToken cancellationToken = default) =>
        GetDevicesAsync(DataFlow.Render, "默认输出", cancellationToken);

    public Task<VoiceAudioDeviceState> GetDefaultInputDeviceAsync(CancellationToken cancellationToken = default) =>
        RunDeviceOperationAsync(DataFlow.Capture, null, ReadState, cancellationToken);

    public Task<VoiceAudioDeviceState> GetDefaultOutputDeviceAsync(CancellationToken cancellationToken = default) =>
        RunDeviceOperationAsync(DataFlow.Render, null, ReadState, cancellationToken);

    public Task<VoiceAudioDeviceState> GetInputDeviceAsync(string deviceId, CancellationToken cancellationToken = default) =>
        RunDeviceOperationAsync(DataFlow.Capture, deviceId, ReadState, cancellationToken);

    /// <summary>
    /// A null or whitespace id makes GetEndpoint fall back to the current default output endpoint.
    /// </summary>
    public Task<VoiceAudioDeviceState> GetOutputDeviceAsync(string? deviceId, CancellationToken cancellationToken = default) =>
        RunDeviceOperationAsync(DataFlow.Render, deviceId, ReadState, cancellationToken);

    public Task<VoiceAudioDeviceState> SetInputMutedAsync(string deviceId, bool muted, CancellationToken cancellationToken = default) =>
        SetMutedAsync(DataFlow.Capture, deviceId, muted, cancellationToken);

    public Task<VoiceAudioDeviceState> SetOutputMutedAsync(string? deviceId, bool muted, CancellationToken cancellationToken = default) =>
        SetMutedAsync(DataFlow.Render, deviceId, muted, cancellationToken);

    public Task<VoiceAudioDeviceState> SetInputVolumeAsync(string deviceId, double volume, CancellationToken cancellationToken = default) =>
        SetVolumeAsync(DataFlow.Capture, deviceId, volume, cancellationToken);

    public Task<VoiceAudioDeviceState> SetOutputVolumeAsync(string? deviceId, double volume, CancellationToken cancellationToken = default) =>
        SetVolumeAsync(DataFlow.Render, deviceId, volume, cancellationToken);

    private static Task<IReadOnlyList<VoiceAudioDeviceOption>> GetDevicesAsync(
        DataFlow dataFlow,
        string fallbackName,
        CancellationToken cancellationToken)
    {
        // The token is checked once before any device work; cancellation after that point is not
        // observed.
        return Task.Run<IReadOnlyList<VoiceAudioDeviceOption>>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                // This is looked up only to flag the default entry. With no default endpoint, the
                // empty id matches no listed device.
                using var defaultDevice = GetDefaultEndpoint(enumerator, dataFlow);
                var defaultId = defaultDevice?.ID ?? string.Empty;
                // Only active endpoints are listed, with the default first and the rest sorted by
                // name, ignoring case. Each endpoint is disposed once read.
                return enumerator.EnumerateAudioEndPoints(dataFlow, DeviceState.Active)
                    .Select(device =>
                    {
                        using (device)
                        {
                            return new VoiceAudioDeviceOption(
                                device.ID,
                                string.IsNullOrWhiteSpace(device.FriendlyName) ? fallbackName : device.FriendlyName,
                                string.Equals(device.ID, defaultId, StringComparison.Ordinal));
                        }
                    })
                    .OrderByDescending(device => device.IsSystemDefault)
                    .ThenBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
            catch
            {
                // Any failure while enumerating is reported as an empty list rather than an
                // exception.
                return Array.Empty<VoiceAudioDeviceOption>();
            }
        }, cancellationToken);
    }

    private static Task<VoiceAudioDeviceState> SetMutedAsync(
        DataFlow dataFlow,
        string? deviceId,
        bool muted,
        CancellationToken cancellationToken)
    {
        return RunDeviceOperationAsync(dataFlow, deviceId, device =>
        {
            // The mute is applied first and then read back, so the returned state shows what the
            // endpoint reports after the change.
            device.AudioEndpointVolume.Mute = muted;
            return ReadState(device);
        }, cancellationToken);
    }

    private static Task<VoiceAudioDeviceState> SetVolumeAsync(
        DataFlow dataFlow,
        string? deviceId,
        double volume,
        CancellationToken cancellationToken)
    {
        // Volumes are percentages. For example, 150 clamps to 100 and becomes the scalar 1.0, and
        // 37.5 becomes 0.375.
        var normalizedVolume = Math.Clamp(volume, 0, DefaultVolume);
        return RunDeviceOperationAsync(dataFlow, deviceId, device =>
        {
            device.AudioEndpointVolume.MasterVolumeLevelScalar = (float)(normalizedVolume / DefaultVolume);
            return ReadState(device);
        }, cancellationToken);
    }

    private static Task<VoiceAudioDeviceState> RunDeviceOperationAsync(
        DataFlow dataFlow,
        string? deviceId,
        Func<MMDevice, VoiceAudioDeviceState> operation,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                // A specific id that cannot be opened yields null here, so the result is the
                // not-detected state, not an exception message.
                using var device = GetEndpoint(enumerator, dataFlow, deviceId);
                if (device is null)
                    return Unavailable(dataFlow, dataFlow == DataFlow.Capture ? "未检测到麦克风" : "未检测到输出设备");

                // The operations build their state with IsSystemDefault false. It is replaced
                // below by comparing ids with the default endpoint, which is looked up after the
                // operation has run.
                var state = operation(device);
                using var defaultDevice = GetDefaultEndpoint(enumerator, dataFlow);
                return state with
                {
                    IsSystemDefault = string.Equals(device.ID, defaultDevice?.ID, StringComparison.Ordinal)
                };
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by the operation, becomes an unavailable state
                // carrying the exception message as its error.
                return Unavailable(dataFlow, ex.Message);
            }
        }, cancellationToken);
    }

    private static MMDevice? GetEndpoint(MMDeviceEnumerator enumerator, DataFlow dataFlow, string? deviceId)
    {
        // A non-blank id is opened directly with no fallback. If GetDevice throws, the result is
        // null rather than the default endpoint.
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            try
            {
                return enumerator.GetDevice(deviceId);
            }
            catch
            {
                return null;
            }
        }

        return GetDefaultEndpoint(enumerator, dataFlow);
    }

    private static MMDevice? GetDefaultEndpoint(MMDeviceEnumerator enumerator, DataFlow dataFlow)
    {
        // Roles are tried in this order, and the first role that returns an endpoint wins. A role
        // that throws is skipped, and null is returned only after all three fail.
        foreach (var role in new[] { Role.Communications, Role.Multimedia, Role.Console })
        {
            try
            {
                return enumerator.GetDefaultAudioEndpoint(dataFlow, role);
            }
            catch
            {
            }
        }

        return null;
    }

    private static VoiceAudioDeviceState ReadState(MMDevice device)
    {
        var volume = device.AudioEndpointVolume;
        // The 0–1 scalar becomes a rounded percentage, for example 0.456 gives 45.6, which rounds
        // to 46. The clamp below keeps the result within 0–100.
        var percentage = Math.Round(volume.MasterVolumeLevelScalar * 100);
        return new VoiceAudioDeviceState(
            true,
            device.ID,
            string.IsNullOrWhiteSpace(device.FriendlyName) ? "默认设备" : device.FriendlyName,
            Math.Clamp(percentage, 0, DefaultVolume),
            volume.Mute,
            false,
            null);
    }

    private static VoiceAudioDeviceState Unavailable(DataFlow dataFlow, string error)
    {
        var defaultName = dataFlow == DataFlow.Capture ? "未检测到麦克风" : "未检测到输出设备";
        // The state has the flag false, an empty id, the flow's not-detected label, a volume of
        // 100 and the given error text.
        return new VoiceAudioDeviceState(false, string.Empty, defaultName, DefaultVolume, false, false, error);
    }
}
