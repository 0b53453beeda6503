// Stand-in for Silverlight 5's element tree (System.Windows, .Controls, .Controls.Primitives, .Media, .Shapes):
// only the members that the project's code and markup use. No layout, drawing or animation: sizes come from
// Width/Height or the parent, up to the host's window.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }

    public struct Thickness
    {
        public double Left, Top, Right, Bottom;
        public Thickness(double all) { Left = Top = Right = Bottom = all; }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public override string ToString() { return string.Format("{0:0.#},{1:0.#},{2:0.#},{3:0.#}", Left, Top, Right, Bottom); }
    }

    public class RoutedEventArgs : EventArgs { }
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public class SizeChangedEventArgs : RoutedEventArgs { }
    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public interface IDataObject { object GetData(string format); }
    public static class DataFormats { public const string FileDrop = "FileDrop"; }
    public class DragEventArgs : RoutedEventArgs
    {
        public IDataObject Data { get; set; }
        public bool Handled { get; set; }
    }
    public delegate void DragEventHandler(object sender, DragEventArgs e);

    public class DependencyObject
    {
        public Dispatcher Dispatcher { get { return Deployment.Current.Dispatcher; } }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public bool AllowDrop { get; set; }
        public event DragEventHandler Drop;
        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;
        internal void RaiseDrop(DragEventArgs e) { var h = Drop; if (h != null) h(this, e); }
    }

    public class FrameworkElement : UIElement
    {
        double width = double.NaN, height = double.NaN;
        public string Name { get; set; }
        public FrameworkElement Parent { get; internal set; }
        public Thickness Margin { get; set; }
        public double Width { get { return width; } set { width = value; } }
        public double Height { get { return height; } set { height = value; } }
        public double ActualWidth { get { return !double.IsNaN(width) ? width : Parent != null ? Parent.ActualWidth : Host.Current.ContentSize.Width; } }
        public double ActualHeight { get { return !double.IsNaN(height) ? height : Parent != null ? Parent.ActualHeight : Host.Current.ContentSize.Height; } }
        public ResourceDictionary Resources { get; private set; }
        public event RoutedEventHandler Loaded;
        public event SizeChangedEventHandler SizeChanged;
        internal bool IsLoaded;
        internal Dictionary<string, object> NameScope;

        public FrameworkElement() { Resources = new ResourceDictionary(); }

        public object FindName(string name)
        {
            for (var e = this; e != null; e = e.Parent) {
                object found;
                if (e.NameScope != null && e.NameScope.TryGetValue(name, out found)) return found;
            }
            return null;
        }

        internal virtual IEnumerable<FrameworkElement> VisualChildren { get { yield break; } }
        /// <summary>What the host's screen shows of this element beside its type and name.</summary>
        protected internal virtual string ScreenInfo { get { return null; } }
        internal void RaiseLoaded() { IsLoaded = true; var h = Loaded; if (h != null) h(this, new RoutedEventArgs()); }
        internal void RaiseSizeChanged() { var h = SizeChanged; if (h != null) h(this, new SizeChangedEventArgs()); }
        internal static FrameworkElement Adopt(FrameworkElement parent, object child)
        {
            var fe = child as FrameworkElement;
            if (fe != null) fe.Parent = parent;
            return fe;
        }
    }

    public class ResourceDictionary : Dictionary<object, object> { }

}

