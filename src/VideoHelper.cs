/*
 * Holds a progress event payload and a three-member media format enum.
 */
using System;
using System.Windows.Forms;

namespace VideoHelper
{
	public class ProgressEvent : EventArgs
	{
		public int progress;
	}
	
	public enum VideoFormat
	{
		MP4,
		M3GP,
		MP3
	}
}
