/*
 * Abstract window that each sorter page derives from, with five commands; Program runs each one on
 * the page's UI thread, and pages report their results through WscEvents.
 */
using System.Windows.Forms;

namespace CaptureNET.SorterPages
{
	// *******************************************************
	// * The window every sorter page derives from
	// *******************************************************
	internal abstract class BaseSorterPage : Form
	{
		public abstract void Initialize(InitReqMessage msg);
		public abstract void GetScanInfo();
		public abstract void StartScan();
		public abstract void StopScan();
		public abstract void Shutdown();
	}
}
