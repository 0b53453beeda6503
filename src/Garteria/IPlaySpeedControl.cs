namespace Garteria
{
	/// <summary>
	/// The play speed range that the speed buttons stay inside.
	/// </summary>
	public interface IPlaySpeedControl
	{
		decimal Minimum { get; }
		decimal Maximum { get; }
	}
}
