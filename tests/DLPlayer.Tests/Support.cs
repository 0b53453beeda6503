/*
 * Launch runs the Launcher build with dotnet in a temp folder of its own. Host and data folders
 * live there, and so do any media the test writes. It types commands on standard input and returns
 * all standard output for the tests to search and cut into screen dumps. Media builds byte images
 * just large enough for the player's header checks. Parallel tests are switched off for the whole
 * assembly, so launcher processes from different tests never run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the launcher as a user would, in a folder of the test's own, and collects what it prints.</summary>
class Launch : IDisposable
{
    /// <summary>
    /// Created once per Launch, so every Run on it shares this folder and what it saves.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("dlplayer-test").FullName;
    public string Proxy;

    /// <summary>
    /// The build configuration is the name of the test bin folder's parent. Five levels up from bin
    /// is the root holding stubs. For example, from .../tests/DLPlayer.Tests/bin/Debug/net10.0, the
    /// config is Debug.
    /// </summary>
    static string LauncherDll
    {
        get
        {
            var bin = Path.GetDirectoryName(typeof(Launch).Assembly.Location);
            var config = new DirectoryInfo(bin).Parent.Name;
            return Path.GetFullPath(Path.Combine(bin, "../../../../../stubs/Launcher/bin", config, "net10.0/Launcher.dll"));
        }
    }

    public Process Start(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = Dir };
        psi.ArgumentList.Add(LauncherDll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Keeps host and data files under Dir. PlaylistXml and the settings check search Dir/data.
        psi.Environment["SLHOST_HOME"] = Path.Combine(Dir, "host");
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(Dir, "data");
        // Removes proxy variables in both cases so inherited ones cannot route traffic. Proxy,
        // when set, fills only the lower-case http and https ones.
        foreach (var key in new[] { "http_proxy", "HTTP_PROXY", "https_proxy", "HTTPS_PROXY", "no_proxy", "NO_PROXY" }) psi.Environment.Remove(key);
        if (Proxy != null) psi.Environment["http_proxy"] = psi.Environment["https_proxy"] = Proxy;
        return Process.Start(psi);
    }

    /// <summary>Types the commands, then closes the input (which closes the window) and returns all output.</summary>
    public static string Finish(Process p, params string[] commands)
    {
        // Reading starts before commands are written, so a full output pipe cannot stall the
        // launcher.
        var output = p.StandardOutput.ReadToEndAsync();
        foreach (var c in commands) p.StandardInput.WriteLine(c);
        p.StandardInput.Close();
        // After 60 seconds the process is killed, and Result gives whatever was read before the
        // pipe closed.
        if (!p.WaitForExit(60000)) p.Kill();
        return output.Result;
    }

    public string Run(string[] args, params string[] commands) { return Finish(Start(args), commands); }
    public string Run(params string[] commands) { return Run(new string[0], commands); }

    public static string Screen(string output, int fromEnd = 0)
    {
        // Skips text before the first marker and cuts each dump at its "=== end". fromEnd 0 is the
        // last dump. Substring throws if a dump has no end marker, and indexing throws if there
        // are too few dumps.
        var screens = output.Split("=== screen").Skip(1).Select(s => s.Substring(0, s.IndexOf("=== end"))).ToList();
        return screens[screens.Count - 1 - fromEnd];
    }

    public static string Line(string screen, string name)
    {
        // Matches "#name " or a line ending in "#name", so btnPlay does not match btnPlayAll. Trim
        // drops a trailing carriage return.
        return screen.Split('\n').First(l => l.Contains("#" + name + " ") || l.EndsWith("#" + name)).Trim();
    }

    public string File(string name, byte[] content) { var path = Path.Combine(Dir, name); System.IO.File.WriteAllBytes(path, content); return path; }

    /// <summary>
    /// Single throws unless exactly one Playlist.xml exists under the data folder.
    /// </summary>
    public string PlaylistXml { get { return Directory.GetFiles(Path.Combine(Dir, "data"), "Playlist.xml", SearchOption.AllDirectories).Single(); } }

    /// <summary>
    /// An IOException while deleting is swallowed, so the folder may remain.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
}

/// <summary>Media files as the checks read them: an MP4's ftyp and moov boxes, an ASF header with or without DRM objects.</summary>
static class Media
{
    /// <summary>
    /// The big-endian size counts the 8-byte header. For example, ftyp with "isom" and four zero
    /// bytes has an 8-byte body and a size of 16.
    /// </summary>
    static byte[] Box(string type, params byte[][] body)
    {
        var b = body.SelectMany(x => x).ToArray();
        return BigEndian(8 + b.Length).Concat(Encoding.ASCII.GetBytes(type)).Concat(b).ToArray();
    }
    static byte[] BigEndian(int v) { return BitConverter.GetBytes(v).Reverse().ToArray(); }

    public static byte[] Mp4(int width = 320, int height = 240, int seconds = 60)
    {
        // After 12 zero bytes come a timescale of 1000 and a duration in milliseconds. 26 hours is
        // 93,600,000, which fits in an int.
        var mvhd = Box("mvhd", new byte[12], BigEndian(1000), BigEndian(seconds * 1000), new byte[80]);
        // Width and height are 16.16 fixed point after 76 zero bytes, so 320 is written as
        // 320<<16.
        var tkhd = Box("tkhd", new byte[76], BigEndian(width << 16), BigEndian(height << 16));
        return Box("ftyp", Encoding.ASCII.GetBytes("isom"), new byte[4]).Concat(Box("moov", mvhd, Box("trak", tkhd))).ToArray();
    }

    /// <summary>
    /// A 16-byte GUID in Guid.ToByteArray order, then a 64-bit little-endian size that includes the
    /// 24-byte header.
    /// </summary>
    static byte[] Object(string guid, byte[] body) { return new Guid(guid).ToByteArray().Concat(BitConverter.GetBytes((long)(24 + body.Length))).Concat(body).ToArray(); }
    /// <summary>
    /// A 4-byte length followed by the data.
    /// </summary>
    static byte[] Counted(byte[] data) { return BitConverter.GetBytes(data.Length).Concat(data).ToArray(); }

    public static byte[] Asf(params byte[][] objects)
    {
        // The count includes the fixed 80-byte object, hence +1. The caller's objects follow it
        // inside the outer object.
        var body = BitConverter.GetBytes(objects.Length + 1).Concat(new byte[] { 1, 2 })
            .Concat(Object("8CABDCA1-A947-11CF-8EE4-00C00C205365", new byte[80])).Concat(objects.SelectMany(o => o)).ToArray();
        return Object("75B22630-668E-11CF-A6D9-00AA0062CE6C", body);
    }

    public static byte[] DrmHeader(string laInfo, string cid = null, string distributor = null)
    {
        // CID and ContentDistributor appear only when given. The XML is written as UTF-16 with a
        // closing null and a length prefix.
        var xml = "<WRMHEADER version=\"2.0.0.0\"><DATA><LAINFO>" + laInfo + "</LAINFO>" + (cid == null ? "" : "<CID>" + cid + "</CID>")
            + (distributor == null ? "" : "<ContentDistributor>" + distributor + "</ContentDistributor>") + "</DATA></WRMHEADER>";
        return Object("298AE614-2622-4C17-B935-DAE07EE9289C", Counted(Encoding.Unicode.GetBytes(xml + "\0")));
    }

    public static byte[] ContentEncryption(string licenseUrl)
    {
        // Four counted fields: two bytes, then three null-terminated ASCII strings, the last being
        // the licence URL.
        return Object("2211B3FB-BD23-11D2-B4B7-00A0C955FC6E", new[] { new byte[] { 1, 2 }, Encoding.ASCII.GetBytes("DRM\0"), Encoding.ASCII.GetBytes("key\0"), Encoding.ASCII.GetBytes(licenseUrl + "\0") }.SelectMany(Counted).ToArray());
    }
}
