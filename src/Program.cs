using System;
using System.Threading;
using System.Windows.Forms;

using CaptureNET.SorterPages;

namespace CaptureNET
{
	internal static class Program
	{
		// *******************************************************
		// * Start: runs the sorter page, prints what it reports and feeds it typed commands
		// *******************************************************
		[STAThread]
		private static void Main()
		{
			BaseSorterPage page = new TwainDlmSorterPage();

			WscEvents.Error += (sender, code, message) => Print("Error", code, message);
			WscEvents.Init += (sender, success, message) => Print("Init", success, message);
			WscEvents.ScanInfo += (sender, success, message, make, model, serialNumber, apiVersion, release, osVersion) =>
				Print("ScanInfo", success, message, make, model, serialNumber, apiVersion, release, osVersion);
			WscEvents.StartScan += (sender, success, message) => Print("StartScan", success, message);
			WscEvents.StopScan += (sender, success, message) => Print("StopScan", success, message);
			WscEvents.Shutdown += (sender, success, message) =>
			{
				Print("Shutdown", success, message);
				Application.ExitThread();
			};
			WscEvents.ScanItemReady += (sender, item) => Print("ScanItemReady", item.m_nItemNum, item.m_nSequenceNum,
				item.m_strMicrLine, item.m_pBWFrontImgBuf?.Length, item.m_pBWBackImgBuf?.Length);

			page.Load += (sender, e) => new Thread(() => ReadCommands(page)) { IsBackground = true }.Start();
			// The program ends when the page closes, and again after the Shutdown event: a message box
			// that Shutdown shows after Close can take the first quit.
			page.FormClosed += (sender, e) => Application.ExitThread();
			page.Show();
			Application.Run();
		}

		private static void Print(string name, params object[] args)
		{
			Console.WriteLine(name + ": " + string.Join(" | ", args));
		}

		// One command a line, each run on the page's UI thread.
		private static void ReadCommands(BaseSorterPage page)
		{
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				Action command = null;
				switch (words.Length > 0 ? words[0] : "")
				{
					case "init":
						InitReqMessage msg = new InitReqMessage();
						msg.m_seqStart = int.Parse(words[1]);
						msg.m_nSequenceIncrement = int.Parse(words[2]);
						msg.m_reformatBool = words.Length > 3 && words[3] == "png";
						command = () => page.Initialize(msg);
						break;
					case "info":
						command = page.GetScanInfo;
						break;
					case "start":
						command = page.StartScan;
						break;
					case "stop":
						command = page.StopScan;
						break;
					case "shutdown":
						command = page.Shutdown;
						break;
				}
				if (command != null)
					page.Invoke(command);
			}
		}
	}
}
