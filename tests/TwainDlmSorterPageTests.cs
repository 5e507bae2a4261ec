/*
 * Drives a TwainDlmSorterPage against the stub toolkit. Each test writes a source folder under a
 * new temporary directory, points TWAIN_DS_DIR at it, calls page methods directly and then checks
 * what the WscEvents handlers recorded. Those handlers are attached once in the static constructor
 * and fill two static lists, which each instance constructor clears. Because the lists are shared,
 * the tests cannot run in parallel, and the assembly attribute turns parallel runs off. Scans
 * finish asynchronously, so ScanTwoItems pumps the message loop until two items arrive or ten
 * seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using CaptureNET.SorterPages;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaptureNET.Tests
{
	// *******************************************************
	// * TwainDlmSorterPage through the stand-in in stubs/, on a source made in a temporary folder
	// *******************************************************
	public class TwainDlmSorterPageTests : IDisposable
	{
		/// <summary>
		/// The stub hands this line back on open; the Info test reads make, model and version 2.4
		/// from it, and a shorter identity in the failure theory makes the page's parsing index out
		/// of range.
		/// </summary>
		private const string Identity = "0,1,0,ENGLISH_USA,USA,2.4,test source,Test Make,Test Model";
		/// <summary>
		/// Capabilities in the stub's name,container,type,value form; CAP_SERIALNUMBER supplies
		/// SN-7, and the failure case that leaves out CAP_INDICATORS depends on this list.
		/// </summary>
		private const string Caps = "ICAP_XFERMECH,TWON_ONEVALUE,TWTY_UINT16,0\nCAP_INDICATORS,TWON_ONEVALUE,TWTY_BOOL,1\n"
			+ "CAP_SERIALNUMBER,TWON_ONEVALUE,TWTY_STR255,SN-7";
		private static readonly List<string> s_events = new List<string>();
		private static readonly List<ScanItemReadyEventArgs> s_items = new List<ScanItemReadyEventArgs>();
		/// <summary>
		/// A GUID-named folder for each test instance, so one test's sources never reach another;
		/// Dispose deletes it recursively.
		/// </summary>
		private readonly string m_dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		private TwainDlmSorterPage m_page;

		/// <summary>
		/// The handlers are attached once per process, so constructing each test instance never
		/// adds duplicate subscriptions or doubled entries.
		/// </summary>
		static TwainDlmSorterPageTests()
		{
			WscEvents.Error += (sender, code, message) => s_events.Add("Error " + code + " " + message);
			WscEvents.Init += (sender, success, message) => s_events.Add("Init " + success + " " + message);
			WscEvents.ScanInfo += (sender, success, message, make, model, serialNumber, apiVersion, release, osVersion) =>
				s_events.Add(string.Join("|", "Info", success, make, model, serialNumber, apiVersion, osVersion));
			WscEvents.StartScan += (sender, success, message) => s_events.Add("Start " + success);
			WscEvents.StopScan += (sender, success, message) => s_events.Add("Stop " + success);
			WscEvents.Shutdown += (sender, success, message) => s_events.Add("Shutdown " + success);
			WscEvents.ScanItemReady += (sender, item) => s_items.Add(item);
		}

		public TwainDlmSorterPageTests()
		{
			s_events.Clear();
			s_items.Clear();
			// The stub reads this variable on every lookup, so setting it here points source
			// discovery at this test's folder.
			Environment.SetEnvironmentVariable("TWAIN_DS_DIR", m_dir);
		}

		public void Dispose()
		{
			m_page?.Dispose();
			Directory.Delete(m_dir, true);
		}

		/// <summary>
		/// When identity is null, no source folder is written and the stub finds no drivers.
		/// Otherwise four 8x8 bitmaps, each with a black pixel at a different spot, become side0 to
		/// side3, which are fed in ordinal name order.
		/// </summary>
		private void Init(string identity = Identity, string caps = Caps, bool png = true)
		{
			if (identity != null)
			{
				string source = Directory.CreateDirectory(Path.Combine(m_dir, "ds")).FullName;
				File.WriteAllText(Path.Combine(source, "source.txt"), identity + "\n" + caps);
				for (int side = 0; side < 4; side++)
				{
					using (Bitmap bitmap = new Bitmap(8, 8))
					{
						bitmap.SetPixel(side, side, Color.Black);
						bitmap.Save(Path.Combine(source, "side" + side + ".bmp"), ImageFormat.Bmp);
					}
				}
			}
			m_page = new TwainDlmSorterPage();
			m_page.Show();
			// Sequence start 500 with increment 5 leads to items 505 and 510 in the scan test, so
			// the first item already carries one increment.
			m_page.Initialize(new InitReqMessage { m_seqStart = 500, m_nSequenceIncrement = 5, m_reformatBool = png });
		}

		private void ScanTwoItems()
		{
			m_page.StartScan();
			Stopwatch watch = Stopwatch.StartNew();
			// DoEvents lets the reports that the stub's feed thread runs on the UI thread execute;
			// the ten-second limit stops a stalled scan from hanging the test.
			while (s_items.Count < 2 && watch.ElapsedMilliseconds < 10000)
				Application.DoEvents();
		}

		[Fact]
		public void Init_ReportsSuccess()
		{
			Init();
			Assert.Equal(new[] { "Init True WebScan TWAIN DLM interface initialized successfully." }, s_events);
		}

		[Fact]
		public void Info_ReportsTheSourcesIdentityAndSerialNumber()
		{
			Init();
			m_page.GetScanInfo();
			Assert.Equal("Info|True|Test Make|Test Model|SN-7|2.4|" + Environment.OSVersion, s_events.Last());
		}

		[Theory]
		[InlineData(true, new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' })]
		[InlineData(false, new byte[] { (byte)'I', (byte)'I', 42, 0 })]
		public void Start_PairsSidesIntoNumberedItems(bool png, byte[] signature)
		{
			Init(png: png);
			ScanTwoItems();
			Assert.Equal("Start True", s_events.Last());
			// Four sides pair front and back into two items, numbered 1 and 2.
			Assert.Equal(new[] { 1, 2 }, s_items.Select(item => item.m_nItemNum));
			Assert.Equal(new[] { 505, 510 }, s_items.Select(item => item.m_nSequenceNum));
			foreach (ScanItemReadyEventArgs item in s_items)
			{
				// Each buffer begins with the PNG or the little-endian TIFF signature, chosen by
				// m_reformatBool.
				Assert.Equal(signature, item.m_pBWFrontImgBuf.Take(4));
				Assert.Equal(signature, item.m_pBWBackImgBuf.Take(4));
			}
			// Reported items are not kept.
			Assert.Empty((System.Collections.IList)typeof(TwainDlmSorterPage).GetField("itemArgsList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_page));
		}

		[Fact]
		public void Stop_ReportsSuccess()
		{
			Init();
			m_page.StopScan();
			Assert.Equal("Stop True", s_events.Last());
		}

		[Fact]
		public void Shutdown_AfterAScan_ReportsSuccess()
		{
			Init();
			ScanTwoItems();
			m_page.Shutdown();
			Assert.Equal("Shutdown True", s_events.Last());
		}

		[Fact]
		public void Shutdown_BeforeAScan_ReportsTheRefusedDisable()
		{
			Init();
			// The page shows a message box first: close it once it is up.
			using (Timer timer = new Timer { Interval = 200 })
			{
				// Closes every open form except the page, which catches the message box that
				// Shutdown shows before returning; the timer ticks inside that box's own message
				// loop.
				timer.Tick += (sender, e) => Application.OpenForms.Cast<Form>().Where(form => form != m_page).ToList().ForEach(form => form.Close());
				timer.Start();
				m_page.Shutdown();
			}
			// With no scan running, nothing is feeding, so the stub refuses MSG_DISABLEDS and
			// Shutdown reports failure.
			Assert.Equal("Shutdown False", s_events.Last());
		}

		[Theory]
		[InlineData(null, null, "No TWAIN drivers are installed.")]
		[InlineData(Identity, "ICAP_XFERMECH,TWON_ONEVALUE,TWTY_UINT16,0", "Could not set the indicator capability.")]
		[InlineData("0,1,0,Make,Model", Caps, "Index was outside the bounds of the array.")]
		public void Init_Failures_ReportInitFailure(string identity, string caps, string reason)
		{
			Init(identity, caps);
			// Each failure raises Error with code 200 first and then Init False, and both carry
			// the Initialize Error prefix.
			Assert.StartsWith("Error 200 Initialize Error: ", s_events.First());
			Assert.StartsWith("Init False Initialize Error: " + reason, s_events.Last());
		}

		[Theory]
		[InlineData(true, "Start False")]
		[InlineData(false, "Shutdown True")]
		public void BeforeInit_StartFailsAndShutdownCloses(bool start, string expected)
		{
			// The page here is neither shown nor initialized, so StartScan must fail while
			// Shutdown still succeeds.
			m_page = new TwainDlmSorterPage();
			if (start)
				m_page.StartScan();
			else
				m_page.Shutdown();
			Assert.Equal(new[] { expected }, s_events);
		}
	}
}
