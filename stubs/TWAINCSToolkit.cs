// A stand-in for the TWAIN Working Group's C# toolkit, the TWAIN Data Source Manager and a
// scanner, none of which this machine has. Own code written from TwainDlmSorterPage's calls,
// with only the members it uses. The sources are the subfolders of $TWAIN_DS_DIR that hold a
// source.txt: its first line is the identity, each further line a capability
// "name,container,type,value"; every other file is an image side, fed in ordinal name order.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace TWAINWorkingGroup
{
	public class TWAIN
	{
		public enum STS
		{
			SUCCESS,
			BADPROTOCOL,
			SEQERROR,
			CAPUNSUPPORTED,
			NODS
		}
	}
}

namespace TWAINWorkingGroupToolkit
{
	using TWAINWorkingGroup;

	public class TWAINCSToolkit
	{
		public enum MSG
		{
			ENDXFER,
			RESET
		}

		public delegate MSG ReportImageDelegate(string a_szTag, string a_szDg, string a_szDat, string a_szMsg, TWAIN.STS a_sts,
			Bitmap a_bitmap, string a_szFile, string a_szTwimageinfo, byte[] a_abImage, Int32 a_iImageOffset);
		public delegate void RunInUiThreadDelegate(object a_object, Action a_action);

		private readonly ReportImageDelegate m_reportImage;
		private readonly RunInUiThreadDelegate m_runInUiThread;
		private readonly object m_uiObject;
		private string m_szSourceDir;
		private Dictionary<string, string> m_caps;
		private volatile bool m_feeding;

		public TWAINCSToolkit(IntPtr a_hwnd, object a_writeOutput, ReportImageDelegate a_reportImage, object a_setMessageFilter,
			string a_szManufacturer, string a_szProductFamily, string a_szProductName, ushort a_protocolMajor, ushort a_protocolMinor,
			string[] a_aszSupportedGroups, string a_szCountry, string a_szInfo, string a_szLanguage, ushort a_versionMajor,
			ushort a_versionMinor, bool a_useLegacyDsm, bool a_useCallbacks, RunInUiThreadDelegate a_runInUiThread, object a_uiObject)
		{
			m_reportImage = a_reportImage;
			m_runInUiThread = a_runInUiThread;
			m_uiObject = a_uiObject;
		}

		private static string Root
		{
			get { return Environment.GetEnvironmentVariable("TWAIN_DS_DIR") ?? ""; }
		}

		// The installed sources' names, the first as the default; null when there is none.
		public string[] GetDrivers(ref string a_szDefault)
		{
			if (!Directory.Exists(Root))
				return null;
			string[] names = Directory.GetDirectories(Root).Where(d => File.Exists(Path.Combine(d, "source.txt")))
				.Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
			if (names.Length == 0)
				return null;
			a_szDefault = names[0];
			return names;
		}

		public TWAIN.STS Send(string a_szDg, string a_szDat, string a_szMsg, ref string a_szData, ref string a_szStatus)
		{
			if (a_szMsg == "MSG_OPENDS")
			{
				string file = Path.Combine(Root, a_szData, "source.txt");
				if (!File.Exists(file))
					return TWAIN.STS.NODS;
				string[] lines = File.ReadAllLines(file);
				m_caps = lines.Skip(1).ToDictionary(l => l.Split(',')[0]);
				m_szSourceDir = Path.GetDirectoryName(file);
				a_szData = lines[0];
				return TWAIN.STS.SUCCESS;
			}
			if (m_caps == null)
				return TWAIN.STS.SEQERROR;

			switch (a_szMsg)
			{
				case "MSG_SET":
				case "MSG_GETCURRENT":
					string name = a_szData.Split(',')[0];
					if (!m_caps.ContainsKey(name))
						return TWAIN.STS.CAPUNSUPPORTED;
					if (a_szMsg == "MSG_SET")
						m_caps[name] = a_szData;
					else
						a_szData = m_caps[name];
					return TWAIN.STS.SUCCESS;
				case "MSG_ENABLEDS":
					string[] sides = Directory.GetFiles(m_szSourceDir).Where(f => Path.GetFileName(f) != "source.txt")
						.OrderBy(f => f, StringComparer.Ordinal).ToArray();
					m_feeding = true;
					new Thread(() => Feed(sides)) { IsBackground = true }.Start();
					return TWAIN.STS.SUCCESS;
				case "MSG_DISABLEDS":
					if (!m_feeding)
						return TWAIN.STS.SEQERROR;
					m_feeding = false;
					return TWAIN.STS.SUCCESS;
			}
			return TWAIN.STS.BADPROTOCOL;
		}

		// Hands each side to ReportImage on the UI thread, then a null bitmap to end the transfer.
		private void Feed(string[] a_aszSides)
		{
			foreach (string file in a_aszSides)
			{
				using (Bitmap bitmap = new Bitmap(file))
				{
					if (!m_feeding || Report(bitmap) == MSG.RESET)
						return;
				}
			}
			Report(null);
		}

		private MSG Report(Bitmap a_bitmap)
		{
			MSG msg = MSG.ENDXFER;
			m_runInUiThread(m_uiObject, () => msg = m_reportImage(null, null, null, null, TWAIN.STS.SUCCESS, a_bitmap, null, null, null, 0));
			return msg;
		}
	}
}
