/*
 * Drives the out-of-browser player through the launcher and checks what the screen dumps, the
 * messages and the saved files show for list playback, resume positions, speed, picture margins,
 * volume, settings dialogs and start arguments. Several tests call Run more than once on one
 * Launch. Settings and Playlist.xml stay in its folder between runs, so a later run sees what the
 * earlier run saved.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class PlayingTests
{
    [Fact]
    public void PlayingFromTheListSavesPositionsAsTheListSays()
    {
        using (var l = new Launch()) {
            var a = l.File("a.mp4", Media.Mp4());
            var b = l.File("b.mp4", Media.Mp4());
            // Plays all and returns, then plays b alone and returns. There are ten dumps: 6
            // follows btnPlayAll, 4 the first return, 3 the select, 2 the single play and 0 the
            // last return.
            var output = l.Run("pick " + a + " " + b, "click btnAdd", "click btnPlayAll", "wait 1200", "click ReturnElement",
                "select 1", "click btnPlay", "wait 1200", "click ReturnElement");
            Assert.Contains("[Playing a.mp4", Launch.Screen(output, 6));
            Assert.Contains("PlaylistControlContainer\n", Launch.Screen(output, 6).Replace("\r", ""));
            Assert.DoesNotContain("[disabled]", Launch.Line(Launch.Screen(output, 4), "btnPlayAllResume"));
            // b has no saved position yet when it is selected, so its resume button is off. After
            // playing it for 1.2 s, the button turns on.
            Assert.Contains("[disabled]", Launch.Line(Launch.Screen(output, 3), "btnPlayResume"));
            Assert.Contains("PlaylistControlContainer [collapsed]", Launch.Screen(output, 2));
            Assert.DoesNotContain("[disabled]", Launch.Line(Launch.Screen(output), "btnPlayResume"));
            var xml = File.ReadAllText(l.PlaylistXml);
            Assert.Contains("Index=\"0\"", xml);
            // Index="0" records the play-all position. b's Position starts with 1, about one
            // second in.
            Assert.Contains("<PlaylistItem Title=\"b.mp4\" MediaSource=\"file://" + b + "\" Position=\"1", xml);

            // Eight dumps: 5 is b resumed at one second and 4 follows its end, which clears that
            // position. 3 is play-all resumed at a, 2 is b from zero, 1 the list after the last
            // end, and 0 a fresh play-all.
            output = l.Run("select 1", "click btnPlayResume", "end", "click btnPlayAllResume", "end", "end", "click btnPlayAll");
            Assert.Contains("[Playing b.mp4 ProgressiveDownload at 00:00:01", Launch.Screen(output, 5));
            Assert.Contains("[disabled]", Launch.Line(Launch.Screen(output, 4), "btnPlayResume"));
            Assert.Contains("[Playing a.mp4 ProgressiveDownload at 00:00:01", Launch.Screen(output, 3));
            Assert.Contains("[Playing b.mp4 ProgressiveDownload at 00:00:00", Launch.Screen(output, 2));
            Assert.Contains("FileListPage", Launch.Screen(output, 1));
            Assert.Contains("[Playing a.mp4", Launch.Screen(output));
        }
    }

    [Fact]
    public void PlaySpeedStepsByATenthInsideTheFeaturesRange()
    {
        using (var l = new Launch()) {
            // Eleven speed-up clicks then sixteen speed-down clicks. With the drop and play
            // commands, that gives thirty dumps, and screen 26 follows the first click up.
            var commands = new[] { "drop " + l.File("a.mp4", Media.Mp4()), "click btnPlay" }
                .Concat(Enumerable.Repeat("click PlaySpeedUpBtn", 11)).Concat(Enumerable.Repeat("click PlaySpeedDnBtn", 16)).ToArray();
            var output = l.Run(commands);
            Assert.Contains("\"x 1.1\"", Launch.Line(Launch.Screen(output, 26), "PlaySpeedTB"));
            // The tenth click up reaches 2.0 (screen 17). The eleventh click (screen 16) stays at
            // 2.0.
            Assert.Contains("\"x 2.0\"", Launch.Line(Launch.Screen(output, 17), "PlaySpeedTB"));
            Assert.Contains("rate 2,", Launch.Screen(output, 16));
            Assert.Contains("\"x 2.0\"", Launch.Line(Launch.Screen(output, 16), "PlaySpeedTB"));
            // Starting from 2.0, fifteen tenths down reach 0.5, and the sixteenth click keeps it
            // there. The range is therefore 0.5 to 2.0.
            Assert.Contains("\"x 0.5\"", Launch.Line(Launch.Screen(output), "PlaySpeedTB"));
            Assert.Contains("rate 0.5,", Launch.Screen(output));
        }
    }

    [Fact]
    public void DvdSizedPictureIsLetterboxedTo16By9()
    {
        using (var l = new Launch()) {
            var output = l.Run("drop " + l.File("a.mp4", Media.Mp4(720, 480)), "click btnPlay", "window 0 0 1200 500", "click ReturnElement",
                "drop " + l.File("b.mp4", Media.Mp4(640, 480)), "select 1", "click btnPlay");
            // In the default 800x600 window, a 16:9 picture is 800x450, leaving 75 above and
            // below. At 1200x500 it is 888.9 wide, leaving 155.6 on each side. The 640x480 file
            // gets no margin.
            Assert.Contains("margin 0,75,0,75", Launch.Screen(output, 5));
            Assert.Contains("margin 155.6,0,155.6,0", Launch.Screen(output, 4));
            Assert.Contains("margin 0,0,0,0", Launch.Screen(output));
        }
    }

    [Fact]
    public void VolumeAndMuteAreSavedAndRestored()
    {
        using (var l = new Launch()) {
            var a = l.File("a.mp4", Media.Mp4());
            // The 0.9 set while muted is expected not to be kept. The next run restores 0.3 muted.
            l.Run("drop " + a, "click btnPlay", "volume 0.3", "mute on", "volume 0.9");
            Assert.Contains("volume 0.3 muted]", Launch.Screen(l.Run("click btnPlay")));
        }
    }

    [Fact]
    public void MissingAndUnsupportedFilesGiveTheirMessages()
    {
        using (var l = new Launch()) {
            var a = l.File("a.mp4", Media.Mp4());
            var b = l.File("b.mp4", Media.Mp4());
            l.Run("pick " + a + " " + b, "click btnAdd");
            File.Delete(a);
            File.WriteAllText(b, "text");
            // a is deleted and b holds plain text, so each single play gives its own message.
            // Play-all gives the combined message and stays on the list.
            var output = l.Run("select 0", "click btnPlay", "select 1", "click btnPlay", "click btnPlayAll");
            Assert.Contains("[message] DLPlayer: Not exist file.", output);
            Assert.Contains("[message] DLPlayer: Not supported file.", output);
            Assert.Contains("[message] DLPlayer: Not exist or not supported file.", output);
            Assert.Contains("FileListPage", Launch.Screen(output));
        }
    }

    [Fact]
    public void SettingsDialogDecidesFullScreenAndShiftReversesIt()
    {
        using (var l = new Launch()) {
            var a = l.File("a.mp4", Media.Mp4());
            var output = l.Run("drop " + a, "click btnSettings", "click cbPlayerFullScreen", "click OKButton", "click btnPlay");
            Assert.Contains("dialog CWSettings \"Settings\"", Launch.Screen(output, 3));
            Assert.Contains("[host] full screen: on", output);
            // Holding shift reverses the saved full-screen choice.
            output = l.Run("shift on", "click btnPlay");
            Assert.DoesNotContain("full screen", output);
            // Cancel discards the second toggle, so the box still shows the state that OK saved.
            output = l.Run("click btnSettings", "click cbPlayerFullScreen", "click CancelButton", "click btnSettings");
            Assert.Contains("[x]", Launch.Line(Launch.Screen(output), "cbPlayerFullScreen"));
        }
    }

    [Fact]
    public void WmvIsRenamedOnAddingWhenTheSettingSaysSo()
    {
        using (var l = new Launch()) {
            var drm = l.File("drm.wmv", Media.Asf(Media.DrmHeader("http://player-portal.example/license")));
            // With cbRenameWmv set, a dropped .wmv is renamed to .wswmv both in the list and on
            // disk.
            var output = l.Run("click btnSettings", "click cbRenameWmv", "click OKButton", "drop " + drm);
            Assert.Contains("0 | drm.wswmv | " + Path.ChangeExtension(drm, ".wswmv"), Launch.Screen(output));
            Assert.True(File.Exists(Path.ChangeExtension(drm, ".wswmv")));
        }
    }

    [Fact]
    public void LauncherStartPlaysTheFileAndADropReplacesIt()
    {
        using (var l = new Launch()) {
            var a = l.File("a.mp4", Media.Mp4());
            // The escaped filepath query starts playing a at once and skips the update check. A
            // later media drop replaces it, and a text file is refused.
            var output = l.Run(new[] { "--query", "?filepath=" + Uri.EscapeDataString(a) }, "drop " + l.File("b.mp4", Media.Mp4()),
                "drop " + l.File("notes.txt", new byte[] { 65 }), "click ReturnElement");
            Assert.DoesNotContain("update check", output);
            Assert.Contains("[Playing a.mp4", Launch.Screen(output, 3));
            Assert.Contains("[Playing b.mp4", Launch.Screen(output, 2));
            Assert.Contains("[message] DLPlayer: Not supported file.", output);
            // Returning after a filepath start is expected to show the player settings dialog.
            Assert.Contains("dialog CWPlayerSettings \"Player settings\"", Launch.Screen(output));

            output = l.Run(new[] { "--query", "?sll=1" }, "click btnSettings");
            Assert.Contains("dialog CWPlayerSettings", Launch.Screen(output));
        }
    }
}
