// Stand-in for Silverlight 5's local messaging (System.Windows.Messaging) between applications on this
// machine: a receiver is a Unix domain socket in the host's data folder, named after the receiver name.
// A socket left by a process that has gone does not block a new listener.
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace System.Windows.Messaging
{
    public class ListenFailedException : InvalidOperationException
    {
        public ListenFailedException(string message) : base(message) { }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        internal MessageReceivedEventArgs(string message) { Message = message; }
        public string Message { get; private set; }
        public string Response { get; set; }
    }

    public class SendCompletedEventArgs : EventArgs
    {
        internal SendCompletedEventArgs(string message, string response, Exception error) { Message = message; Response = response; Error = error; }
        public string Message { get; private set; }
        public string Response { get; private set; }
        public Exception Error { get; private set; }
    }

    public class LocalMessageReceiver
    {
        readonly string path;
        Socket listener;
        public LocalMessageReceiver(string receiverName) { ReceiverName = receiverName; path = SocketPath(receiverName); }
        public string ReceiverName { get; private set; }
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        internal static string SocketPath(string name) { return Host.Current.DataFile("msg", name) + ".sock"; }

        public void Listen()
        {
            var endpoint = new UnixDomainSocketEndPoint(path);
            if (File.Exists(path)) {
                using (var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified)) {
                    try {
                        probe.Connect(endpoint);
                        throw new ListenFailedException("receiver name in use: " + ReceiverName);
                    } catch (SocketException) {
                        File.Delete(path);
                    }
                }
            }
            listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(endpoint);
            listener.Listen(4);
            new Thread(Accept) { IsBackground = true }.Start();
        }

        void Accept()
        {
            while (true) {
                using (var client = listener.Accept())
                using (var stream = new NetworkStream(client))
                using (var reader = new StreamReader(stream))
                using (var writer = new StreamWriter(stream) { AutoFlush = true }) {
                    // Only the first line of a message is read, so a message with a line break
                    // arrives cut short, unlike Silverlight, which delivers the whole string.
                    string message = reader.ReadLine();
                    if (message == null) continue;
                    var args = new MessageReceivedEventArgs(message);
                    Host.Current.Invoke(() => { var h = MessageReceived; if (h != null) h(this, args); });
                    try { writer.WriteLine(args.Response ?? ""); } catch (IOException) { }
                }
            }
        }
    }

    public class LocalMessageSender
    {
        readonly string path;
        public LocalMessageSender(string receiverName) { path = LocalMessageReceiver.SocketPath(receiverName); }
        public event EventHandler<SendCompletedEventArgs> SendCompleted;

        public void SendAsync(string message)
        {
            var dispatcher = Deployment.Current.Dispatcher;
            new Thread(() => {
                string response = null;
                Exception error = null;
                try {
                    using (var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified)) {
                        socket.Connect(new UnixDomainSocketEndPoint(path));
                        using (var stream = new NetworkStream(socket))
                        using (var reader = new StreamReader(stream))
                        using (var writer = new StreamWriter(stream) { AutoFlush = true }) {
                            writer.WriteLine(message);
                            response = reader.ReadLine();
                        }
                    }
                } catch (Exception ex) {
                    // A missing receiver reports the raw socket exception, where Silverlight
                    // reports a SendFailedException.
                    error = ex;
                }
                dispatcher.BeginInvoke(() => { var h = SendCompleted; if (h != null) h(this, new SendCompletedEventArgs(message, response, error)); });
            }) { IsBackground = true }.Start();
        }
    }
}
