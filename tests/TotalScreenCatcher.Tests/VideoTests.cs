/*
 * Drives the video recorder window through its buttons and checks the results with ffprobe. One
 * test records, pauses, resumes and saves, then probes size, codecs and length. The other hides
 * ffmpeg from PATH or kills it to make start, recording and finish fail.
 */
using System.Diagnostics;
using System.Globalization;

namespace TotalScreenCatcher.Tests;

public class VideoTests
{
    /// <summary>
    /// Single throws unless exactly one recorder window is open.
    /// </summary>
    static VideoForm Open(MainForm main)
    {
        Ui.Trial();
        main.Show();
        Ui.Find<Button>(main, "Abrir grabador  →").PerformClick();
        return Application.OpenForms.OfType<VideoForm>().Single();
    }

    /// <summary>
    /// Ends the ffmpeg that this test process started, by its id.
    /// </summary>
    static void EndOwnFfmpeg()
    {
        var own = Process.GetCurrentProcess().Id.ToString();
        foreach (var folder in Directory.GetDirectories("/proc").Where(folder => int.TryParse(Path.GetFileName(folder), out _)))
        {
            // A process can exit between listing and reading its stat, giving an IOException that
            // is skipped.
            try
            {
                // pid (comm) state ppid …
                var stat = File.ReadAllText(Path.Combine(folder, "stat"));
                // The name sits in parentheses and may hold spaces or ')', so fields are read
                // after the last ')'. Skipping ') ' leaves 'state ppid …', so index 1 is the
                // parent id: '…) S 4321 …' gives 4321.
                if (stat.Contains(" (ffmpeg) ") && stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] == own) Process.GetProcessById(int.Parse(stat.Split(' ')[0])).Kill();
            }
            catch (IOException) { }
        }
    }

    [Fact]
    public void RecordsAtTheChosenHeightWithAudioLeavesOutThePauseAndSaves() => Ui.Run(() =>
    {
        using var main = new MainForm();
        var video = Open(main);
        // Index 0 is chosen, and the probe below expects 1280x720 from it.
        Ui.Find<ComboBox>(video, "1080p · más detalle").SelectedIndex = 0;
        Ui.Find<CheckBox>(video, "Audio del equipo").Checked = true;
        var pause = Ui.Find<Button>(video, "Pausar");
        Ui.Find<Button>(video, "● Iniciar grabación").PerformClick();
        Assert.True(Ui.Pump(() => pause.Enabled));
        // The condition never holds, so this only pumps for the given time. That is 2 recorded, 3
        // paused and 2 recorded, about 4 seconds of video, hence the 3 to 5.5 range.
        Ui.Pump(() => false, 2);
        pause.PerformClick();
        Ui.Pump(() => false, 3);
        pause.PerformClick();
        Ui.Pump(() => false, 2);
        var output = Path.Combine(Ui.Folder, "video.mp4");
        using var answer = Ui.Answer(dialog => Ui.SaveAs(dialog, output));
        Ui.Find<Button>(video, "■ Detener y guardar").PerformClick();
        Assert.True(Ui.Pump(() => Ui.All(video).Any(c => c.Text == "Vídeo guardado.")));
        var probe = Ui.Shell("ffprobe", $"-v error -show_entries stream=codec_name,width,height:format=duration -of csv=p=0 \"{output}\"").Split('\n');
        Assert.Contains("h264,1280,720", probe);
        Assert.Contains("aac", probe);
        // The last non-empty line is taken as the duration and parsed with the invariant culture.
        Assert.InRange(double.Parse(probe.Last(line => line.Length > 0), CultureInfo.InvariantCulture), 3, 5.5);
    });

    [Fact]
    public void FailuresShowTheirMessageOfferWhatWasRecordedAndLeaveNoWork() => Ui.Run(() =>
    {
        using var main = new MainForm();
        var video = Open(main);
        var start = Ui.Find<Button>(video, "● Iniciar grabación");
        var stop = Ui.Find<Button>(video, "■ Detener y guardar");
        var messages = new List<string>();
        // Every message box is logged and answered Yes, which for the keep question keeps the
        // temporary file.
        using var answer = Ui.Answer(box => { messages.Add(Ui.Message(box)); box.DialogResult = DialogResult.Yes; });
        var path = Environment.GetEnvironmentVariable("PATH");
        void WithoutFfmpeg(Button button, Func<bool> done)
        {
            // Hides ffmpeg for one click only; finally restores PATH even if the wait fails.
            Environment.SetEnvironmentVariable("PATH", Path.GetTempPath());
            try { button.PerformClick(); Assert.True(Ui.Pump(done)); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
        WithoutFfmpeg(start, () => messages.Count == 1);
        Assert.Equal(("No se pudo iniciar la grabación.", false), (messages[0], video.HasWork));

        start.PerformClick();
        Assert.True(Ui.Pump(() => stop.Enabled));
        Ui.Pump(() => false, 2);
        EndOwnFfmpeg();
        Assert.True(Ui.Pump(() => messages.Count == 2 && !video.HasWork));
        Assert.StartsWith("Conservar temporal para recuperación?\n", messages[1]);
        // The message's second line is the kept file's path.
        var kept = messages[1].Split('\n')[1];
        Assert.Contains("h264", Ui.Shell("ffprobe", $"-v error -show_entries stream=codec_name -of csv=p=0 \"{kept}\""));
        File.Delete(kept);

        start.PerformClick();
        Assert.True(Ui.Pump(() => stop.Enabled));
        Ui.Pump(() => false, 1);
        WithoutFfmpeg(stop, () => !video.HasWork);
        Assert.Contains(Ui.All(video), c => c.Text == "No se pudo finalizar el vídeo.");
    });
}
