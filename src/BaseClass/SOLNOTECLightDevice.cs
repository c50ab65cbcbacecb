using System;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A light as the control system sees it; a driver sets its state and implements its commands.
	/// </summary>
	public abstract class SOLNOTECLightDevice
	{
		/// <summary>
		/// Device levels that I (0-1) maps to.
		/// </summary>
		public class Scale
		{
			public int deviceMin;
			public int deviceMax;
		}

		public Action<string> onConsole;
		public Action<string, Exception> onException;

		public int Number { get; protected set; }
		public int Index { get; protected set; }
		public string ID { get; protected set; }
		public string Name { get; set; }
		public string Manufacturer { get; protected set; }
		public string Model { get; protected set; }
		public bool isDimmable { get; protected set; }
		public Scale IScale { get; } = new Scale();
		/// <summary>
		/// Milliseconds per unit of the ramp time the control system gives.
		/// </summary>
		public int TTunitMs { get; protected set; }
		/// <summary>
		/// Ramp time in milliseconds.
		/// </summary>
		public int TT { get; set; }
		public bool isAvailable { get; protected set; }
		public bool isInitialized { get; protected set; }
		public bool isOn { get; protected set; }
		/// <summary>
		/// Intensity 0-1.
		/// </summary>
		public double I { get; set; }

		public abstract void setOn();
		public abstract void setOff();
		public abstract void setI();
		public abstract void setIntUp();
		public abstract void setIntDown();
		public abstract void setIntStop();
	}
}
