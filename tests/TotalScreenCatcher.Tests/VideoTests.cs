using System.Globalization;

namespace TotalScreenCatcher.Tests;

public class VideoTests
{
    [Fact]
    public async Task RecordsTheAreaAsH264AndAacWithoutThePause()
    {
        var output = Path.Combine(Ui.Folder, "video.mp4");
        Directory.CreateDirectory(Ui.Folder);
        var session = new VideoSession();
        session.Start(VideoSession.Options(Screen.PrimaryScreen.DeviceName, new Rectangle(0, 0, 640, 360), 720, true, false));
        await Task.Delay(1500);
        session.TogglePause();
        await Task.Delay(2000);
        session.TogglePause();
        await Task.Delay(1500);
        await session.StopAsync();
        session.Save(output);
        session.Dispose();
        Assert.False(File.Exists(session.FilePath));
        var probe = Ui.Shell("ffprobe", $"-v error -show_entries stream=codec_name,width,height:format=duration -of csv=p=0 \"{output}\"").Split('\n');
        Assert.Contains("h264,1280,720", probe);
        Assert.Contains("aac", probe);
        Assert.InRange(double.Parse(probe.Last(line => line.Length > 0), CultureInfo.InvariantCulture), 2.5, 4.2);
    }

    [Fact]
    public async Task AFailingRecorderFailsTheRecordingAndLeavesWhatItHadForRecovery()
    {
        var session = new VideoSession();
        session.Start(VideoSession.Options(Screen.PrimaryScreen.DeviceName, null, 720, false, false));
        await Task.Delay(2000);
        Ui.Shell("pkill", "-KILL -f x11grab");
        await Assert.ThrowsAsync<IOException>(() => session.Completion);
        session.PreserveForRecovery();
        session.Dispose();
        Assert.Contains("h264", Ui.Shell("ffprobe", $"-v error -show_entries stream=codec_name -of csv=p=0 \"{session.FilePath}\""));
        File.Delete(session.FilePath);
    }
}
