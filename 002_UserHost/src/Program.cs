using System;
using System.Windows.Forms;
using UserHost.view;
namespace UserHost {
	static class Program {
		/// <summary>
		/// Windows Forms and the COM-based video player need a single-threaded apartment on the UI
		/// thread.
		/// </summary>
		[STAThread]
		static void Main() {
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new UserMainForm());
		}
	}
}
