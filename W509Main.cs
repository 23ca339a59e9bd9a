/*
 * Entry point that enables visual styles and runs the main form with the command-line arguments.
 */
using System;
using System.Windows.Forms;

namespace W509CS {
	static class Program {
		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main(string[] Args) {
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new FormMain(Args));
		}
	}
}
