/*
 * Runs the launcher in browser mode with an example page, passes init parameters as --param pairs,
 * and checks the script calls, screen dumps and failure reports that come out of the embedded
 * player. Each test builds its arguments with Page and types commands through Launch. It then
 * reads screens counted from the end of the output: the last screen is 0 and the one before it is
 * 1.
 */
using System;
using System.Linq;
using Xunit;

public class ExampleTests
{
    /// <summary>
    /// Puts the example page arguments before one --param pair per init parameter. The token MP4
    /// inside a parameter becomes the file URI of a 26-hour MP4 in the test folder. The lambda
    /// writes that file again for every parameter, whether or not the parameter contains MP4.
    /// </summary>
    static string[] Page(Launch l, params string[] initParams)
    {
        return new[] { "--browser", "--example", "--source", "http://player-portal.example/Example.xap" }
            .Concat(initParams.SelectMany(p => new[] { "--param", p.Replace("MP4", new Uri(l.File("a.mp4", Media.Mp4(seconds: 26 * 3600))).ToString()) })).ToArray();
    }

    [Fact]
    public void EmbeddedPlayerSendsBeaconsAndPausesOnEnd()
    {
        using (var l = new Launch()) {
            // The second PlayElement click is expected to pause playback. That pause gives the
            // single early movieStop; the end command gives the last one.
            var output = l.Run(Page(l, "media=MP4", "BeaconInterval=1", "PauseOnEnd=true", "MediaTitle=Hello"), "wait 1500", "click PlayElement", "click PlayElement", "wait 1200", "end");
            var lines = output.Split('\n');
            Assert.Contains("TextBlock #MediaTitleTextBlock \"Hello\"", Launch.Screen(output));
            // The prefix 0:00:0 matches only positions under ten seconds. With BeaconInterval=1,
            // at least three beacons must fall in that span.
            Assert.True(lines.Count(s => s.StartsWith("[script] movieBeacon(\"0:00:0")) >= 3);
            Assert.Single(lines, s => s.StartsWith("[script] movieStop(\"0:00:0"));
            // The file runs 26 hours but is reported as 2:00:00, so script times leave out whole
            // days.
            Assert.Equal("[script] movieStop(\"2:00:00\", \"2:00:00\")", lines.Last(s => s.StartsWith("[script] movieStop")).TrimEnd());
            // PauseOnEnd=true: reaching the end must leave the player paused and must not send
            // movieComplete.
            Assert.Contains("[Paused", Launch.Screen(output));
            Assert.DoesNotContain("movieComplete", output);
        }
    }

    [Fact]
    public void ParkedPlaylistWaitsBehindThePosterAndReplayStartsFromTheBeginning()
    {
        using (var l = new Launch()) {
            // StartPosition uses TimeSpan text: one day, one hour and five seconds. In script
            // times it shows as 1:00:05. With autoplay=false the player waits behind the poster
            // until the big play button is clicked.
            var output = l.Run(Page(l, "media=MP4", "autoplay=false", "PosterUrl=http://player-portal.example/poster.png", "BigPlayButton=true",
                "ReplayButton=true", "StartPosition=1.01:00:05", "BeaconInterval=1"), "click Big_Play_Button", "end", "click ReplayButton");
            // There is one dump at start and one per command. Screen 3 is the parked start, 2
            // follows the play click, 1 follows the end, and 0 follows the replay.
            var first = Launch.Screen(output, 3);
            Assert.Contains("[Stopped at", first);
            // Carriage returns are removed so the "\n" match also works with Windows line ends.
            Assert.Contains("Image #Poster http://player-portal.example/poster.png\n", first.Replace("\r", ""));
            Assert.Contains("Button #Big_Play_Button \"Play\"\n", first.Replace("\r", ""));
            Assert.Contains("ProgressiveDownload at 01:00:05", Launch.Screen(output, 2));
            Assert.Contains("Image #Poster http://player-portal.example/poster.png [collapsed]", Launch.Screen(output, 2));
            Assert.Contains("[script] movieBeacon(\"1:00:05\", \"2:00:00\")", output);
            Assert.Contains("[script] movieComplete(\"2:00:00\")", output);
            Assert.Contains("Button #ReplayButton \"Replay\"\n", Launch.Screen(output, 1).Replace("\r", ""));
            // Replay restarts at zero, not at StartPosition.
            Assert.Contains("ProgressiveDownload at 00:00:00", Launch.Screen(output));
        }
    }

    [Fact]
    public void DeliveryMethodIsGuessedFromTheUrlAndAFailureGoesToThePageWithItsCode()
    {
        using (var l = new Launch()) {
            // A source ending in .ism/Manifest is expected to be played as AdaptiveStreaming. Its
            // network failure code 4001 must reach both the page script and the info text.
            var output = l.Run(Page(l, "media=http://player-portal.example/video.ism/Manifest"), "screen");
            Assert.Contains("AdaptiveStreaming", Launch.Screen(output, 1));
            Assert.Contains("[script] onMediaFailed(4001, \"4001 AG_E_NETWORK_ERROR http://player-portal.example/video.ism/Manifest", output);
            Assert.Contains("TextBlock #tbInfo \"Error: 4001\"", Launch.Screen(output));
        }
    }
}
