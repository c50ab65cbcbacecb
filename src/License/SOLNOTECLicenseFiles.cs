using System.Reflection;

namespace SOLNOTEC.License {
	public static class SOLNOTECLicenseFiles {
		/// <summary>
		/// The assembly's version, or "" when it has none.
		/// </summary>
		public static string driverVersion(Assembly assembly) {
			return assembly?.GetName().Version?.ToString() ?? string.Empty;
		}
	}
}
