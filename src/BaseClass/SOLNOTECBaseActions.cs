using System;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// Events that a driver raises to its caller, and the address it talks to.
	/// </summary>
	public class SOLNOTECBaseActions : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<string> onError;
		public Action onInvalidIP;
		public Action onBegin;
		public Action<object> onAdd;
		public Action<object> onUpdate;
		public Action onEnd;

		public string Address { get; set; } = string.Empty;

		/// <summary>
		/// No event is raised after disposal.
		/// </summary>
		public virtual void Dispose()
		{
			onConsole = null;
			onException = null;
			onError = null;
			onInvalidIP = null;
			onBegin = null;
			onAdd = null;
			onUpdate = null;
			onEnd = null;
		}
	}
}
