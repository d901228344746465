/*
 * Runs a frmDnD form built from the command-line arguments as the main window.
 */
using System;
using System.Windows.Forms;

namespace AppxTools {
	static class Program {
		[STAThread]
		static void Main(string[] args) {
			Application.Run(new frmDnD(args));
		}
	}
}
