/*
 * Drives a TWAIN scanner from a Windows Forms page through the TWAIN toolkit and reports results
 * as WscEvents. Initialize builds the toolkit, opens the data source, sets memory transfer, turns
 * off indicators and caches identity and serial-number strings. StartScan enables the source
 * without its own UI, and the toolkit then calls ReportImage once per bitmap. Successive bitmaps
 * are paired as front and back into one item, which is sent through OnScanItemReady. Shutdown sets
 * isClosing so that late callbacks are reset, closes the window, and disables the source only if
 * it was opened. Initialize must run first, because twainToolkit and initMsg stay null until then.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;

using TWAINWorkingGroup;
using TWAINWorkingGroupToolkit;

namespace CaptureNET.SorterPages
{
	internal class TwainDlmSorterPage : BaseSorterPage
	{
		// Data Members
		private InitReqMessage initMsg = null;
		/// <summary>
		/// Created in Initialize. Until then StartScan's Send throws, and that exception is caught
		/// there and reported as a failed start.
		/// </summary>
		private TWAINCSToolkit twainToolkit = null;
		/// <summary>
		/// Set only after MSG_OPENDS succeeds, and never cleared. Shutdown reads it to decide
		/// whether MSG_DISABLEDS is sent, even when a later Initialize step failed.
		/// </summary>
		private bool tkOpenBool;
		/// <summary>
		/// Set by Shutdown and never reset, so every later ReportImage call returns RESET.
		/// </summary>
		private bool isClosing;
		/// <summary>
		/// True means the next bitmap starts a new item. False means it is the back of the pending
		/// item.
		/// </summary>
		private bool isFrontImg;
		/// <summary>
		/// Counts front images since construction. StartScan does not reset it, so numbering
		/// continues across scans.
		/// </summary>
		private int itemNum;
		private bool shutdownCalled;
		/// <summary>
		/// Holds the item whose front has arrived while its back is pending. It is cleared after
		/// each report, so it has at most one entry.
		/// </summary>
		List<ScanItemReadyEventArgs> itemArgsList = null;

		// Close delegate for the window, so it can be called by the lib still running
		private delegate void CloseDelegate();
		/// <summary>
		/// Used by Shutdown through Invoke when it runs off the form's thread.
		/// </summary>
		private void Del_Close()
		{
			Close();
		}

		// Properties
		public string statusString { get; set; }
		public string makeString { get; set; }
		public string modelString { get; set; }
		public string snString { get; set; }
		public string apiVerString { get; set; }
		public string releaseString { get; set; }
		public string osVerString { get; set; }

		// *******************************************************
		// * Constructor
		// *******************************************************
		public TwainDlmSorterPage()
		{
			InitializeComponent();
			this.Text = "TWAIN Sorter Page";
			itemNum = 0;
			tkOpenBool = false;
			isClosing = false;
			isFrontImg = true;
		}

		// *******************************************************
		// * Sorter Interface methods
		// *******************************************************
		public override void Initialize(InitReqMessage msg)
		{
			try
			{
				initMsg = msg;

                // Passes the window handle, ReportImage as the image callback, the application
                // identity strings, the assembly's Major and Build numbers as version, and
                // RunInUiThread with this page as its target control.
                twainToolkit = new TWAINCSToolkit(this.Handle, null, new TWAINCSToolkit.ReportImageDelegate(ReportImage), null, "ExampleVendor", "DirectLink Merchant", "WebScan",
						2, 3, new string[] { "DF_APP2", "DG_CONTROL", "DG_IMAGE" }, "USA", "testing...", "ENGLISH_USA",
						(ushort)System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major,
						(ushort)System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Build, false, true, RunInUiThread, this);

				itemArgsList = new List<ScanItemReadyEventArgs>();

				TWAIN.STS conditionCode;
				string szStatus = "";
				string szData = "";
				string szStatusDesc = "";

				// szStatus is passed by ref here and to MSG_OPENDS. Its final contents are the
				// comma-separated identity that is split further down.
				if (twainToolkit.GetDrivers(ref szStatus) == null)
				{
					WscEvents.ErrorEvent(this, 200L, "Initialize Error: No TWAIN drivers are installed.");
					WscEvents.InitEvent(this, false, "Initialize Error: No TWAIN drivers are installed.");
					Close();
					return;
				}
				
				conditionCode = twainToolkit.Send("DG_CONTROL", "DAT_IDENTITY", "MSG_OPENDS", ref szStatus, ref szStatusDesc);
				if (conditionCode != TWAIN.STS.SUCCESS)
				{
					WscEvents.ErrorEvent(this, 200L, "Initialize Error: Could not open TWAIN driver.");
					WscEvents.InitEvent(this, false, "Initialize Error: Could not open TWAIN driver.");
					Close();
					return;
				}
				else
					tkOpenBool = true;

				szStatusDesc = "";
				// The value 2 selects memory transfer, as the error text says. Each failed step
				// sends ErrorEvent and then a failed InitEvent, closes the page and skips the
				// remaining steps.
				szData = "ICAP_XFERMECH,TWON_ONEVALUE,TWTY_UINT16,2";
				conditionCode = twainToolkit.Send("DG_CONTROL", "DAT_CAPABILITY", "MSG_SET", ref szData, ref szStatusDesc);
				if (conditionCode != TWAIN.STS.SUCCESS)
				{
					WscEvents.ErrorEvent(this, 200L, "Initialize Error: Could not set the memory transfer mechanism. sts=" + conditionCode.ToString() + " -- szStatus=" + szStatusDesc);
					WscEvents.InitEvent(this, false, "Initialize Error: Could not set the memory transfer mechanism. sts=" + conditionCode.ToString() + " -- szStatus=" + szStatusDesc);
					Close();
					return;
				}

				szStatusDesc = "";
				// A value of 0 turns off the source's progress indicators.
				szData = "CAP_INDICATORS,TWON_ONEVALUE,TWTY_BOOL,0";
				conditionCode = twainToolkit.Send("DG_CONTROL", "DAT_CAPABILITY", "MSG_SET", ref szData, ref szStatusDesc);
				if (conditionCode != TWAIN.STS.SUCCESS)
				{
					WscEvents.ErrorEvent(this, 200L, "Initialize Error: Could not set the indicator capability. sts=" + conditionCode.ToString() + " -- szStatus=" + szStatusDesc);
					WscEvents.InitEvent(this, false, "Initialize Error: Could not set the indicator capability. sts=" + conditionCode.ToString() + " -- szStatus=" + szStatusDesc);
					Close();
					return;
				}

				// Make and model are the last two comma fields, and the API version is field index
				// 5. An identity with fewer than six fields throws here, and the catch reports it
				// as a failed initialization.
				string[] strArray = szStatus.Split(',');
				makeString = strArray[strArray.Length - 2];
				modelString = strArray[strArray.Length - 1];
				apiVerString = strArray[5];

				szStatusDesc = "";
				szData = "CAP_SERIALNUMBER";
				// GETCURRENT writes the capability back into szData. Only its last comma field is
				// kept as the serial number.
				conditionCode = twainToolkit.Send("DG_CONTROL", "DAT_CAPABILITY", "MSG_GETCURRENT", ref szData, ref szStatusDesc);
				if (conditionCode != TWAIN.STS.SUCCESS)
				{
					WscEvents.ErrorEvent(this, 200L, "Initialize Error: Could not get the serial number. sts=" + conditionCode.ToString() + " -- szStatus=" + szStatusDesc);
					WscEvents.InitEvent(this, false, "Initialize Error: Could not get the serial number. sts=" + conditionCode.ToString() + " -- szStatus=" + szStatusDesc);
					Close();
					return;
				}

				strArray = szData.Split(',');
				snString = strArray[strArray.Length - 1];

				osVerString = System.Environment.OSVersion.ToString();

				WscEvents.InitEvent(this, true, "WebScan TWAIN DLM interface initialized successfully.");
			}
			catch (Exception e)
			{
				WscEvents.ErrorEvent(this, 200L, "Initialize Error: " + e.Message);
				WscEvents.InitEvent(this, false, "Initialize Error: " + e.Message);
				Close();
			}
		}

		public override void GetScanInfo()
		{
			try
			{
				// Reports only the values cached by Initialize, with no device call. releaseString
				// is passed as whatever the property holds.
				WscEvents.ScanInfoEvent(this, true, "Scanner Info retrieved successfully.", makeString, modelString, snString, apiVerString, releaseString, osVerString);
			}
			catch (Exception e)
			{
				WscEvents.ErrorEvent(this, -201L, "Failed to retrieve scanner info: " + e.Message);
				WscEvents.ScanInfoEvent(this, false, "Failed to retrieve scanner info: " + e.Message, "N/A", "N/A", "N/A", "N/A", "N/A", "N/A");
			}
		}

		public override void StartScan()
		{
			try
			{
				isFrontImg = true;

				TWAIN.STS conditionCode;
				string szData;
				string szStatusDesc = "";

				// Start Feeder
				szData = "0,0,";
				// The fields follow TWAIN's user-interface structure (ShowUI, ModalUI, parent), so
				// the source's own UI is off. Success means only that the source is enabled,
				// because images arrive later through ReportImage.
				conditionCode = twainToolkit.Send("DG_CONTROL", "DAT_USERINTERFACE", "MSG_ENABLEDS", ref szData, ref szStatusDesc);
				if (conditionCode == TWAIN.STS.SUCCESS)
				{
					WscEvents.StartScanEvent(this, true, "Start Scan routine completed successfully.");
				}
				else
				{
					WscEvents.StartScanEvent(this, false, "Failed to start feeding: sts=" + conditionCode.ToString() + " -- szStatus=" + szStatusDesc);
				}
			}
			catch (Exception e)
			{
				WscEvents.StartScanEvent(this, false, "Failed to start feeding: " + e.Message);
			}
		}

		public override void StopScan()
		{
			// No device call is made, and success is always reported.
			WscEvents.StopScanEvent(this, true, "Stop call skipped.  StopFeed not supported with this interface type.");
		}

		public override void Shutdown()
		{
			// These flags are set before anything else, so that callbacks arriving during shutdown
			// are answered with RESET.
			shutdownCalled = true;
			isClosing = true;

			TWAIN.STS conditionCode;
			string szData;
			string szStatusDesc = "";

			// Unlike in StartScan, the window handle is appended as the third field of the
			// user-interface data. It is read before Close, which disposes the page.
			szData = "0,0,";
			szData += this.Handle.ToString();

			// Close must run on the form's thread, so a call from another thread is marshalled
			// through Invoke.
			if (InvokeRequired)
			{
				this.Invoke(new CloseDelegate(Del_Close));
			}
			else
			{
				Close();
			}

			// A source that was never opened has nothing to disable.
			conditionCode = tkOpenBool ? twainToolkit.Send("DG_CONTROL", "DAT_USERINTERFACE", "MSG_DISABLEDS", ref szData, ref szStatusDesc) : TWAIN.STS.SUCCESS;
			if (conditionCode != TWAIN.STS.SUCCESS)
			{
				// The message box blocks until it is dismissed, and only then is the failed
				// ShutdownEvent sent.
				MessageBox.Show("DAT_USERINTERFACE-MSG_DISABLEDS failed. sts=" + conditionCode.ToString() + " -- szStatus=" + szStatusDesc);
				WscEvents.ShutdownEvent(this, false, "DAT_USERINTERFACE-MSG_DISABLEDS failed. sts=" + conditionCode.ToString() + " -- szStatus=" + szStatusDesc);
				return;
			}

			WscEvents.ShutdownEvent(this, true, "Shutdown routine complete.");
		}

		// -------------------------------------------------------
		// - Private functions
		// -------------------------------------------------------
		//! The application can define a routine to run in the UI thread.
		/*!
		 * \param a_object - An identifier for the Form or Control that hosts the invoke function.
		 * \param a_action - An action provided by the library, representing a function that will be invoked in the UI thread.
		 */
		public static void RunInUiThread(Object a_object, System.Action a_action)
		{
			// The cast throws if a_object is not a Control. Here the toolkit is given this page.
			System.Windows.Forms.Control ctrl = (System.Windows.Forms.Control)a_object;

			if (ctrl.InvokeRequired)
			{
				// Re-enters this method on the control's thread, where InvokeRequired is false so
				// the action runs. Invoke blocks the caller until it finishes.
				ctrl.Invoke(new TWAINCSToolkit.RunInUiThreadDelegate(RunInUiThread), new object[] { a_object, a_action });
				return;
			}
			a_action();
		}

		//! This function is called by the toolkit for each transferred image side, and once more with no bitmap when the transfer ends.
		private TWAINCSToolkit.MSG ReportImage(string a_szTag, string a_szDg, string a_szDat, string a_szMsg, TWAIN.STS a_sts,
												Bitmap a_bitmap, string a_szFile, string a_szTwimageinfo, byte[] a_abImage, Int32 a_iImageOffset)
		{
			// Return right away if we're in the process of closing
			if (isClosing)
			{
				return TWAINCSToolkit.MSG.RESET;
			}

			if (a_bitmap == null)
			{
				// A bitmap of null means there are no more sides to transfer.

				if (a_sts != TWAIN.STS.SUCCESS)
				{
					// this is the end of a paging session
					MessageBox.Show("End of session status: " + a_sts);
				}
				// ENDXFER is returned whatever the session status was.
				return TWAINCSToolkit.MSG.ENDXFER;
			}

			if (isFrontImg)
			{
				itemNum++;

				ScanItemReadyEventArgs evt = new ScanItemReadyEventArgs();
				evt.m_nItemNum = itemNum;
				// The first item already adds one increment. For example, with m_seqStart 1000 and
				// increment 2, item 1 gets 1002 and item 2 gets 1004.
				evt.m_nSequenceNum = initMsg.m_seqStart + (itemNum * initMsg.m_nSequenceIncrement);
				evt.m_strMicrLine = "";
				// Encoding failure stores null here, and the item is still kept.
				evt.m_pBWFrontImgBuf = BmpToByteArray(a_bitmap);
				itemArgsList.Add(evt);

				isFrontImg = false;
			}
			else
			{
				// The back side completes the pending item. Writing it back at its index keeps the
				// change even if the args type is a value type.
				ScanItemReadyEventArgs evt = itemArgsList[itemArgsList.Count - 1];
				evt.m_pBWBackImgBuf = BmpToByteArray(a_bitmap);
				itemArgsList[itemArgsList.Count - 1] = evt;
				WscEvents.OnScanItemReady(this, evt);
				// The item is complete and reported, so the list keeps no image once it is handed on.
				itemArgsList.Clear();

				// Resetting the flag means the next bitmap starts a new item, so the pairing
				// relies on sides arriving in strict alternation.
				isFrontImg = true;
			}

			return TWAINCSToolkit.MSG.ENDXFER;
		}

		// *******************************************************
		// * Conversion
		// *******************************************************
		private byte[] BmpToByteArray(System.Drawing.Image image)
		{
			try
			{
				System.Drawing.Imaging.ImageFormat imageFormat;
				// m_reformatBool chooses PNG, and otherwise TIFF is used.
				if (initMsg.m_reformatBool)
					imageFormat = System.Drawing.Imaging.ImageFormat.Png;
				else
					imageFormat = System.Drawing.Imaging.ImageFormat.Tiff;

				// The using block disposes the stream after ToArray has copied its bytes out.
				using (MemoryStream ms = new MemoryStream())
				{
					image.Save(ms, imageFormat);
					return ms.ToArray();
				}
			}
			catch (Exception)
			{
				// Any save failure yields null rather than an exception, and no error event is
				// raised.
				return null;
			}
		}

        private void InitializeComponent()
        {
        }
    }
}
