using System;

namespace Garteria
{
	/// <summary>
	/// The aspect ratio to show a picture at, or null to keep its own.
	/// </summary>
	public interface IFixAspectRatio
	{
		Tuple<int, int> GetOverrideAspectRatio(string license_url, int width, int height);
	}
}
