/*
 * Playlist plugin subclass that adds no members, so it behaves exactly as the base PlaylistPlugin.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.SilverlightMediaFramework.Core.Media;
using Microsoft.SilverlightMediaFramework.Core;
using Microsoft.SilverlightMediaFramework.Plugins;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using Microsoft.SilverlightMediaFramework.Utilities.Extensions;

namespace Garteria
{
	public class WSPlaylistPlugin : PlaylistPlugin
	{
	}
}
