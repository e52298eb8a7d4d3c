using System.Diagnostics;
using ScreenRecorderLib;

namespace TotalScreenCatcher;

/// <summary>
/// One recording through ScreenRecorderLib into a temporary MP4, deleted on Dispose unless kept
/// for recovery.
/// </summary>
internal sealed class VideoSession : IDisposable
{
    readonly TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    Recorder? recorder;
    bool preserve;
    public string FilePath { get; } = Path.Combine(Path.GetTempPath(), "TotalScreenCatcher-" + Guid.NewGuid().ToString("N") + ".mp4");
    /// <summary>
    /// Recorded time; it stops while paused.
    /// </summary>
    public Stopwatch Duration { get; } = new();
    public bool IsPaused { get; private set; }
    /// <summary>
    /// Ends when the recorder completes and faults when it fails.
    /// </summary>
    public Task Completion => completion.Task;

    /// <summary>
    /// That monitor, or the area within it, at the output height (width kept in proportion), with
    /// the chosen audio sources; MP4 with H.264 and AAC at 30 FPS.
    /// </summary>
    public static RecorderOptions Options(string deviceName, Rectangle? crop, int height, bool systemAudio, bool microphone)
    {
        var area = crop ?? Screen.AllScreens.First(screen => screen.DeviceName == deviceName).Bounds;
        return new RecorderOptions
        {
            SourceOptions = new SourceOptions { RecordingSources = { new DisplayRecordingSource(deviceName) } },
            OutputOptions = new OutputOptions
            {
                RecorderMode = RecorderMode.Video, OutputFrameSize = new ScreenSize((int)Math.Round(area.Width * (double)height / area.Height / 2) * 2, height),
                SourceRect = crop is { } c ? new ScreenRect(c.X, c.Y, c.Width, c.Height) : null
            },
            AudioOptions = new AudioOptions { IsAudioEnabled = systemAudio || microphone, IsOutputDeviceEnabled = systemAudio, IsInputDeviceEnabled = microphone },
            VideoEncoderOptions = new VideoEncoderOptions { Framerate = 30, IsFixedFramerate = true, Encoder = new H264VideoEncoder() }
        };
    }

    public void Start(RecorderOptions options)
    {
        recorder = Recorder.CreateRecorder(options);
        recorder.OnRecordingComplete += (_, _) => completion.TrySetResult(true);
        recorder.OnRecordingFailed += (_, e) => completion.TrySetException(new IOException(e.Error));
        recorder.Record(FilePath);
        Duration.Start();
    }

    public void TogglePause()
    {
        if (IsPaused) { recorder!.Resume(); Duration.Start(); }
        else { recorder!.Pause(); Duration.Stop(); }
        IsPaused = !IsPaused;
    }

    public async Task StopAsync()
    {
        Duration.Stop();
        recorder!.Stop();
        await Completion;
    }

    /// <summary>
    /// Copies the finished file; IOException and UnauthorizedAccessException reach the caller as
    /// they are.
    /// </summary>
    public void Save(string path) => File.Copy(FilePath, path, true);

    public void PreserveForRecovery() => preserve = true;

    public void Dispose()
    {
        recorder?.Dispose();
        recorder = null;
        if (!preserve && File.Exists(FilePath)) File.Delete(FilePath);
    }
}
