// Stand-in for the Silverlight plug-in and out-of-browser host: starts an Application subclass in the
// browser or out of it, runs the UI dispatcher, prints the screen and what happens (message boxes,
// navigations, script calls), and takes one typed command a line for what a user does (see README).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace System.Windows
{
    public class Host
    {
        public static Host Current { get; private set; }
        /// <summary>Commands that other stand-ins add (the media framework's "end").</summary>
        public static readonly Dictionary<string, Action<string[]>> Commands = new Dictionary<string, Action<string[]>>();

        readonly TextWriter output;
        readonly ManualResetEventSlim closed = new ManualResetEventSlim();
        Application app;
        string[] picked;
        volatile bool busy;
        long executed;

        public bool OutOfBrowser { get; private set; }
        public Window Window { get; private set; }
        public SilverlightHost SilverlightHost { get; private set; }
        public Dispatcher Dispatcher { get; private set; }
        public ModifierKeys Modifiers { get; private set; }
        public bool IsClosed { get { return closed.IsSet; } }
        public WaitHandle ClosedHandle { get { return closed.WaitHandle; } }
        internal readonly List<ChildWindow> Dialogs = new List<ChildWindow>();

        Host(bool outOfBrowser, Uri source, TextWriter output)
        {
            OutOfBrowser = outOfBrowser;
            SilverlightHost = new SilverlightHost(source);
            this.output = output;
            Dispatcher = new Dispatcher();
        }

        public static Host Start(Type appType, bool outOfBrowser, Uri source, IDictionary<string, string> initParams, TextWriter output)
        {
            var host = Current = new Host(outOfBrowser, source, output);
            host.Window = new Window { Title = appType.Namespace };
            var thread = host.Dispatcher.Thread = new Thread(host.Loop) { IsBackground = true, Name = "UI" };
            thread.Start();
            host.Print("[host] start " + appType.FullName + (outOfBrowser ? " out of browser" : " in the browser") + " from " + source);
            if (outOfBrowser && source.IsFile && File.Exists(host.UpdateFile)) {
                File.Move(host.UpdateFile, host.InstalledFile, true);
                host.Print("[host] the downloaded update is now the installed application");
            }
            host.Invoke(() => { host.app = (Application)Activator.CreateInstance(appType); host.app.RaiseStartup(initParams); });
            host.WaitIdle();
            host.PrintScreen();
            return host;
        }

        void Loop()
        {
            foreach (var action in Dispatcher.Queue.GetConsumingEnumerable()) {
                busy = true;
                Run(action);
                if (Dispatcher.Queue.Count == 0 && !IsClosed) Run(LayoutPass);
                Interlocked.Increment(ref executed);
                busy = false;
            }
        }

        void Run(Action action)
        {
            try {
                action();
            } catch (Exception ex) {
                bool handled = false;
                try { handled = app != null && app.RaiseUnhandled(ex); } catch { }
                if (!handled) Print("[unhandled] " + ex);
            }
        }

        /// <summary>What a render pass does here: templates applied and Loaded raised for new elements.</summary>
        void LayoutPass()
        {
            for (bool changed = true; changed; ) {
                changed = false;
                foreach (var e in Elements(false).Where(e => !e.IsLoaded).ToList()) {
                    if (e is Control) ((Control)e).ApplyTemplate();
                    e.RaiseLoaded();
                    changed = true;
                }
            }
        }

        IEnumerable<FrameworkElement> Roots { get { return new[] { app == null ? null : app.RootVisual as FrameworkElement }.Concat(Dialogs).Where(r => r != null).ToList(); } }

        IEnumerable<FrameworkElement> Elements(bool visibleOnly)
        {
            var stack = new Stack<FrameworkElement>(Roots.Reverse());
            while (stack.Count > 0) {
                var e = stack.Pop();
                if (visibleOnly && e.Visibility == Visibility.Collapsed) continue;
                yield return e;
                foreach (var c in e.VisualChildren.Reverse()) stack.Push(c);
            }
        }

        /// <summary>The elements on screen, dialogs included.</summary>
        public IEnumerable<FrameworkElement> Visible { get { return Elements(true); } }

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        public void Invoke(Action action)
        {
            var done = new ManualResetEventSlim();
            Dispatcher.BeginInvoke(() => { try { Run(action); } finally { done.Set(); } });
            WaitHandle.WaitAny(new[] { done.WaitHandle, closed.WaitHandle });
        }

        /// <summary>Waits until the UI thread has had nothing to do for a short while.</summary>
        public void WaitIdle()
        {
            for (long last = -1; !IsClosed; ) {
                while ((Dispatcher.Queue.Count > 0 || busy) && !IsClosed) Thread.Sleep(5);
                long now = Interlocked.Read(ref executed);
                if (now == last) return;
                last = now;
                Thread.Sleep(100);
            }
        }

        internal void Close()
        {
            if (IsClosed) return;
            Run(app.RaiseExit);
            Print("[host] closed");
            Dispatcher.Queue.CompleteAdding();
            closed.Set();
        }

        public void Print(string line) { lock (output) { output.WriteLine(line); output.Flush(); } }

        internal (double Width, double Height) ContentSize
        {
            get
            {
                // In the browser the content area here is a fixed 800 by 600 and full screen a
                // fixed 1920 by 1080, whereas Silverlight reports the plug-in's and the screen's
                // actual size.
                if (SilverlightHost.Content.IsFullScreen) return (1920, 1080);
                return OutOfBrowser ? (Window.Width, Window.Height) : (800, 600);
            }
        }

        internal void SizeChanged()
        {
            // SizeChanged is raised on every element in the tree, whereas Silverlight raises it
            // only on elements whose rendered size actually changed.
            if (Dispatcher.CheckAccess() && app != null) foreach (var e in Elements(false).ToList()) e.RaiseSizeChanged();
        }

        internal string[] TakePicked() { var p = picked; picked = null; return p; }

        static string DataDir
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("SLHOST_HOME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".slhost");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        internal string DataFile(string kind, string key)
        {
            return Path.Combine(DataDir, kind + "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 16));
        }

        /// <summary>The update downloaded for the source, and the copy installed from an earlier download.</summary>
        internal string UpdateFile { get { return DataFile("update", SilverlightHost.Source.LocalPath); } }
        internal string InstalledFile { get { return DataFile("application", SilverlightHost.Source.LocalPath); } }

        /// <summary>One typed command; returns after the application has settled, then prints the screen.</summary>
        public void Command(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || IsClosed) return;
            string[] args = words.Skip(1).ToArray();
            switch (words[0]) {
            case "wait": Thread.Sleep(int.Parse(args[0])); break;
            case "screen": break;
            case "pick": picked = args.Length == 0 ? null : args.Select(Path.GetFullPath).ToArray(); return;
            case "shift": Modifiers = args[0] == "on" ? ModifierKeys.Shift : ModifierKeys.None; return;
            case "click": Invoke(() => Click(args[0])); break;
            case "select": Invoke(() => Grid().SelectedIndex = int.Parse(args[0])); break;
            case "edit": Invoke(() => { if (!Grid().EditCell(int.Parse(args[0]), int.Parse(args[1]), string.Join(" ", args.Skip(2)))) Print("[host] that cell can't be edited"); }); break;
            case "drop": Invoke(() => Drop(args)); break;
            case "message": Invoke(() => PageMessage(args[0], string.Join(" ", args.Skip(1)))); break;
            case "fullscreen": Invoke(() => SilverlightHost.Content.IsFullScreen = args[0] == "on"); break;
            case "window": Invoke(() => { Window.Left = double.Parse(args[0]); Window.Top = double.Parse(args[1]); Window.Width = double.Parse(args[2]); Window.Height = double.Parse(args[3]); }); break;
            case "uninstall": Invoke(() => app.SetInstallState(InstallState.NotInstalled)); break;
            case "close": Invoke(Close); return;
            case "throw": Invoke(() => { throw new InvalidOperationException(string.Join(" ", args)); }); break;
            default:
                Action<string[]> extra;
                if (!Commands.TryGetValue(words[0], out extra)) { Print("[host] unknown command: " + words[0]); return; }
                Invoke(() => extra(args));
                break;
            }
            WaitIdle();
            PrintScreen();
        }

        DataGrid Grid() { return Elements(true).OfType<DataGrid>().First(); }

        void Click(string name)
        {
            var button = Elements(true).OfType<ButtonBase>().FirstOrDefault(b => b.Name == name);
            if (button == null) Print("[host] no visible button " + name);
            else if (!button.IsEnabled) Print("[host] " + name + " is disabled");
            else button.OnClick();
        }

        class FileDrop : IDataObject
        {
            public FileInfo[] Files;
            public object GetData(string format) { return format == DataFormats.FileDrop ? Files : null; }
        }

        void Drop(string[] files)
        {
            // The drop goes to the last element in tree order that allows drops, not to the
            // element under the pointer as in Silverlight.
            var target = Elements(true).LastOrDefault(e => e.AllowDrop);
            if (target == null) { Print("[host] nothing here takes a drop"); return; }
            target.RaiseDrop(new DragEventArgs { Data = new FileDrop { Files = files.Select(f => new FileInfo(f)).ToArray() } });
        }

        /// <summary>A message posted to the page: out of browser the WebBrowser's loaded page gets it (its script
        /// passes it on through ScriptNotify); in the browser the hosting page's window raises "message".</summary>
        void PageMessage(string origin, string data)
        {
            if (OutOfBrowser) {
                foreach (var wb in Elements(true).OfType<WebBrowser>()) wb.PostMessage(origin, data);
                return;
            }
            var ev = new ScriptObject();
            ev.Properties["origin"] = origin;
            ev.Properties["data"] = data;
            HtmlPage.Window.Raise("message", ev);
        }

        public void PrintScreen()
        {
            if (IsClosed) return;
            var sb = new StringBuilder();
            Invoke(() => {
                sb.AppendLine("=== screen: " + (OutOfBrowser ? "window " + Window : "in the browser") + (SilverlightHost.Content.IsFullScreen ? ", full screen" : ""));
                foreach (var root in Roots) Describe(sb.Append(root is ChildWindow ? "dialog " : ""), root, "");
                sb.Append("=== end");
            });
            Print(sb.ToString());
        }

        static void Describe(StringBuilder sb, FrameworkElement e, string indent)
        {
            sb.Append(indent).Append(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.Name)) sb.Append(" #").Append(e.Name);
            var cc = e as ContentControl;
            if (cc != null && cc.Content is string) sb.Append(" \"").Append(cc.Content).Append('"');
            if (e is ChildWindow) sb.Append(" \"").Append(((ChildWindow)e).Title).Append('"');
            if (e is TextBlock) sb.Append(" \"").Append(((TextBlock)e).Text).Append('"');
            if (e is ToggleButton) sb.Append(((ToggleButton)e).IsChecked == true ? " [x]" : " [ ]");
            if (e is Image && ((Image)e).Source != null) sb.Append(" ").Append(((Image)e).Source);
            if (e is MediaElement) sb.Append(" ").Append(((MediaElement)e).Source).Append(" margin ").Append(e.Margin);
            if (e is WebBrowser) sb.Append(" showing ").Append(((WebBrowser)e).Shown);
            if (e.ScreenInfo != null) sb.Append(" ").Append(e.ScreenInfo);
            if (e is Control && !((Control)e).IsEnabled) sb.Append(" [disabled]");
            if (e.Visibility == Visibility.Collapsed) { sb.AppendLine(" [collapsed]"); return; }
            sb.AppendLine();
            var grid = e as DataGrid;
            if (grid != null) {
                sb.Append(indent).Append("  | ").AppendLine(string.Join(" | ", grid.Columns.Select(c => c.Header)));
                var rows = grid.Rows;
                for (int i = 0; i < rows.Count; i++) sb.Append(indent).Append(i == grid.SelectedIndex ? "* " : "  ").Append(i).Append(" | ").AppendLine(string.Join(" | ", grid.Cells(rows[i])));
            }
            foreach (var c in e.VisualChildren) Describe(sb, c, indent + "  ");
        }
    }
}
