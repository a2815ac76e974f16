/*
 * Declares async queries and controls for input and output audio devices. A caller can list the
 * options, look up the default device or a device by id, and set mute or volume. Every lookup and
 * every setter returns a VoiceAudioDeviceState, so a caller can update its view from the result of
 * a change without a second lookup. Input and output have matching methods.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Rennofen.WinUI.Services;

public interface IVoiceAudioDeviceService
{
    Task<IReadOnlyList<VoiceAudioDeviceOption>> GetInputDevicesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<VoiceAudioDeviceOption>> GetOutputDevicesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The default lookups take no id, unlike the id-based lookups below.
    /// </summary>
    Task<VoiceAudioDeviceState> GetDefaultInputDeviceAsync(CancellationToken cancellationToken = default);
    Task<VoiceAudioDeviceState> GetDefaultOutputDeviceAsync(CancellationToken cancellationToken = default);
    Task<VoiceAudioDeviceState> GetInputDeviceAsync(string deviceId, CancellationToken cancellationToken = default);
    Task<VoiceAudioDeviceState> GetOutputDeviceAsync(string deviceId, CancellationToken cancellationToken = default);
    Task<VoiceAudioDeviceState> SetInputMutedAsync(string deviceId, bool muted, CancellationToken cancellationToken = default);
    Task<VoiceAudioDeviceState> SetOutputMutedAsync(string deviceId, bool muted, CancellationToken cancellationToken = default);
    Task<VoiceAudioDeviceState> SetInputVolumeAsync(string deviceId, double volume, CancellationToken cancellationToken = default);
    Task<VoiceAudioDeviceState> SetOutputVolumeAsync(string deviceId, double volume, CancellationToken cancellationToken = default);
}
