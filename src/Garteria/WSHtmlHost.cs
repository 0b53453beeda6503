using System.Windows.Browser;

namespace Garteria
{
	/// <summary>
	/// The in-browser licensing page: an HTML frame over the player in the hosting page.
	/// </summary>
	public class WSHtmlHost
	{
		private HtmlElement frame;
		private bool host_visible;
		private string navigation_url;

		public WSHtmlHost()
		{
			frame = HtmlPage.Document.CreateElement("iframe");
			frame.SetAttribute("id", "WSHtmlHost");
			frame.SetStyleAttribute("display", "none");
			HtmlPage.Document.Body.AppendChild(frame);
		}

		public bool HostVisible
		{
			get { return host_visible; }
			set {
				if (host_visible != value) {
					host_visible = value;
					frame.SetStyleAttribute("display", value ? "block" : "none");
				}
			}
		}

		public string NavigationUrl
		{
			get { return navigation_url; }
			set {
				navigation_url = value;
				frame.SetAttribute("src", value);
			}
		}
	}
}
