/*
 * Takes a folder and, optionally, six SMTP settings, then subscribes the single monitor to every
 * detection kind and waits for Enter. Each event becomes one printed line. When an emailer exists,
 * the same line is also mailed to the one TO address, and a failed send is printed instead of
 * thrown.
 */
using System;
using System.IO;
using TfsSdkDemo;

namespace TfsSdkDemo.Example{
	/// <summary>
	/// Watches one folder and prints a line for every file event; given SMTP settings, it also
	/// mails each one.
	/// </summary>
	static class Program{
		static int Main (string[] args){
			if (args.Length != 1 && args.Length != 7) {
				Console.Error.WriteLine ("usage: FOLDER [SMTP_HOST PORT FROM PASSWORD TO SSL]");
				return 2;
			}
			Emailer emailer = null;
			// Argument order maps to Emailer(from, password, port, host, ssl); a malformed port or
			// SSL flag throws here.
			if (args.Length == 7)
				emailer = new Emailer (args [3], args [4], int.Parse (args [2]), args [1], bool.Parse (args [6]));
			TfsDemo monitor;
			try {
				monitor = TfsDemo.getInstance (param => {
					string line = param.detectionType + " " + param.Path;
					if (param.detectionType == TfsDemo.DetectionType.Renamed)
						line += " (was " + param.oldPath + ")";
					line += " by " + param.userName;
					Console.WriteLine (line);
					if (emailer != null) {
						try {
							emailer.Send ("TfsSdkDemo: " + param.detectionType, line, new[] { args [5] });
						} catch (Exception ex) {
							Console.Error.WriteLine ("mail not sent: " + ex.Message);
						}
					}
				}, args [0]);
			} catch (DirectoryNotFoundException ex) {
				Console.Error.WriteLine (ex.Message);
				return 1;
			}
			foreach (TfsDemo.DetectionType kind in Enum.GetValues (typeof (TfsDemo.DetectionType)))
				monitor.addNotification (kind);
			monitor.startMonitoring ();
			Console.WriteLine ("Watching " + args [0] + "; press Enter to stop.");
			// Workers are background threads, so returning ends the program.
			Console.ReadLine ();
			return 0;
		}
	}
}
