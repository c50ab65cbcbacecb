namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// What a weather sensor reads.
	/// </summary>
	public enum SOLNOTECWeatherSensorKind
	{
		Temperature,
		Humidity,
		Value,
		Wet
	}
}
