// Stand-in for the maker's CSToCPPBridge, the bridge to a native disk defragmenter that
// cannot be had here. It defragments nothing: it appends one line to the log file with
// the mode, the file and the file's size, so a caller can see what it was asked to do.
using System;
using System.IO;

namespace CSToCPPBridge
{
	public class DefragOperation
	{
		public DefragOperation(int aMode, string aFile, string aLogFile)
		{
			File.AppendAllText(aLogFile, "Mode " + aMode + ": '" + aFile + "', " + new FileInfo(aFile).Length + " bytes\r\n");
		}
	}
}
