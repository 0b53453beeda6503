using System.Windows;
using System.Windows.Controls;

namespace Garteria
{
	/// <summary>
	/// The player with its licensing UI: out of browser the WebBrowser page, in the browser WSHtmlHost.
	/// </summary>
	public partial class PlayerPage : UserControl
	{
		public PlayerPage()
		{
			InitializeComponent();
			this.player.SetUIElements(this.tbInfo, this.wbContainer, this.wbHost, Application.Current.IsRunningOutOfBrowser ? null : new WSHtmlHost());
		}

		public WSPlayer Player
		{
			get { return this.player; }
		}
	}
}
