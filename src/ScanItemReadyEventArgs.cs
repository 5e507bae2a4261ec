namespace CaptureNET
{
	// *******************************************************
	// * One scanned item: a value type, so a page can complete it in its list
	// *******************************************************
	public struct ScanItemReadyEventArgs
	{
		public int m_nItemNum;
		public int m_nSequenceNum;
		public string m_strMicrLine;
		public byte[] m_pBWFrontImgBuf;
		public byte[] m_pBWBackImgBuf;
	}
}
