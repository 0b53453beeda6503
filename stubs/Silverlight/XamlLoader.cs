// Stand-in for Silverlight 5's run-time XAML parser: builds an element tree from the markup that the
// markup step (Markup.targets) embedded: elements, plain attributes, events wired to the root's methods,
// x:Name, property elements, {Binding} paths, and control templates from the assembly's Themes/Generic.xaml.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace System.Windows
{
    internal static class XamlLoader
    {
        static readonly XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";

        internal static XElement ReadResource(Assembly asm, string path)
        {
            using (var s = asm.GetManifestResourceStream(path)) {
                if (s == null) throw new FileNotFoundException("no markup resource " + path + " in " + asm.GetName().Name);
                return XElement.Load(s);
            }
        }

        internal static void LoadInto(FrameworkElement root, XElement xml)
        {
            var names = new Dictionary<string, object>();
            Build(xml, root, root, names);
            root.NameScope = names;
        }

        /// <summary>The template of the Style whose TargetType names the control's type, or null.</summary>
        internal static FrameworkElement LoadTemplate(Type type, Dictionary<string, object> names)
        {
            if (type.Assembly.GetManifestResourceInfo("Themes/Generic.xaml") == null) return null;
            var style = ReadResource(type.Assembly, "Themes/Generic.xaml").Elements().FirstOrDefault(e => e.Name.LocalName == "Style"
                && ((string)e.Attribute("TargetType") ?? "").Split(':').Last() == type.Name);
            var template = style == null ? null : style.Descendants().FirstOrDefault(e => e.Name.LocalName == "ControlTemplate");
            return template == null ? null : (FrameworkElement)Build(template.Elements().First(), null, null, names);
        }

        static Type Resolve(XName name)
        {
            string ns = name.NamespaceName;
            if (ns.StartsWith("clr-namespace:")) {
                string full = ns.Substring(14).Split(';')[0] + "." + name.LocalName;
                return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(full)).First(t => t != null);
            }
            return typeof(XamlLoader).Assembly.GetTypes().First(t => t.IsPublic && t.Name == name.LocalName && t.Namespace.StartsWith("System.Windows"));
        }

        static object Build(XElement el, object instance, FrameworkElement eventRoot, Dictionary<string, object> names)
        {
            var type = instance != null ? instance.GetType() : Resolve(el.Name);
            var obj = instance ?? Activator.CreateInstance(type);
            foreach (var attr in el.Attributes()) {
                string local = attr.Name.LocalName;
                // Attached properties such as Grid.Row are skipped here, whereas Silverlight's
                // parser sets them.
                if (attr.IsNamespaceDeclaration || local.Contains('.')) continue;
                if (local == "Name" && (attr.Name.Namespace == x || attr.Name.Namespace == XNamespace.None)) {
                    names[attr.Value] = obj;
                    if (obj is FrameworkElement) ((FrameworkElement)obj).Name = attr.Value;
                    continue;
                }
                if (attr.Name.Namespace == x) continue;
                var ev = type.GetEvent(local);
                if (ev != null) {
                    if (eventRoot == null) continue;
                    var method = eventRoot.GetType().GetMethod(attr.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, eventRoot, method));
                    continue;
                }
                var prop = type.GetProperty(local);
                if (prop != null && prop.CanWrite) prop.SetValue(obj, Convert(attr.Value, prop.PropertyType));
            }
            foreach (var child in el.Elements()) {
                if (child.Name.LocalName.Contains('.')) {
                    var prop = type.GetProperty(child.Name.LocalName.Split('.')[1]);
                    var current = prop.GetValue(obj);
                    foreach (var item in child.Elements()) {
                        var value = Build(item, null, eventRoot, names);
                        if (current is IDictionary) ((IDictionary)current)[(string)item.Attribute(x + "Key") ?? (string)item.Attribute(x + "Name")] = value;
                        else if (current is IList) ((IList)current).Add(value);
                        else prop.SetValue(obj, value);
                    }
                } else {
                    var value = Build(child, null, eventRoot, names);
                    if (obj is Panel) ((Panel)obj).Children.Add((UIElement)value);
                    else if (obj is UserControl) ((UserControl)obj).Content = (UIElement)value;
                    else if (obj is ContentControl) ((ContentControl)obj).Content = value;
                    else throw new NotSupportedException(type.Name + " takes no content");
                }
            }
            return obj;
        }

        static object Convert(string s, Type t)
        {
            if (t == typeof(string) || t == typeof(object)) return s;
            if (t == typeof(Binding)) {
                // Only the path of a {Binding} is kept, and anything after the first comma (Mode,
                // Converter and the like) is dropped, whereas Silverlight applies those settings.
                return new Binding(s.Trim('{', '}').Split(',')[0].Substring("Binding".Length).Trim());
            }
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(double)) return s == "Auto" ? double.NaN : double.Parse(s, CultureInfo.InvariantCulture);
            if (t == typeof(bool) || t == typeof(int)) return System.Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
            if (t == typeof(Uri)) return new Uri(s, UriKind.RelativeOrAbsolute);
            if (t == typeof(ImageSource)) return new BitmapImage(new Uri(s, UriKind.RelativeOrAbsolute));
            if (t == typeof(Thickness)) {
                var v = s.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                return v.Length == 1 ? new Thickness(v[0]) : new Thickness(v[0], v[1], v[2], v[3]);
            }
            // Value types outside this list throw here, whereas Silverlight converts markup
            // through type converters, for brushes and colours among others.
            throw new NotSupportedException("markup value for " + t.Name);
        }
    }
}