namespace System.Windows.Controls
{
    public class UIElementCollection : Collection<UIElement>
    {
        readonly FrameworkElement owner;
        internal UIElementCollection(FrameworkElement owner) { this.owner = owner; }
        /// <summary>
        /// Here an element that already has a parent is taken over without error, and removing it
        /// leaves Parent set, unlike Silverlight, which throws for an element already in another
        /// tree and clears the parent on removal.
        /// </summary>
        protected override void InsertItem(int index, UIElement item) { FrameworkElement.Adopt(owner, item); base.InsertItem(index, item); }
    }

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; }
        public object DefaultStyleKey { get; set; }
        internal FrameworkElement TemplateRoot;
        public Control() { IsEnabled = true; }
        public virtual void OnApplyTemplate() { }
        public bool ApplyTemplate()
        {
            if (TemplateRoot != null) return false;
            var names = new Dictionary<string, object>();
            TemplateRoot = XamlLoader.LoadTemplate(DefaultStyleKey as Type ?? GetType(), names);
            if (TemplateRoot == null) return false;
            TemplateRoot.Parent = this;
            TemplateRoot.NameScope = names;
            OnApplyTemplate();
            return true;
        }
        protected DependencyObject GetTemplateChild(string childName)
        {
            object found = null;
            if (TemplateRoot != null) TemplateRoot.NameScope.TryGetValue(childName, out found);
            return found as DependencyObject;
        }
        internal override IEnumerable<FrameworkElement> VisualChildren { get { if (TemplateRoot != null) yield return TemplateRoot; } }
    }

    public class ContentControl : Control
    {
        object content;
        public object Content { get { return content; } set { content = value; Adopt(this, value); } }
        internal override IEnumerable<FrameworkElement> VisualChildren { get { return base.VisualChildren.Concat(Enumerable.Repeat(content as FrameworkElement, content is FrameworkElement ? 1 : 0)); } }
    }

    public class UserControl : Control
    {
        UIElement content;
        public UIElement Content { get { return content; } set { content = value; Adopt(this, value); } }
        internal override IEnumerable<FrameworkElement> VisualChildren { get { if (content is FrameworkElement) yield return (FrameworkElement)content; } }
    }

    public class Panel : FrameworkElement
    {
        public UIElementCollection Children { get; private set; }
        public Panel() { Children = new UIElementCollection(this); }
        internal override IEnumerable<FrameworkElement> VisualChildren { get { return Children.OfType<FrameworkElement>(); } }
    }

    public class RowDefinition { }
    public class ColumnDefinition { }
    public class Grid : Panel
    {
        public List<RowDefinition> RowDefinitions { get; private set; }
        public List<ColumnDefinition> ColumnDefinitions { get; private set; }
        public Grid() { RowDefinitions = new List<RowDefinition>(); ColumnDefinitions = new List<ColumnDefinition>(); }
    }
    public class StackPanel : Panel { }

    public class TextBlock : FrameworkElement { public string Text { get; set; } }

    public class Image : FrameworkElement { public ImageSource Source { get; set; } }

    public class MediaElement : FrameworkElement
    {
        public Stretch Stretch { get; set; }
        public int NaturalVideoWidth { get; set; }
        public int NaturalVideoHeight { get; set; }
        public Uri Source { get; set; }
    }

    public class Button : Primitives.ButtonBase { }

    public class CheckBox : Primitives.ToggleButton { }

    public class SelectionChangedEventArgs : RoutedEventArgs { }
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class NotifyEventArgs : EventArgs
    {
        public NotifyEventArgs(string value) { Value = value; }
        public string Value { get; private set; }
    }

    /// <summary>Out-of-browser HTML view: nothing is drawn; the host shows what was loaded and called. The scripts
    /// of a page loaded as a string run (Jint) with a window whose message listeners get the host's page messages
    /// and whose external.notify raises ScriptNotify; what the script points an element's src at is shown.</summary>
    public class WebBrowser : FrameworkElement
    {
        const string PageWindow = "var __listeners = [];" +
            "var window = { addEventListener: function (t, f) { __listeners.push(f); }, attachEvent: function (t, f) { __listeners.push(f); }," +
            " external: { notify: function (s) { __notify(s); } } };" +
            "var document = { getElementById: function (id) { return { set src(u) { __show(u); } }; } };" +
            "function __post(o, d) { for (var i = 0; i < __listeners.length; i++) __listeners[i]({ origin: o, data: d }); }";
        Jint.Engine page;
        public event EventHandler<NotifyEventArgs> ScriptNotify;
        public event Navigation.LoadCompletedEventHandler LoadCompleted;
        public string Shown { get; private set; }
        public void NavigateToString(string html)
        {
            Shown = "(html, " + html.Length + " chars)";
            page = new Jint.Engine().SetValue("__notify", new Action<string>(RaiseScriptNotify))
                .SetValue("__show", new Action<string>(url => Shown = url)).Execute(PageWindow);
            // Only inline script blocks run, in document order, and scripts referenced by src or
            // the page's markup are never loaded or rendered, unlike Silverlight's WebBrowser,
            // which renders the whole page.
            foreach (Match m in Regex.Matches(html, "<script[^>]*>(.*?)</script>", RegexOptions.Singleline)) page.Execute(m.Groups[1].Value);
            Loaded(null);
        }
        public void Navigate(Uri uri) { Shown = uri.ToString(); page = null; Loaded(uri); }
        void Loaded(Uri uri)
        {
            Dispatcher.BeginInvoke(() => { var h = LoadCompleted; if (h != null) h(this, new Navigation.NavigationEventArgs(uri)); });
        }
        public object InvokeScript(string scriptName, params string[] args)
        {
            Host.Current.Print("[browser] " + scriptName + "(" + string.Join(", ", args) + ")");
            // Always returns null here, unlike Silverlight, which returns the script function's
            // result; after Navigate the page is null, so only the print happens.
            if (page != null) page.Invoke(scriptName, args);
            return null;
        }
        /// <summary>A message posted to the loaded page (from its frame), as the page's window receives it.</summary>
        internal void PostMessage(string origin, string data) { if (page != null) page.Invoke("__post", origin, data); }
        void RaiseScriptNotify(string value) { var h = ScriptNotify; if (h != null) h(this, new NotifyEventArgs(value)); }
    }

    /// <summary>A dialog over the window; the host lists open dialogs on screen.</summary>
    public class ChildWindow : ContentControl
    {
        public string Title { get; set; }
        bool? result;
        /// <summary>Setting it closes the dialog.</summary>
        public bool? DialogResult { get { return result; } set { result = value; Close(); } }
        public event EventHandler Closed;
        public void Show() { Visibility = Visibility.Visible; Host.Current.Dialogs.Add(this); }
        public void Close()
        {
            // No cancellable Closing event comes before Closed here, unlike Silverlight's
            // ChildWindow, where a Closing handler can stop the close.
            Host.Current.Dialogs.Remove(this);
            var h = Closed;
            if (h != null) h(this, EventArgs.Empty);
        }
    }

    /// <summary>The open dialog; its answer comes from the host's input (the launcher's pick command).</summary>
    public class OpenFileDialog
    {
        public bool Multiselect { get; set; }
        public IEnumerable<IO.FileInfo> Files { get; private set; }
        public bool? ShowDialog()
        {
            // No check that the call comes from a user-initiated event, unlike Silverlight, which
            // throws a SecurityException when the dialog is shown outside one.
            var picked = Host.Current.TakePicked();
            Host.Current.Print("[dialog] open file: " + (picked == null ? "cancelled" : string.Join(", ", picked)));
            if (picked == null) return false;
            var files = picked.Select(p => new IO.FileInfo(p)).ToList();
            Files = Multiselect ? files : files.Take(1);
            return true;
        }
    }

}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;
        internal virtual void OnClick() { var h = Click; if (h != null) h(this, new RoutedEventArgs()); }
    }
    public class ToggleButton : ButtonBase
    {
        public bool? IsChecked { get; set; }
        internal override void OnClick() { IsChecked = IsChecked != true; base.OnClick(); }
    }
}

