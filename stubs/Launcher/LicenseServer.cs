// Stand-in for the portal's licence server: bound to 127.0.0.1, it receives the POSTed challenge and
// always refuses, with a response whose RedirectUrl names its licensing page on the host that the
// request named (a request through http_proxy carries the portal's Host header).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public class LicenseServer
{
    readonly TcpListener listener;
    readonly TextWriter log;
    public readonly List<string> Received = new List<string>();
    public int Port { get; private set; }

    public LicenseServer(int port, TextWriter log)
    {
        this.log = log;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop() { listener.Stop(); }

    void Serve()
    {
        try {
            while (true) {
                using (var client = listener.AcceptTcpClient()) Handle(client.GetStream());
            }
        } catch (SocketException) {
        } catch (ObjectDisposedException) {
        }
    }

    void Handle(NetworkStream stream)
    {
        var head = new List<byte>();
        while (head.Count < 4 || Encoding.ASCII.GetString(head.GetRange(head.Count - 4, 4).ToArray()) != "\r\n\r\n") {
            int b = stream.ReadByte();
            if (b < 0) return;
            head.Add((byte)b);
        }
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        string requestLine = lines[0], host = "localhost";
        int length = 0;
        foreach (var line in lines) {
            var header = line.Split(':', 2);
            if (header[0].Equals("Host", StringComparison.OrdinalIgnoreCase)) host = header[1].Trim();
            if (header[0].Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) length = int.Parse(header[1]);
        }
        var body = new byte[length];
        for (int read = 0, n = 1; read < length && n > 0; read += n) n = stream.Read(body, read, length - read);
        var customData = Regex.Match(Encoding.UTF8.GetString(body), "<CustomData>(.*?)</CustomData>").Groups[1].Value;
        var request = requestLine + " Host: " + host + " CustomData: " + customData;
        lock (Received) Received.Add(request);
        log.WriteLine("[licence server] " + request);
        var response = Encoding.UTF8.GetBytes("<LicenseResponse><Refused/><RedirectUrl>" + SecurityElement.Escape("http://" + host + "/licensing") + "</RedirectUrl></LicenseResponse>");
        var status = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " + response.Length + "\r\nConnection: close\r\n\r\n");
        stream.Write(status, 0, status.Length);
        stream.Write(response, 0, response.Length);
    }
}
