namespace CaptureNET
{
	// *******************************************************
	// * The init request handed to a sorter page
	// *******************************************************
	public class InitReqMessage
	{
		public int m_seqStart;
		public int m_nSequenceIncrement;
		// PNG images instead of TIFF
		public bool m_reformatBool;
	}
}
