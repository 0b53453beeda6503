/*
 * Playlist item extended with a nullable index and a la_url string.
 */
using Microsoft.SilverlightMediaFramework.Core.Media;

namespace Garteria
{
	public class WSPlaylistItem : PlaylistItem
	{
		public int? index { get; set; }
		public string la_url { get; set; }
	}
}
