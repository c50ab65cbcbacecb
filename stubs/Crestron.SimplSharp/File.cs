// Stand-in for the control system's file access: a control-system path such as \user\debug is
// looked up under the current folder (user/debug).
namespace Crestron.SimplSharp.CrestronIO {
	public static class File {
		public static bool Exists(string path) {
			return System.IO.File.Exists(path.Replace('\\', '/').TrimStart('/'));
		}
	}
}
