// Stand-in for ScreenRecorderLib (a native Windows screen recorder), which NuGet does not serve
// on this build machine. It holds only the members that Talvovio's RecordingSession calls and
// records nothing: it moves through the recorder states and raises the same events, so the
// session's own flow runs. Every build uses it, on Windows too, until the project reference to it
// in src/Talvovio.csproj is swapped for the real ScreenRecorderLib package.
namespace ScreenRecorderLib;

public enum RecorderStatus { Idle, Recording, Paused, Finishing }
public enum RecorderMode { Video }
public enum StretchMode { Uniform, UniformToFill, Fill }
public enum Anchor { TopLeft, TopRight, BottomLeft, BottomRight }
public enum AudioBitrate { bitrate_192kbps }
public enum AudioChannels { Stereo }
public enum H264BitrateControlMode { Quality }
public enum H264Profile { H264ProfileHigh }
public enum MouseDetectionMode { Hook }

public sealed record ScreenSize(int Width, int Height);
public sealed record ScreenRect(int Left, int Top, int Width, int Height);

public sealed class RecordingStatusEventArgs(RecorderStatus status) : EventArgs
{
    public RecorderStatus Status { get; } = status;
}

public sealed class RecordingFailedEventArgs(string error) : EventArgs
{
    public string Error { get; } = error;
}

public sealed class Recorder : IDisposable
{
    public RecorderStatus Status { get; private set; } = RecorderStatus.Idle;

    public event EventHandler<RecordingStatusEventArgs>? OnStatusChanged;
    public event EventHandler? OnRecordingComplete;
#pragma warning disable CS0067 // the stand-in never fails
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;
#pragma warning restore CS0067

    public static Recorder CreateRecorder(RecorderOptions options) => new();

    public static List<AudioDevice> GetSystemAudioCaptureDevices() => [];
    public static List<AudioDevice> GetSystemAudioLoopbackDevices() => [];

    public void Record(string path) => SetStatus(RecorderStatus.Recording);

    public void Pause()
    {
        if (Status == RecorderStatus.Recording) SetStatus(RecorderStatus.Paused);
    }

    public void Resume()
    {
        if (Status == RecorderStatus.Paused) SetStatus(RecorderStatus.Recording);
    }

    public void Stop()
    {
        if (Status is RecorderStatus.Idle or RecorderStatus.Finishing) return;
        SetStatus(RecorderStatus.Finishing);
        OnRecordingComplete?.Invoke(this, EventArgs.Empty);
        SetStatus(RecorderStatus.Idle);
    }

    public DynamicOptionsBuilder GetDynamicOptionsBuilder() => new();

    public void Dispose() => Status = RecorderStatus.Idle;

    private void SetStatus(RecorderStatus status)
    {
        Status = status;
        OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(status));
    }
}

/// <summary>Changes to overlays and sources while recording; the stand-in has no frames to apply them to.</summary>
public sealed class DynamicOptionsBuilder
{
    public DynamicOptionsBuilder SetUpdatedOverlay(RecordingOverlayBase overlay) => this;
    public DynamicOptionsBuilder SetUpdatedRecordingSource(RecordingSourceBase source) => this;
    public void Apply() { }
}

public sealed class RecorderOptions
{
    public SourceOptions? SourceOptions { get; set; }
    public OutputOptions? OutputOptions { get; set; }
    public AudioOptions? AudioOptions { get; set; }
    public VideoEncoderOptions? VideoEncoderOptions { get; set; }
    public MouseOptions? MouseOptions { get; set; }
    public OverLayOptions? OverlayOptions { get; set; }
}

public sealed class SourceOptions
{
    public List<RecordingSourceBase> RecordingSources { get; set; } = [];
}

public abstract class RecordingSourceBase
{
    public bool IsCursorCaptureEnabled { get; set; }
}

public sealed class DisplayRecordingSource(string? deviceName) : RecordingSourceBase
{
    public string? DeviceName { get; set; } = deviceName;
    public ScreenRect? SourceRect { get; set; }
}

public sealed class WindowRecordingSource : RecordingSourceBase
{
    public WindowRecordingSource(nint handle) { }
    public bool IsBorderRequired { get; set; }
}

public sealed class OutputOptions
{
    public RecorderMode RecorderMode { get; set; }
    public StretchMode Stretch { get; set; }
    public ScreenSize? OutputFrameSize { get; set; }
}

public abstract class AudioSourceBase
{
}

public sealed class AudioDevice : AudioSourceBase
{
    public string DeviceName { get; init; } = "";
    public string FriendlyName { get; init; } = "";
    public bool IsDefaultDevice { get; init; }
}

public sealed class AudioOptions
{
    public bool IsAudioEnabled { get; set; }
    public List<AudioSourceBase> AudioSources { get; set; } = [];
    public AudioBitrate Bitrate { get; set; }
    public AudioChannels Channels { get; set; }
}

public sealed class H264VideoEncoder
{
    public H264BitrateControlMode BitrateMode { get; set; }
    public H264Profile EncoderProfile { get; set; }
}

public sealed class VideoEncoderOptions
{
    public H264VideoEncoder? Encoder { get; set; }
    public int Quality { get; set; }
    public int Framerate { get; set; }
    public bool IsFixedFramerate { get; set; }
    public bool IsHardwareEncodingEnabled { get; set; }
    public bool IsMp4FastStartEnabled { get; set; }
    public bool IsFragmentedMp4Enabled { get; set; }
}

public sealed class MouseOptions
{
    public bool IsMousePointerEnabled { get; set; }
    public bool IsMouseClicksDetected { get; set; }
    public string? MouseLeftClickDetectionColor { get; set; }
    public string? MouseRightClickDetectionColor { get; set; }
    public int MouseClickDetectionRadius { get; set; }
    public int MouseClickDetectionDuration { get; set; }
    public MouseDetectionMode MouseClickDetectionMode { get; set; }
}

public sealed class OverLayOptions
{
    public List<RecordingOverlayBase> Overlays { get; set; } = [];
}

public abstract class RecordingOverlayBase
{
    public Anchor AnchorPoint { get; set; }
    public ScreenSize? Offset { get; set; }
    public ScreenSize? Size { get; set; }
    public StretchMode Stretch { get; set; }
}

public sealed class VideoCaptureOverlay : RecordingOverlayBase
{
    public VideoCaptureOverlay(string deviceName) { }
}

public sealed class ImageOverlay : RecordingOverlayBase
{
    public Stream? SourceStream { get; set; }
}
