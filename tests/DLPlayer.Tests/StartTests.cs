/*
 * Checks start-up and shutdown of the out-of-browser app through the launcher: the first screen,
 * saved settings, a second instance, window placement, the update path, the in-browser install
 * page and the unhandled error report. Some tests reuse one Launch over several runs, so each run
 * sees what the last one saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class StartTests
{
    [Fact]
    public void OutOfBrowserStartShowsThePlaylistScreenAndClosingSaves()
    {
        using (var l = new Launch()) {
            // Closing input closes the window, so the output ends with the host's closed line, and
            // settings are saved with WindowWidth.
            var output = l.Run("screen");
            var screen = Launch.Screen(output);
            Assert.Contains("FileListPage", screen);
            Assert.Contains("Button #btnAdd \"Add\"\n", screen.Replace("\r", ""));
            Assert.Contains("[disabled]", Launch.Line(screen, "btnPlay"));
            Assert.EndsWith("[host] closed", output.Trim());
            Assert.Contains("WindowWidth", File.ReadAllText(Directory.GetFiles(Path.Combine(l.Dir, "data"), "__ApplicationSettings.xml", SearchOption.AllDirectories).Single()));
        }
    }

    [Fact]
    public void SecondInstanceMakesTheFirstSaveAndCloseThenShowsItsPlacement()
    {
        using (var l = new Launch()) {
            var mp4 = l.File("a.mp4", Media.Mp4());
            // Started by hand so its input stays open while a second instance runs.
            var first = l.Start();
            first.StandardInput.WriteLine("window 100 50 640 480");
            first.StandardInput.WriteLine("pick " + mp4);
            first.StandardInput.WriteLine("click btnAdd");
            // Reads lines until one starts with [dialog] or the output ends.
            for (string line = ""; line != null && !line.StartsWith("[dialog]"); line = first.StandardOutput.ReadLine()) { }
            // The rest of the output is read in the background so the first process can keep
            // writing while the second runs.
            var firstOutput = first.StandardOutput.ReadToEndAsync();
            Thread.Sleep(500);
            // The second instance must make the first save and exit, then show the first's
            // placement and list.
            var second = l.Run("wait 1000", "screen");
            Assert.True(first.WaitForExit(10000));
            Assert.Contains("[host] closed", firstOutput.Result);
            var screen = Launch.Screen(second);
            Assert.Contains("window 100,50 640x480", screen);
            Assert.Contains("0 | a.mp4", screen);
        }
    }

    [Fact]
    public void PlacementUnder200x150IsNeitherSavedNorRestoredAndTheDefaultMovesTheWindow()
    {
        using (var l = new Launch()) {
            // With nothing saved, the window is 800x600 at 560,240.
            Assert.Contains("window 560,240 800x600", Launch.Screen(l.Run()));
            // A width of 199, under 200, is not saved.
            l.Run("window 10 20 199 400");
            Assert.Contains("window 560,240 800x600", Launch.Screen(l.Run()));
            l.Run("window 10 20 300 200");
            Assert.Contains("window 10,20 300x200", Launch.Screen(l.Run()));
        }
    }

    [Fact]
    public void UpdateFromADifferentOriginShowsTheMessageAndCloses()
    {
        using (var l = new Launch()) {
            // A three-byte DLPlayer.dll beside the app is used as the source by file URI.
            var newer = l.File("DLPlayer.dll", new byte[] { 1, 2, 3 });
            var output = l.Run(new[] { "--source", new Uri(newer).ToString() }, "wait 500");
            Assert.Contains("[message] DLPlayer: Important update available. / Begin update right now.", output);
            Assert.Contains("[host] closed", output);
            // After the update message and close, the next start finds it up to date. A start with
            // ?sll=1 does no check.
            var next = l.Run(new[] { "--source", new Uri(newer).ToString() }, "wait 500");
            Assert.Contains("[host] update check: up to date", next);
            Assert.Contains("FileListPage", Launch.Screen(next));
            Assert.DoesNotContain("update check", l.Run(new[] { "--source", new Uri(newer).ToString(), "--query", "?sll=1" }, "wait 500"));
        }
    }

    static readonly string[] InBrowser = { "--browser", "--source", "http://player-portal.example/DLPlayer.xap",
        "--param", "Installed=http://player-portal.example/installed", "--param", "InstallSucceeded=http://player-portal.example/welcome",
        "--param", "InstallFailed=http://player-portal.example/failed" };

    [Fact]
    public void InstallPageInstallsAndTheNextStartGoesToInstalled()
    {
        using (var l = new Launch()) {
            // The install click navigates to InstallSucceeded.
            var output = l.Run(InBrowser, "click btnInstall");
            Assert.DoesNotContain("[disabled]", Launch.Line(Launch.Screen(output, 1), "btnInstall"));
            Assert.Contains("[navigate] http://player-portal.example/welcome", output);
            // Started again while installed, the page goes to the Installed URL, submits, and
            // shows Install off. A start after the uninstall does not navigate.
            output = l.Run(InBrowser, "uninstall");
            Assert.Contains("[navigate] http://player-portal.example/installed", output);
            Assert.Contains("[disabled]", Launch.Line(Launch.Screen(output), "btnInstall"));
            Assert.Contains("[page] submit", output);
            Assert.DoesNotContain("[navigate]", l.Run(InBrowser));
        }
    }

    [Fact]
    public void UnhandledErrorIsReportedAsOneScriptLineWithQuotesAndLineBreaksEscaped()
    {
        using (var l = new Launch()) {
            var output = l.Run(InBrowser, "throw say \"hi\"");
            // Double quotes become single quotes and line breaks become \n, so the report fits on
            // one script line ending in ");.
            var report = output.Split('\n').Single(line => line.StartsWith("[script] eval: throw new Error(\"Unhandled Error in Silverlight Application say 'hi'"));
            Assert.Contains("\\n", report);
            Assert.EndsWith("\");", report.TrimEnd('\r'));
        }
    }
}
