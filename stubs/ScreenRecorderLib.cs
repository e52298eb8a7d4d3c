// Stand-in for ScreenRecorderLib (Windows only, not served here): the members that VideoSession
// calls, recording through Debian's ffmpeg (x11grab of the monitor or the area, scaled to the
// output height, libx264 and AAC in MP4). Audio devices are not rebuilt: a requested system or
// microphone track is silence. Each stretch between a start or resume and a pause or stop is a
// segment; Stop joins them.
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace ScreenRecorderLib;

public sealed class RecorderOptions
{
    public SourceOptions? SourceOptions { get; set; }
    public OutputOptions? OutputOptions { get; set; }
    public AudioOptions? AudioOptions { get; set; }
    public VideoEncoderOptions? VideoEncoderOptions { get; set; }
}
public sealed class SourceOptions { public List<RecordingSourceBase> RecordingSources { get; set; } = new(); }
public abstract class RecordingSourceBase { }
public sealed class DisplayRecordingSource(string deviceName) : RecordingSourceBase { public string DeviceName { get; set; } = deviceName; }
public enum RecorderMode { Video }
public sealed class OutputOptions
{
    public RecorderMode RecorderMode { get; set; }
    public ScreenSize? OutputFrameSize { get; set; }
    public ScreenRect? SourceRect { get; set; }
}
public sealed class ScreenSize(int width, int height) { public int Width { get; } = width; public int Height { get; } = height; }
public sealed class ScreenRect(double left, double top, double width, double height)
{
    public double Left { get; } = left; public double Top { get; } = top; public double Width { get; } = width; public double Height { get; } = height;
}
public sealed class AudioOptions
{
    public bool IsAudioEnabled { get; set; }
    public bool IsOutputDeviceEnabled { get; set; }
    public bool IsInputDeviceEnabled { get; set; }
}
public interface IVideoEncoder { }
public sealed class H264VideoEncoder : IVideoEncoder { }
public sealed class VideoEncoderOptions
{
    public int Framerate { get; set; } = 30;
    public bool IsFixedFramerate { get; set; }
    public IVideoEncoder? Encoder { get; set; }
}
public sealed class RecordingCompleteEventArgs : EventArgs { }
public sealed class RecordingFailedEventArgs(string error) : EventArgs { public string Error { get; } = error; }

public sealed class Recorder : IDisposable
{
    readonly RecorderOptions options;
    readonly List<string> segments = new();
    readonly object gate = new();
    Process? ffmpeg;
    string path = "";
    bool ended;

    Recorder(RecorderOptions options) => this.options = options;
    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;
    public static Recorder CreateRecorder(RecorderOptions options) => new(options);

    public void Record(string path) { this.path = path; Segment(); }
    public void Pause() => EndSegment();
    public void Resume() => Segment();

    /// <summary>
    /// Returns at once; OnRecordingComplete or OnRecordingFailed follows once the file is written.
    /// </summary>
    public void Stop() => Task.Run(() =>
    {
        string? error;
        try
        {
            EndSegment();
            lock (gate) { if (ended) return; ended = true; }
            error = Join();
        }
        catch (Exception e) { error = e.Message; }
        if (error is null) OnRecordingComplete?.Invoke(this, new());
        else OnRecordingFailed?.Invoke(this, new(error));
    });

    void Segment()
    {
        var source = (DisplayRecordingSource)options.SourceOptions!.RecordingSources[0];
        var monitor = Screen.AllScreens.First(screen => screen.DeviceName == source.DeviceName).Bounds;
        var area = options.OutputOptions?.SourceRect is { } r ? new Rectangle(monitor.X + (int)r.Left, monitor.Y + (int)r.Top, (int)r.Width, (int)r.Height) : monitor;
        var height = options.OutputOptions?.OutputFrameSize?.Height ?? area.Height;
        var audio = options.AudioOptions is { IsAudioEnabled: true } a && (a.IsOutputDeviceEnabled || a.IsInputDeviceEnabled);
        var fps = options.VideoEncoderOptions?.Framerate ?? 30;
        var segment = Path.Combine(Path.GetTempPath(), "segment-" + Guid.NewGuid().ToString("N") + ".mp4");
        // Fragmented MP4, written out each second: when ffmpeg dies, what it had recorded can
        // still be joined for recovery.
        var arguments = $"-y -loglevel error -f x11grab -framerate {fps} -video_size {area.Width}x{area.Height} " +
            $"-i {Environment.GetEnvironmentVariable("DISPLAY")}+{area.X},{area.Y} " + (audio ? "-f lavfi -i anullsrc=r=48000:cl=stereo -c:a aac " : "") +
            $"-vf scale=-2:{height} -c:v libx264 -preset veryfast -tune zerolatency -pix_fmt yuv420p -g {fps} -flush_packets 1 -movflags +frag_keyframe+empty_moov \"{segment}\"";
        var process = new Process { StartInfo = new ProcessStartInfo("ffmpeg", arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true }, EnableRaisingEvents = true };
        var errors = new StringBuilder();
        process.ErrorDataReceived += (_, e) => { lock (errors) errors.AppendLine(e.Data); };
        // An ffmpeg that ends while it is still the one recording has failed, and fails the
        // recording.
        process.Exited += (_, _) =>
        {
            lock (gate) { if (ffmpeg != process || ended) return; ffmpeg = null; ended = true; }
            using (process) process.WaitForExit();
            Join();
            lock (errors) OnRecordingFailed?.Invoke(this, new("ffmpeg: " + errors.ToString().Trim()));
        };
        lock (gate) { ffmpeg = process; segments.Add(segment); }
        // An ffmpeg that cannot start fails Record or Resume, and leaves no segment running.
        try { process.Start(); }
        catch { lock (gate) ffmpeg = null; process.Dispose(); throw; }
        process.BeginErrorReadLine();
    }

    void EndSegment()
    {
        Process? process;
        lock (gate) { process = ffmpeg; ffmpeg = null; }
        if (process is null) return;
        try { process.StandardInput.Write('q'); process.StandardInput.Close(); } catch (IOException) { }
        if (!process.WaitForExit(15000)) process.Kill();
        process.WaitForExit();
        process.Dispose();
    }

    /// <summary>
    /// Joins the segments into the output file; the error text, or null.
    /// </summary>
    string? Join()
    {
        var parts = segments.Where(File.Exists).ToArray();
        if (parts.Length == 0) return "ffmpeg: no video was recorded";
        var list = Path.GetTempFileName();
        try
        {
            File.WriteAllLines(list, parts.Select(part => $"file '{part}'"));
            using var join = Process.Start(new ProcessStartInfo("ffmpeg", $"-y -loglevel error -f concat -safe 0 -i \"{list}\" -c copy -movflags +faststart \"{path}\"") { UseShellExecute = false, RedirectStandardError = true })!;
            var error = join.StandardError.ReadToEnd();
            join.WaitForExit();
            foreach (var part in parts) File.Delete(part);
            return join.ExitCode == 0 ? null : "ffmpeg: " + error.Trim();
        }
        catch (Exception e) { return "ffmpeg: " + e.Message; }
        finally { File.Delete(list); }
    }

    public void Dispose()
    {
        Process? process;
        lock (gate) { ended = true; process = ffmpeg; ffmpeg = null; }
        if (process is { HasExited: false }) process.Kill();
        process?.WaitForExit();
        process?.Dispose();
        foreach (var part in segments.Where(File.Exists)) File.Delete(part);
    }
}
