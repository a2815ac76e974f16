// Stand-in for the NAudio.CoreAudioApi members that VoiceAudioDeviceService calls; the real ones
// wrap Windows' Core Audio COM API. Compiled into the test project only; the app uses the real
// NAudio.Wasapi package. It offers one microphone (capture) and one speaker (render) endpoint,
// both active and default, whose volume and mute are kept in memory for the life of the process.
namespace NAudio.CoreAudioApi;

public enum DataFlow
{
    Render,
    Capture
}

public enum Role
{
    Console,
    Multimedia,
    Communications
}

public enum DeviceState
{
    Active = 1
}

public sealed class AudioEndpointVolume
{
    public float MasterVolumeLevelScalar { get; set; } = 1f;

    public bool Mute { get; set; }
}

public sealed class MMDevice : IDisposable
{
    internal MMDevice(string id, string friendlyName, DataFlow dataFlow)
    {
        ID = id;
        FriendlyName = friendlyName;
        DataFlow = dataFlow;
    }

    public string ID { get; }

    public string FriendlyName { get; }

    public AudioEndpointVolume AudioEndpointVolume { get; } = new();

    internal DataFlow DataFlow { get; }

    public void Dispose()
    {
    }
}

public sealed class MMDeviceEnumerator : IDisposable
{
    private static readonly MMDevice[] Devices =
    [
        new("{0.0.1.00000000}.{stub-microphone}", "Stand-in Microphone", DataFlow.Capture),
        new("{0.0.0.00000000}.{stub-speakers}", "Stand-in Speakers", DataFlow.Render)
    ];

    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) =>
        Devices.Where(device => device.DataFlow == dataFlow);

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
        Devices.First(device => device.DataFlow == dataFlow);

    public MMDevice GetDevice(string id) =>
        Devices.FirstOrDefault(device => device.ID == id) ?? throw new ArgumentException("Element not found.", nameof(id));

    public void Dispose()
    {
    }
}
