namespace DLPlayer
{
	/// <summary>
	/// Replaces where the licence of a protected file is checked; la_url stays when it returns false.
	/// </summary>
	public interface ILaUrlOverride
	{
		bool GetLaUrlOverride(ref string new_la_url, string la_url, string content_distributor, string cid);
	}
}