namespace System.Windows
{
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2 }
    public enum MessageBoxButton { OK = 0, OKCancel = 1 }
    /// <summary>Printed by the host and answered OK at once.</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText) { return Show(messageBoxText, "", MessageBoxButton.OK); }
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Host.Current.Print("[message] " + (string.IsNullOrEmpty(caption) ? "" : caption + ": ") + messageBoxText.Replace(Environment.NewLine, " / "));
            return MessageBoxResult.OK;
        }
    }
}

namespace System.Windows.Input
{
    [Flags] public enum ModifierKeys { None = 0, Alt = 1, Control = 2, Shift = 4 }
    public static class Keyboard { public static ModifierKeys Modifiers { get { return Host.Current.Modifiers; } } }
    public class MouseEventArgs : RoutedEventArgs { }
    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
}

namespace System.Windows.Media
{
    public enum Stretch { None, Fill, Uniform, UniformToFill }
    public class ImageSource { }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; set; }
        public override string ToString() { return UriSource.ToString(); }
    }
}

namespace System.Windows.Media.Animation
{
    /// <summary>No animation.</summary>
    public class Storyboard
    {
        public void Begin() { }
    }
}

namespace System.Windows.Shapes
{
    public class Rectangle : FrameworkElement { }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; private set; }
    }
    public delegate void LoadCompletedEventHandler(object sender, NavigationEventArgs e);
}
