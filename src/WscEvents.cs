/*
 * Static relay between sorter pages and their listeners: a page calls a raise method, and that
 * method invokes the matching event with the same arguments in the same order. Program and the
 * tests subscribe to these events to see each report. Because the events are static, a handler
 * stays attached for the life of the process. A raise with no subscriber does nothing.
 */
using System;

namespace CaptureNET
{
	// *******************************************************
	// * What a sorter page reports: each method raises its event
	// *******************************************************
	public static class WscEvents
	{
		/// <summary>
		/// The code is a long; initialize failures arrive here with code 200, as the tests check.
		/// </summary>
		public static event Action<object, long, string> Error;
		public static event Action<object, bool, string> Init;
		/// <summary>
		/// After success and message come make, model, serial number, API version, release and OS
		/// version; subscribers bind them by position, so reordering breaks every listener.
		/// </summary>
		public static event Action<object, bool, string, string, string, string, string, string, string> ScanInfo;
		public static event Action<object, bool, string> StartScan;
		public static event Action<object, bool, string> StopScan;
		public static event Action<object, bool, string> Shutdown;
		/// <summary>
		/// The item is a struct passed by value, so each handler gets a copy, and changes a handler
		/// makes do not reach the page's list.
		/// </summary>
		public static event Action<object, ScanItemReadyEventArgs> ScanItemReady;

		public static void ErrorEvent(object sender, long code, string message)
		{
			// The null-conditional invoke skips an event that has no subscribers instead of
			// throwing.
			Error?.Invoke(sender, code, message);
		}

		public static void InitEvent(object sender, bool success, string message)
		{
			Init?.Invoke(sender, success, message);
		}

		public static void ScanInfoEvent(object sender, bool success, string message, string make, string model, string serialNumber, string apiVersion, string release, string osVersion)
		{
			ScanInfo?.Invoke(sender, success, message, make, model, serialNumber, apiVersion, release, osVersion);
		}

		public static void StartScanEvent(object sender, bool success, string message)
		{
			StartScan?.Invoke(sender, success, message);
		}

		public static void StopScanEvent(object sender, bool success, string message)
		{
			StopScan?.Invoke(sender, success, message);
		}

		public static void ShutdownEvent(object sender, bool success, string message)
		{
			Shutdown?.Invoke(sender, success, message);
		}

		public static void OnScanItemReady(object sender, ScanItemReadyEventArgs item)
		{
			ScanItemReady?.Invoke(sender, item);
		}
	}
}
