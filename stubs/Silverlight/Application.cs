// Stand-in for Silverlight 5's Application, its host, window, dispatcher and deployment: what the host
// (Host.cs) does for a real plug-in or out-of-browser window, kept to the members the project calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Interop;
using System.Windows.Threading;

namespace System.Windows
{
    public enum InstallState { NotInstalled, Installing, Installed, InstallFailed }
    public enum WindowState { Normal, Minimized, Maximized }

    public class StartupEventArgs : EventArgs
    {
        public StartupEventArgs(IDictionary<string, string> initParams) { InitParams = initParams; }
        public IDictionary<string, string> InitParams { get; private set; }
    }
    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled) { ExceptionObject = ex; Handled = handled; }
        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class CheckAndDownloadUpdateCompletedEventArgs : EventArgs
    {
        public CheckAndDownloadUpdateCompletedEventArgs(bool updateAvailable, Exception error) { UpdateAvailable = updateAvailable; Error = error; }
        public bool UpdateAvailable { get; private set; }
        public Exception Error { get; private set; }
    }
    public delegate void CheckAndDownloadUpdateCompletedEventHandler(object sender, CheckAndDownloadUpdateCompletedEventArgs e);

    public class Application
    {
        public Application() { Current = this; }
        public static Application Current { get; private set; }
        public event StartupEventHandler Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
        public event EventHandler InstallStateChanged;
        public event CheckAndDownloadUpdateCompletedEventHandler CheckAndDownloadUpdateCompleted;

        public UIElement RootVisual { get; set; }
        public bool IsRunningOutOfBrowser { get { return System.Windows.Host.Current.OutOfBrowser; } }
        public Window MainWindow { get { return System.Windows.Host.Current.Window; } }
        public SilverlightHost Host { get { return System.Windows.Host.Current.SilverlightHost; } }

        InstallState? state;

        /// <summary>The install state lasts for the source's origin, as a file in the host's data folder.</summary>
        public InstallState InstallState { get { return state ?? (File.Exists(InstallRecord) ? InstallState.Installed : InstallState.NotInstalled); } }
        string InstallRecord { get { return System.Windows.Host.Current.DataFile("installed", Host.Source.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.Unescaped)); } }

        public bool Install()
        {
            // Install here goes straight from Installing to Installed with no prompt and always
            // returns true, unlike Silverlight, which first asks the user to consent to the
            // install.
            if (IsRunningOutOfBrowser || InstallState != InstallState.NotInstalled) throw new InvalidOperationException("not installable now");
            SetInstallState(InstallState.Installing);
            SetInstallState(InstallState.Installed);
            return true;
        }

        /// <summary>Each change is raised in turn on the UI thread, with the state it names.</summary>
        internal void SetInstallState(InstallState value)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => {
                state = value;
                if (value == InstallState.Installed) File.WriteAllText(InstallRecord, Host.Source.ToString());
                if (value == InstallState.NotInstalled) File.Delete(InstallRecord);
                System.Windows.Host.Current.Print("[host] install state: " + value);
                var h = InstallStateChanged;
                if (h != null) h(this, EventArgs.Empty);
            });
        }

        /// <summary>Compares the application at the source's origin (a file URI) with the installed one (the
        /// running one until an update has been installed); a different one is downloaded into the host's data
        /// folder, and the host installs it at the next start.</summary>
        public void CheckAndDownloadUpdateAsync()
        {
            var dispatcher = Deployment.Current.Dispatcher;
            System.Threading.ThreadPool.QueueUserWorkItem(_ => {
                bool available = false;
                Exception error = null;
                try {
                    // Only a file source is checked here, by comparing SHA-256 hashes of the
                    // bytes, unlike Silverlight, which asks the application's origin server for a
                    // newer package.
                    if (!Host.Source.IsFile) throw new NotSupportedException("no update from " + Host.Source.Scheme);
                    var origin = File.ReadAllBytes(Host.Source.LocalPath);
                    var installedFile = System.Windows.Host.Current.InstalledFile;
                    var installed = File.ReadAllBytes(File.Exists(installedFile) ? installedFile : GetType().Assembly.Location);
                    available = !SHA256.HashData(origin).SequenceEqual(SHA256.HashData(installed));
                    if (available) File.WriteAllBytes(System.Windows.Host.Current.UpdateFile, origin);
                } catch (Exception ex) {
                    error = ex;
                }
                dispatcher.BeginInvoke(() => {
                    System.Windows.Host.Current.Print("[host] update check: " + (error != null ? "error " + error.Message : available ? "update downloaded" : "up to date"));
                    var h = CheckAndDownloadUpdateCompleted;
                    if (h != null) h(this, new CheckAndDownloadUpdateCompletedEventArgs(available, error));
                });
            });
        }

        /// <summary>Builds the component's tree from the XAML that the markup step embedded.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            var parts = resourceLocator.OriginalString.TrimStart('/').Split(new[] { ";component/" }, StringSplitOptions.None);
            var asm = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == parts[0]);
            XamlLoader.LoadInto((FrameworkElement)component, XamlLoader.ReadResource(asm, parts[1]));
        }

        internal void RaiseStartup(IDictionary<string, string> initParams) { var h = Startup; if (h != null) h(this, new StartupEventArgs(initParams)); }
        internal void RaiseExit() { var h = Exit; if (h != null) h(this, EventArgs.Empty); }
        internal bool RaiseUnhandled(Exception ex)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(ex, false);
            var h = UnhandledException;
            if (h != null) h(this, args);
            return args.Handled;
        }
    }

    public class Window
    {
        double width = 800, height = 600;
        public Window() { Left = 960; Top = 540; Title = "Window"; }
        public double Top { get; set; }
        public double Left { get; set; }
        public double Width { get { return width; } set { width = value; System.Windows.Host.Current.SizeChanged(); } }
        public double Height { get { return height; } set { height = value; System.Windows.Host.Current.SizeChanged(); } }
        /// <summary>
        /// Top, Left, WindowState and Visibility are only stored here and nothing on screen follows
        /// them, unlike Silverlight, whose out-of-browser window moves, resizes, maximizes or hides
        /// when they are set.
        /// </summary>
        public WindowState WindowState { get; set; }
        public Visibility Visibility { get; set; }
        public string Title { get; set; }
        public void Hide() { Visibility = Visibility.Collapsed; }
        public void Show() { Visibility = Visibility.Visible; }
        /// <summary>
        /// Does nothing here, unlike Silverlight, which brings the window to the front.
        /// </summary>
        public void Activate() { }
        public void Close() { System.Windows.Host.Current.Close(); }
        public override string ToString() { return string.Format("{0},{1} {2}x{3} {4}{5}", Left, Top, Width, Height, WindowState, Visibility == Visibility.Collapsed ? " hidden" : ""); }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get { return System.Windows.Host.Current.Dispatcher; } }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        internal SilverlightHost(Uri source) { Source = source; Content = new Content(); }
        public Uri Source { get; private set; }
        public Content Content { get; private set; }
    }

    public class Content
    {
        bool full;
        public bool IsFullScreen
        {
            get { return full; }
            set
            {
                if (full == value) return;
                full = value;
                System.Windows.Host.Current.Print("[host] full screen: " + (full ? "on" : "off"));
                var h = FullScreenChanged;
                if (h != null) h(this, EventArgs.Empty);
                System.Windows.Host.Current.SizeChanged();
            }
        }
        public event EventHandler FullScreenChanged;
        public double ActualWidth { get { return System.Windows.Host.Current.ContentSize.Width; } }
        public double ActualHeight { get { return System.Windows.Host.Current.ContentSize.Height; } }
    }
}

namespace System.Windows.Threading
{
    /// <summary>The UI thread's queue; the host runs it.</summary>
    public class Dispatcher
    {
        internal readonly System.Collections.Concurrent.BlockingCollection<Action> Queue = new System.Collections.Concurrent.BlockingCollection<Action>();
        internal System.Threading.Thread Thread;
        public bool CheckAccess() { return System.Threading.Thread.CurrentThread == Thread; }
        /// <summary>
        /// Returns nothing here, unlike Silverlight's BeginInvoke, which returns a
        /// DispatcherOperation.
        /// </summary>
        public void BeginInvoke(Action a) { try { Queue.Add(a); } catch (InvalidOperationException) { } }
    }
}
