/*
 * Checks licence acquisition for protected media. The launcher's HTTP proxy is pointed at a local
 * LicenseServer, which records every request it receives. The tests read the challenge sent to the
 * licence URL, including the JSON carried in its CustomData header, and check how the retry after
 * a licensing page message is sent. Each server is stopped in a finally block, even when an
 * assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

public class LicenseTests
{
    /// <summary>
    /// Decodes everything after the first "CustomData: " marker (12 characters long) as Base64
    /// UTF-8 text. The header must therefore be the last thing in the recorded request. If the
    /// marker is missing, IndexOf gives -1 and the substring starts at index 11.
    /// </summary>
    static string Json(string request)
    {
        var customData = request.Substring(request.IndexOf("CustomData: ") + 12);
        return Encoding.UTF8.GetString(Convert.FromBase64String(customData));
    }

    [Fact]
    public void ProtectedFileFromTheListIsRefusedAndOpensTheLicensingPageThenRetries()
    {
        var server = new LicenseServer(0, TextWriter.Null);
        try {
            using (var l = new Launch { Proxy = "http://127.0.0.1:" + server.Port }) {
                var drm = l.File("drm.wmv", Media.Asf(Media.DrmHeader("http://player-portal.example/license")));
                // The two messages from another origin, one of them text that tries to add an
                // origin field, must not cause a retry. Only the portal's message tok123 does,
                // which is why exactly two requests are expected.
                var output = l.Run(new[] { "--query", "?sll=1" }, "drop " + drm, "click btnPlay", "wait 1500",
                    "message http://evil.example abc", "message http://evil.example x\",\"origin\":\"https://www.player-portal.example", "wait 500",
                    "message https://www.player-portal.example tok123", "wait 1500");
                Assert.Contains("TextBlock #tbInfo \"Acquiring license...\"", output);
                Assert.Contains("WebBrowser #wbHost showing http://player-portal.example/licensing", Launch.Screen(output, 5));
                Assert.Equal(2, server.Received.Count);
                Assert.StartsWith("POST http://player-portal.example/license HTTP/1.1 Host: player-portal.example", server.Received[0]);
                var json = Json(server.Received[0]);
                Assert.Contains("\"client_info\": {\"os_version\"", json);
                Assert.Contains("\"xap_path\": \"file:///", json);
                // The start query ?sll=1 must not leak into the challenge, and without CustomData
                // there is no auth_token.
                Assert.DoesNotContain("sll", json);
                Assert.DoesNotContain("auth_token", json);
                // The retry carries the token from the portal message as the custom_data query.
                Assert.StartsWith("POST http://player-portal.example/license?custom_data=tok123 ", server.Received[1]);
                Assert.Contains("[AcquiringLicense drm.wmv", Launch.Screen(output));
            }
        } finally {
            server.Stop();
        }
    }

    [Fact]
    public void WithoutAServerAnswerTheAcquisitionFails()
    {
        // The proxy points at a loopback port with no LicenseServer, so the licence request gets
        // no answer.
        using (var l = new Launch { Proxy = "http://127.0.0.1:9" }) {
            var drm = l.File("drm.wmv", Media.Asf(Media.DrmHeader("http://player-portal.example/license")));
            var output = l.Run("drop " + drm, "click btnPlay", "wait 1000");
            Assert.Contains("TextBlock #tbInfo \"Failed in acquiring license.\"", Launch.Screen(output));
        }
    }

    /// <summary>
    /// The media path is fixed in the temp folder, so the caller must write that file first.
    /// CustomData is passed through exactly as given.
    /// </summary>
    static string[] Page(string source, string customData)
    {
        return new[] { "--browser", "--example", "--source", source, "--param", "media=" + new Uri(Path.Combine(Path.GetTempPath(), "dlplayer-example.mp4")),
            "--param", "LAUrl=http://player-portal.example/license", "--param", "autoplay=false", "--param", "BigPlayButton=true", "--param", "CustomData=" + customData };
    }

    [Fact]
    public void InTheBrowserTheChallengeCarriesTheAuthTokenAndTheRefusalLeavesFullScreenForThePage()
    {
        // Page only names this file, so it is written here before the first launch.
        File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "dlplayer-example.mp4"), Media.Mp4());
        var server = new LicenseServer(0, TextWriter.Null);
        try {
            using (var l = new Launch { Proxy = "http://127.0.0.1:" + server.Port }) {
                // Turns the JSON into Base64url: the trailing '=' is removed, '+' becomes '-' and
                // '/' becomes '_'. The launcher must decode this form to copy auth_token into the
                // challenge.
                var token = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"auth_token\":\"T1\"}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                // Full screen is switched on before play, so the refusal must leave full screen
                // (screen 2 has no full-screen line) and show the page message.
                var output = l.Run(Page("http://player-portal.example/Example.xap?x=1", token), "fullscreen on", "click Big_Play_Button", "wait 1500",
                    "message https://player-portal.example again", "wait 1500");
                var json = Json(server.Received[0]);
                Assert.Contains("\"auth_token\": \"T1\"", json);
                Assert.Contains("\"browser_name\": \"Launcher\"", json);
                // The ?x=1 query of the source is dropped from xap_path.
                Assert.Contains("\"xap_path\": \"http://player-portal.example/Example.xap\"", json);
                Assert.Contains("[page] <iframe WSHtmlHost> src=http://player-portal.example/licensing", output);
                Assert.Contains("[message] ライセンス取得のため全画面表示を終了します", output);
                Assert.DoesNotContain("full screen", Launch.Screen(output, 2).Split('\n')[0]);
                Assert.StartsWith("POST http://player-portal.example/license?custom_data=again ", server.Received[1]);

                // The same Launch and server are reused, so requests pile up. Index 2 is this
                // run's challenge, and CustomData that is not Base64 must yield no auth_token.
                l.Run(Page("http://player-portal.example/Example.xap", "not*base64"), "click Big_Play_Button", "wait 1500");
                Assert.DoesNotContain("auth_token", Json(server.Received[2]));

                // With an https source, the proxy only sees a CONNECT tunnel to port 443.
                l.Run(Page("https://player-portal.example/Example.xap", ""), "click Big_Play_Button", "wait 1500");
                Assert.StartsWith("CONNECT player-portal.example:443 ", server.Received[3]);
            }
        } finally {
            server.Stop();
        }
    }
}
