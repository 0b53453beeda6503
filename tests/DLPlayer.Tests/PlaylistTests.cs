/*
 * Covers playlist editing through the launcher and calls the media and licence checks directly.
 * AsfEncryptedFile reads licence information from an ASF header, MP4File recognises an MP4, and
 * Features accepts or rewrites licence URLs. These decide which dropped files the list accepts, as
 * the last test shows with real files.
 */
using System;
using System.IO;
using System.Linq;
using DLPlayer;
using Xunit;

public class PlaylistTests
{
    [Fact]
    public void AddCheckReorderRenameDeleteAndTheRowsComeBack()
    {
        using (var l = new Launch()) {
            var mp4 = l.File("a.mp4", Media.Mp4());
            var plain = l.File("plain.asf", Media.Asf());
            var drm = l.File("drm.wmv", Media.Asf(Media.DrmHeader("http://player-portal.example/license")));
            var text = l.File("notes.txt", new byte[] { 65, 66 });
            // The second drop brings the mp4 again and a text file, so they get one combined
            // message, while drm.wmv is added. Then row 0 moves down, row 1 column 0 is renamed
            // and row 2 is deleted.
            var output = l.Run("pick " + mp4 + " " + plain, "click btnAdd", "drop " + drm + " " + text + " " + mp4,
                "select 0", "click btnDown", "edit 1 0 Renamed", "select 2", "click btnDelete");
            // Screen 6 follows btnAdd, with the last added row selected. Screen 5 follows the
            // drop.
            Assert.Contains("* 1 | plain.asf", Launch.Screen(output, 6));
            Assert.Contains("[message] DLPlayer: Already in list or not supported file.", output);
            Assert.Contains("* 2 | drm.wmv", Launch.Screen(output, 5));
            var screen = Launch.Screen(output);
            Assert.Contains("0 | plain.asf | " + plain, screen);
            Assert.Contains("1 | Renamed | " + mp4, screen);
            Assert.DoesNotContain("drm.wmv", screen);
            // After the delete, nothing is selected, so Delete is off.
            Assert.Contains("[disabled]", Launch.Line(screen, "btnDelete"));

            // A new start reads the list back. Row 1 is now the last row, so only Down is off.
            screen = Launch.Screen(l.Run("select 1"));
            Assert.Contains("* 1 | Renamed | " + mp4, screen);
            Assert.DoesNotContain("[disabled]", Launch.Line(screen, "btnUp"));
            Assert.Contains("[disabled]", Launch.Line(screen, "btnDown"));
        }
    }

    [Fact]
    public void ItemsThatAreNotFileUrisAreDroppedFromPlaylistXml()
    {
        using (var l = new Launch()) {
            l.Run("pick " + l.File("a.mp4", Media.Mp4()), "click btnAdd");
            // Adds an item with an http MediaSource by hand. The next start must leave it out.
            var xml = File.ReadAllText(l.PlaylistXml).Replace("</Playlist>", "<PlaylistItem Title=\"web\" MediaSource=\"http://player-portal.example/web.mp4\" /></Playlist>");
            File.WriteAllText(l.PlaylistXml, xml);
            var screen = Launch.Screen(l.Run());
            Assert.Contains("0 | a.mp4", screen);
            Assert.DoesNotContain("web", screen);
        }
    }

    /// <summary>
    /// Parses the bytes from a temp file through a FileStream. The file is deleted even when
    /// parsing throws.
    /// </summary>
    static AsfEncryptedFile.LaInfo Read(byte[] content)
    {
        var path = Path.GetTempFileName();
        try {
            File.WriteAllBytes(path, content);
            using (var fs = File.OpenRead(path)) return new AsfEncryptedFile(fs, fs.Length).GetLaInfo();
        } finally {
            File.Delete(path);
        }
    }

    [Fact]
    public void AsfHeaderGivesTheLicenceInformationOrThrows()
    {
        Assert.True(string.IsNullOrEmpty(Read(Media.Asf()).la_url));
        // When both objects are present, the DRM header's URL, CID and distributor win over the
        // content encryption URL.
        var info = Read(Media.Asf(Media.ContentEncryption("http://old.example/lic"), Media.DrmHeader("http://player-portal.example/l", "cid1", "dist1")));
        Assert.Equal(new[] { "http://player-portal.example/l", "cid1", "dist1" }, new[] { info.la_url, info.cid, info.content_distributor });
        Assert.Equal("http://old.example/lic", Read(Media.Asf(Media.ContentEncryption("http://old.example/lic"))).la_url);

        var asf = Media.Asf(Media.DrmHeader("http://player-portal.example/l"));
        // A header cut by ten bytes, an MP4 and an empty file must each throw.
        Assert.ThrowsAny<Exception>(() => Read(asf.Take(asf.Length - 10).ToArray()));
        Assert.ThrowsAny<Exception>(() => Read(Media.Mp4()));
        Assert.ThrowsAny<Exception>(() => Read(new byte[0]));
    }

    [Fact]
    public void Mp4IsKnownByItsFtypBoxAndThePositionStays()
    {
        using (var stream = new MemoryStream(Media.Mp4())) {
            stream.Position = 0;
            Assert.True(MP4File.IsMP4File(stream));
            // The check must put the stream position back to where it started.
            Assert.Equal(0, stream.Position);
        }
        Assert.False(MP4File.IsMP4File(new MemoryStream(Media.Asf())));
        Assert.False(MP4File.IsMP4File(new MemoryStream(new byte[] { 0, 0, 0 })));
    }

    [Fact]
    public void LicenceUrlMustBeOnThePortalUnlessTheHeaderNamesDistributorAndContent()
    {
        var f = new Features();
        // The host must be the portal or one of its subdomains (xplayer- does not count), the
        // scheme http or https, and the URL absolute.
        Assert.True(f.IsValidLaUrl("http://player-portal.example/license"));
        Assert.True(f.IsValidLaUrl("https://a.player-portal.example/l"));
        Assert.False(f.IsValidLaUrl("http://xplayer-portal.example/l"));
        Assert.False(f.IsValidLaUrl("ftp://player-portal.example/l"));
        Assert.False(f.IsValidLaUrl("/license"));

        string url = null;
        // The URL is off the portal and both names are given, so it is rewritten to the portal.
        // The distributor forms the escaped path and the cid the escaped query.
        Assert.True(f.GetLaUrlOverride(ref url, "http://other.example/l", "Studio A", "c 1"));
        Assert.Equal("http://player-portal.example/Studio%20A/license?cid=c%201", url);
        // No rewrite happens when the cid is null or the URL is already on the portal.
        Assert.False(f.GetLaUrlOverride(ref url, "http://other.example/l", "Studio A", null));
        Assert.False(f.GetLaUrlOverride(ref url, "http://player-portal.example/l", "Studio A", "c1"));
    }

    [Fact]
    public void DrmFileIsAcceptedOnlyWithALicenceUrlThatTheFeaturesAcceptOrOverride()
    {
        using (var l = new Launch()) {
            var refused = l.File("refused.wmv", Media.Asf(Media.DrmHeader("http://other.example/l")));
            var overridden = l.File("overridden.wmv", Media.Asf(Media.DrmHeader("http://other.example/l", "cid1", "dist1")));
            // refused has an off-portal URL and no names, so it gets the message. overridden is
            // added and selected.
            var output = l.Run("drop " + refused + " " + overridden);
            Assert.Contains("[message] DLPlayer: Not supported file.", output);
            Assert.Contains("* 0 | overridden.wmv", Launch.Screen(output));
            Assert.DoesNotContain("refused", Launch.Screen(output));
        }
    }
}
