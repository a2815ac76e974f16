/*
 * Records for listing the voice audio devices that can be chosen and for a snapshot of one
 * device's runtime state.
 */
namespace Rennofen.WinUI.Services;

/// <summary>单个可选音频设备。</summary>
public sealed record VoiceAudioDeviceOption(string? Id, string Name, bool IsSystemDefault)
{
    /// <summary>
    /// Appends a fixed suffix only for the system default device.
    /// </summary>
    public string DisplayName => IsSystemDefault ? $"{Name}（系统默认）" : Name;
}

/// <summary>
/// 音频设备运行时状态快照。
/// </summary>
public sealed record VoiceAudioDeviceState(
    bool IsAvailable,
    string? DeviceId,
    string? DeviceName,
    double Volume,
    bool IsMuted,
    bool IsSystemDefault,
    string? ErrorMessage = null);
