namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// Snapshot of a weather sensor.
	/// </summary>
	public class SOLNOTECWeatherSensor
	{
		string _id = string.Empty;
		string _name = string.Empty;
		SOLNOTECWeatherSensorKind _kind;
		/// <summary>
		/// Defaults to absent, in which case ToString appends " IS NOT PRESENT" after the kind.
		/// </summary>
		bool _isPresent = false;

		double _temperature;

		/// <summary>
		/// -1 marks an unknown humidity, and it is printed as is, so ToString shows "humidity=-1%".
		/// </summary>
		long _humidity = -1;

		double _value;

		/// <summary>
		/// Defaults to false, so a sensor never updated reads as dry.
		/// </summary>
		bool _isWet = false;

		/// <summary>
		/// Defines a new weather sensor.
		/// </summary>
		public SOLNOTECWeatherSensor() { }

		/// <summary>
		/// Stable sensor identifier
		/// </summary>
		public string id
		{
			get { return _id; }
			set { _id = value; }
		}

		/// <summary>
		/// Display name
		/// </summary>
		public string name
		{
			get { return _name; }
			set { _name = value; }
		}

		/// <summary>
		/// Sensor kind
		/// </summary>
		public SOLNOTECWeatherSensorKind kind
		{
			get { return _kind; }
			set { _kind = value; }
		}

		/// <summary>
		/// True when the sensor is present
		/// </summary>
		public bool isPresent
		{
			get { return _isPresent; }
			set { _isPresent = value; }
		}

		/// <summary>
		/// Temperature
		/// </summary>
		public double temperature
		{
			get { return _temperature; }
			set { _temperature = value; }
		}

		/// <summary>
		/// Relative humidity in percent or -1
		/// </summary>
		public long humidity
		{
			get { return _humidity; }
			set { _humidity = value; }
		}

		/// <summary>
		/// Native sensor value
		/// </summary>
		public double value
		{
			get { return _value; }
			set { _value = value; }
		}

		/// <summary>
		/// True when the sensor reports wet conditions
		/// </summary>
		public bool isWet
		{
			get { return _isWet; }
			set { _isWet = value; }
		}

		/// <summary>
		/// Human readable sensor description.
		/// </summary>
		/// <returns>Sensor identifier, state, and available readings.</returns>
		public override string ToString()
		{
			// Readings are printed whether or not the sensor is present, so an absent sensor still
			// shows its stored or default values.
			return string.Format("Weather Sensor {0} {1} kind={2}{3} temperature={4}℃ humidity={5}% value={6} wet={7}",
				id, name, kind, isPresent ? string.Empty : " IS NOT PRESENT",
				temperature, humidity, value, isWet);
		}

	}
}
