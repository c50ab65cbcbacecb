// Stand-in for the control system's console: PrintLine writes to the standard output, and
// PROGCOMMENTS is answered with the program comments that whoever plays the control system set.
using System;

namespace Crestron.SimplSharp {
	public static class CrestronConsole {
		public static string programComments = string.Empty;

		public static void PrintLine(string message) {
			Console.WriteLine(message);
		}

		public static bool SendControlSystemCommand(string command, ref string response) {
			if (command != "PROGCOMMENTS")
				return false;
			response = programComments;
			return true;
		}
	}
}
