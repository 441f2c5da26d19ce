namespace AlreNor.Services.ExternalServices.Analytics
{
	public enum GAME_TYPE
	{
		STAGE,
		ENDLESS
	}

	/// <summary>
	/// The default value is the failure.
	/// </summary>
	public enum COMPLETION_STATUS
	{
		FAIL,
		COMPLETE
	}
}
