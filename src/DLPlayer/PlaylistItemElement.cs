using System;

namespace DLPlayer
{
	/// <summary>
	/// One row of the playlist screen; Position is the row's own resume point.
	/// </summary>
	public class PlaylistItemElement
	{
		public string Title { get; set; }
		public string FullName { get; set; }
		public TimeSpan? Position { get; set; }
	}
}
