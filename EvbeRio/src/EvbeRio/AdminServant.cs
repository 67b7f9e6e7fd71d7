/*
 * Prepares a Windows machine to boot once into a separate test environment, reverts it afterwards,
 * and verifies and runs downloaded updates. AdminServant loads its settings through INIFile from
 * an .ini beside the executable, backs up BOOT.INI, and runs PTECleanUp from its constructor so
 * leftovers of an earlier session are undone before anything else. PTEPrepare copies loader and
 * image files to the system root, then either flags a one-time BCD boot entry or rewrites BOOT.INI
 * to chain GRLDR, and PTEReboot restarts the machine. An older 7.x install is found through the
 * registry; its loader, tool and service are set aside on prepare and put back on cleanup.
 */
namespace EvbeRio {
	using System;
	using System.IO;
	using System.Net.Sockets;
	using System.Net;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.ComponentModel;
    using Microsoft.Win32;
    using System.ServiceProcess;

	/// <summary>
	/// Keeps the whole file as one string: Read searches it for KEY= at the start of a line, and
	/// the Save methods append to it, so a rebuild is Clear, then SaveHeader and SaveField calls,
	/// then SaveFile, which writes the buffer over the file. Section headers play no part in
	/// lookup.
	/// </summary>
	internal class INIFile {
		private string mFileContents;
		private string mFileName;
		/// <summary>
		/// Set when the file is absent, or when Read falls back to a default or composes a path;
		/// the caller then rewrites the file with every current value.
		/// </summary>
		private bool mMissingValue;
		/// <summary>
		/// Lets SaveHeader skip the blank separator line before the first section only; Clear does
		/// not reset it, so a second rebuild in the same object starts with an empty line.
		/// </summary>
		private bool mFirstHeader = true;

		public INIFile(string aFile) {
			mFileName = aFile;
			// A missing file reads as empty text and is flagged, so LoadDefaultsFromINI ends up
			// writing a complete file of defaults.
			if (File.Exists(aFile))
				mFileContents = File.ReadAllText(aFile);
			else {
				mFileContents = "";
				mMissingValue = true;
			}

			// Strips spaces beside '=' so 'Port = 26000' becomes 'Port=26000' and Read can search
			// for KEY=; the loop repeats because one Replace pass removes only one space of a run
			// such as '  ='.
			while (mFileContents.IndexOf(" =") > -1) {
				mFileContents = mFileContents.Replace(" =", "=");
			}
			while (mFileContents.IndexOf("= ") > -1) {
				mFileContents = mFileContents.Replace("= ", "=");
			}
		}

		public bool IsMissingValue {
			get { return mMissingValue; }
		}

		public string Filename {
			get { return mFileName; }
		}

		/// <summary>
		/// Returns the text after KEY= on its own line, with the key matched case-insensitively, or
		/// aDefaultValue when the key is absent or its value is blank; each outcome is logged.
		/// Example: with the line 'Port=26000', Read("Port", ...) returns "26000".
		/// </summary>
		public string Read(string aSetting, string aDefaultValue, TALVITECLog aEventLog) {
			aEventLog.Add("Reading '" + aSetting + "'...");

			string result;
			// Offset from the match to the first value character, taken before ToUpper: the key
			// length plus one for '=', e.g. 5 for 'Port'.
			int valueEquals = aSetting.Length + 1;
			aSetting = aSetting.ToUpper();
			int index = mFileContents.ToUpper().IndexOf(aSetting + "=");
			// A match counts only at the very start of the text or right after a CRLF, so
			// 'BootPort=' inside another line is skipped and the search resumes one character
			// later.
			while (index > 0 && mFileContents.Substring(index - 2, 2) != "\r\n")
				index = mFileContents.ToUpper().IndexOf(aSetting + "=", index + 1);
			if (index < 0) {
				aEventLog.Add("- Using default value '" + aDefaultValue + "'.");
				mMissingValue = true;
				return aDefaultValue;
			}
			// The value runs to the next CRLF, or to the end of the text for a last line without
			// one.
			int nextNewLine = mFileContents.ToUpper().IndexOf("\r\n", index);
			int start = index + valueEquals;
			if (nextNewLine > -1)
				result = mFileContents.Substring(start, nextNewLine - start);
			else
				result = mFileContents.Substring(start);
			result = result.Trim();
			if (result == "") {
				aEventLog.Add("- Using default value '" + aDefaultValue + "'.");
				mMissingValue = true;
				return aDefaultValue;
			}

			//	if the default starts with a full directory and the new one doesn't, attempt to 
			//	compose a path out of the provided stub
			index = aDefaultValue.LastIndexOf("\\"); 
			nextNewLine = result.LastIndexOf("\\");
			// Example: default 'C:\BOOT.INI' with stored 'BOOT.ALT' gives 'C:\BOOT.ALT'. Composing
			// also marks the value missing, so the file is rewritten with the full path.
			if (index > 0 && nextNewLine < 0) {
				mMissingValue = true;
				string value = aDefaultValue.Substring(0, index + 1) + result;
				aEventLog.Add("- Composed value '" + value + "'.");
				return value;
			}

			aEventLog.Add("- Found value '" + result + "'.");
			return result;
		}

		public void Clear() {
			mFileContents = "";
		}

		public void SaveField(string aField, string aValue) {
			mFileContents += aField + "=" + aValue + "\r\n";
		}

		/// <summary>
		/// Sections after the first are preceded by an empty line.
		/// </summary>
		public void SaveHeader(string aHeader) {
			if (mFirstHeader)
				mFirstHeader = false;
			else
				mFileContents += "\r\n";
			mFileContents += "[" + aHeader + "]\r\n";
		}

		/// <summary>
		/// Overwrites the file with the buffer; nothing reaches disk before this call.
		/// </summary>
		public void SaveFile() {
			File.WriteAllText(mFileName, mFileContents);
		}
	}

	/// <summary>
	/// Mirrors the Win32 TOKEN_PRIVILEGES block holding exactly one LUID_AND_ATTRIBUTES entry; Pack
	/// = 1 keeps the 8-byte Luid directly after Count with no padding.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct TokPriv1Luid {
		public int Count;
		public long Luid;
		public int Attr;
	}

	/// <summary>
	/// All state comes from the INI values loaded in the constructor; the prepare and cleanup
	/// methods work on the paths held in its fields, with mRootPath as the drive root where the
	/// loader files are placed.
	/// </summary>
	internal class AdminServant {
		[DllImport("kernel32.dll", ExactSpelling = true)]
		internal static extern IntPtr GetCurrentProcess();
		[DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
		internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);
		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);
		[DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
		internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall,
		 ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

		[DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
		internal static extern bool ExitWindowsEx(int flg, int rea);

		internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
		internal const int TOKEN_QUERY = 0x00000008;
		internal const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
		internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
		internal const int EWX_REBOOT = 0x00000002;

		/// <summary>
		/// Both BOOT.INI variants are padded with spaces to at least this many characters; a
		/// trimmed original longer than this aborts preparation.
		/// </summary>
		private static int BOOT_INI_SIZE = 5000;

		/// <summary>
		/// First line of a tweaked BOOT.INI; its presence tells PrepareNonVistaBoot that the file
		/// on disk is already modified and must not be taken as a new original.
		/// </summary>
		private const string TALVITEC_REMARK = "; File adjusted to boot TALVITEC 8 PTE";
        private const string BOOTINI = "BOOT.INI"; 
		private const string BOOTALT = "TALVITEC8BT.ALT"; 
        private const string TALVITEC_7_BOOTALT = "BOOT.ALT";
        private const string GRLDR = "GRLDR";
        private const string TALVITEC_7_GRLDR = "TALVITEC_7_GRLDR.bak";
        private const string GRLDR_MBR = "GRLDR.MBR";
		private const string MENU_LST = "menu.lst";
		private const string TOVAROOT_IMG = "TALVITEC8RT.IMG";
		private const string TOVAKERN_IMG = "TALVITEC8KRN.IMG";
        private const string TALVITEC_7_SERVICE = "TALVITEC PTE Activation";

		private string mLogFile;
		/// <summary>
		/// Copy of the unmodified BOOT.INI that cleanup restores; replaced by a timestamped file
		/// when the user's BOOT.INI has changed.
		/// </summary>
		private string mLatestBootINIBackupFile;
		private string mBootDir;
		private string mBOOTINI;
		private string mBOOTALT;
		private string mAppPath;
		private string mRootPath;
		private string mBootMenuTitle;
		private string mBootTimeout;
	    private int mDefragMode;
		public string mIPAddress;
		public string mPort;
        /// <summary>
        /// Created only after BOOT.INI has been rewritten; cleanup restores BOOT.INI only while
        /// this file exists.
        /// </summary>
        private string mBackedUpFlagFile;
        public string mInstallDir;
        private string mUpdateArgs;
        private string mGPGExe;
        private string mGPGFirstArgs;
        private string mSignatureExt;
		INIFile mINIFile;
		public TALVITECLog mEventLog;

        /// <summary>
        /// 74, 73 or 0, set by FindTALVITEC7; the old service is stopped or restarted only for 74.
        /// </summary>
        int mTALVITEC7Version;
        ServiceController mServiceController;

		/// <summary>
		/// Order matters: mAppPath is needed by LoadDefaultsFromINI, and the backup is taken only
		/// when no backup file exists yet, so a later run never overwrites the first copy with a
		/// tweaked BOOT.INI. The closing PTECleanUp throws if any of its steps failed, which makes
		/// construction fail too.
		/// </summary>
		public AdminServant(TALVITECLog aEventLog) {
			mEventLog = aEventLog;
			string appPath = System.Reflection.Assembly.GetEntryAssembly().Location;
			// Keeps the trailing backslash, e.g. 'C:\App\bin\Svc.exe' gives 'C:\App\bin\'.
			mAppPath = appPath.Substring(0, appPath.LastIndexOf("\\") + 1);
			// The settings file sits beside the executable with the same name, '.exe' swapped for
			// '.ini'.
			mINIFile = new INIFile(appPath.Replace(".exe", ".ini"));
			mEventLog.Add("Loading INI File at '" + mINIFile.Filename + "'");
			LoadDefaultsFromINI();
			if (!File.Exists(mLatestBootINIBackupFile))
				if (File.Exists(mBOOTINI)) {
					mEventLog.Add("Backing up '" + mBOOTINI + "'");
					File.Copy(mBOOTINI, mLatestBootINIBackupFile);
				}
				else {
					this.mEventLog.EventType = EventLogEntryType.Warning;
					this.mEventLog.Add("'" + mBOOTINI + "' is missing and could not be backed up." +
						"\r\n'BOOT.INI' is necessary only for the PTE.");
				}

			mEventLog.Add("AdminServant successfully initialized.");

            this.PTECleanUp();
		}

		~AdminServant() {
		}

		void LoadDefaultsFromINI() {
			mEventLog.Add("Loading INI values...");
            // First three characters of SystemRoot, e.g. 'C:\Windows' gives 'C:\'; every root file
            // path is this prefix plus a file name.
            mRootPath = Environment.GetEnvironmentVariable("SystemRoot").Substring(0, 3);
			mPort = mINIFile.Read("Port", "26000", mEventLog);
			mIPAddress = mINIFile.Read("IPAddress", "127.0.0.1", mEventLog);
			mBOOTINI = mINIFile.Read("BootINIFile", mRootPath + AdminServant.BOOTINI, mEventLog);
			mBOOTALT = mINIFile.Read("BootAltFile", mRootPath + AdminServant.BOOTALT, mEventLog);
            // Parent of the executable's folder: 'C:\App\bin\' is cut to 'C:\App\bin', its last
            // backslash found, giving 'C:\App\'; the default boot folder is then 'C:\App\boot\'.
            string appPath = mAppPath.Substring(0, mAppPath.Substring(0, mAppPath.Length - 1).LastIndexOf('\\') + 1);
            string bootPath = appPath + "boot\\";
            mInstallDir = mINIFile.Read("InstallDir", appPath, mEventLog);
			// Read before the backup and flag file settings because their defaults are built from
			// mBootDir.
			mBootDir = mINIFile.Read("TALVITECBootPath", bootPath, mEventLog);
			mBootMenuTitle = mINIFile.Read("BootMenuTitle", "T.O.V.A. 8 Precision Test Environment", mEventLog);
			mBootTimeout = mINIFile.Read("BootTimeout", "3", mEventLog);
			mLatestBootINIBackupFile = mINIFile.Read("LastBootINIBackup", mBootDir + "bootoriginal.ini", mEventLog);
			mLogFile = mINIFile.Read("LogFile", mAppPath + "Defrag.log", mEventLog);
			// int.Parse throws FormatException on a non-numeric Mode, which fails construction.
			mDefragMode = int.Parse(mINIFile.Read("Mode", "3", mEventLog));
            mBackedUpFlagFile = mINIFile.Read("BackedUpFlagFile", mBootDir + "BackedUp.fil", mEventLog);
			mUpdateArgs = mINIFile.Read("UpdateArgs", "/s", mEventLog);
            mGPGExe = mINIFile.Read("GPGExe", appPath + "gpg\\gpg.exe", mEventLog);
            mGPGFirstArgs = mINIFile.Read("GPGFirstArgs", "--verify", mEventLog);
            mSignatureExt = mINIFile.Read("SignatureExt", ".sig", mEventLog);

			// True if the file was absent or any key fell back to its default or was composed, so
			// the file is rewritten with all values now in effect.
			if (mINIFile.IsMissingValue) {
				BuildINIFile();
				mEventLog.Add("- INI file '" + mINIFile.Filename + "' created!");
			}

			mEventLog.Add("- Loaded!");
		}

		/// <summary>
		/// Writes every setting, grouped into sections, from the current fields rather than from
		/// the old file text; also called after a new BOOT.INI backup so LastBootINIBackup points
		/// to it.
		/// </summary>
		void BuildINIFile() {
			mEventLog.Add("Saving INI values...");
            mINIFile.Clear();
            mINIFile.SaveHeader("Socket Info");
            mINIFile.SaveField("IPAddress", this.mIPAddress);
			mINIFile.SaveField("Port", this.mPort);
			mINIFile.SaveHeader("Paths and Files");
			mINIFile.SaveField("BootINIFile", this.mBOOTINI);
			mINIFile.SaveField("BootAltFile", this.mBOOTALT);
            mINIFile.SaveField("InstallDir", this.mInstallDir);
            mINIFile.SaveField("TALVITECBootPath", this.mBootDir);
			mINIFile.SaveField("LastBootINIBackup", this.mLatestBootINIBackupFile);
			mINIFile.SaveField("LogFile", this.mLogFile);
            mINIFile.SaveField("BackedUpFlagFile", this.mBackedUpFlagFile);
			mINIFile.SaveHeader("Boot Options");
			mINIFile.SaveField("BootMenuTitle", this.mBootMenuTitle);
			mINIFile.SaveField("BootTimeout", this.mBootTimeout);
			mINIFile.SaveHeader("Defrag Options");
			mINIFile.SaveField("Mode", this.mDefragMode.ToString());
			mINIFile.SaveHeader("Updates");
			mINIFile.SaveField("UpdateArgs", this.mUpdateArgs);
			mINIFile.SaveField("GPGExe", this.mGPGExe);
			mINIFile.SaveField("GPGFirstArgs", this.mGPGFirstArgs);
			mINIFile.SaveField("SignatureExt", this.mSignatureExt);
            mINIFile.SaveFile();
			mEventLog.Add("- Saved!");
		}

		/// <summary>
		/// Fourteen-digit local timestamp, year first, so backup names sort by creation time.
		/// </summary>
		string NowString() {
			return DateTime.Now.ToString("yyyyMMddHHmmss");
		}

		/// <summary>
		/// Callers only compare the result with "Vista": every NT 6.x version yields "Vista" and
		/// takes the BCD path, while later major versions yield "Unknown" and take the BOOT.INI
		/// path.
		/// </summary>
		string GetOSVersion() {
			OperatingSystem os = Environment.OSVersion;
			string result = "Unknown";
			switch (os.Platform) {
				case PlatformID.Win32Windows:
					switch (os.Version.Minor) {
						case 0:
							result = "95";
							break;
						case 10:
							result = "98";
							break;
						case 90:
							result = "Me";
							break;
					}
					break;
				case PlatformID.Win32NT:
					switch (os.Version.Major) {
						case 3:
							result = "NT 3.51";
							break;
						case 4:
							result = "NT 4.0";
							break;
						case 5:
							if (os.Version.Minor == 0)
								result = "2000";
							else
								result = "XP";
							break;
						case 6:
							result = "Vista";
							break;
					}
					break;
			}
			return result;
		}
		
		/// <summary>
		/// Example: 'timeout=30' becomes the configured timeout (default 3), 'default=multi(0)...'
		/// becomes 'default=C:\GRLDR', and a line 'C:\GRLDR="&lt;menu title&gt;"' is appended, so
		/// the loader boots GRLDR by default and shows the title in its menu.
		/// </summary>
		string TweakBootINI(string aContents) {
			int valueStart;
			int valueEnd;
		
			mEventLog.Add("- Prefix with identifying comment");
			// Prepending the remark is what lets a later prepare recognise this file as already
			// tweaked.
			aContents = TALVITEC_REMARK + "\r\n" + aContents;
			
			mEventLog.Add("- Adding grub call");
			string grldrCommand = mRootPath + AdminServant.GRLDR;
			string defaultBootCommand = "\r\ndefault=";
			valueStart = aContents.IndexOf(defaultBootCommand);
			// Only the text between 'default=' and the next CRLF is replaced; the search needs a
			// preceding CRLF, which the prepended remark line supplies even for a first-line
			// entry.
			if (valueStart >= 0) {
				valueEnd = aContents.IndexOf("\r\n", valueStart + 1);
				aContents = aContents.Substring(0, valueStart + defaultBootCommand.Length) + grldrCommand + aContents.Substring(valueEnd);
			}

			mEventLog.Add("- Replacing timeout");
			string timeoutCommand = "\r\ntimeout=";
			valueStart = aContents.IndexOf(timeoutCommand);
			if (valueStart > 0) {
				valueEnd = aContents.IndexOf("\r\n", valueStart + 1);
				aContents = aContents.Substring(0, valueStart + timeoutCommand.Length) + this.mBootTimeout + aContents.Substring(valueEnd);
			}
			
			// Makes the appended menu entry start on its own line.
			if (!aContents.EndsWith("\r\n"))
				aContents += "\r\n";
			aContents += grldrCommand + "=\"" + mBootMenuTitle + "\"";

			// PadRight only adds spaces; text already past BOOT_INI_SIZE keeps its length.
			aContents = aContents.PadRight(BOOT_INI_SIZE);
			mEventLog.Add("- Finished tweaking BOOT.ini");

			return aContents;
		}

		/// <summary>
		/// Reads the boot entry ID kept in the registry and runs bcdedit /bootsequence with it,
		/// which makes that entry boot once at the next start; a missing key or value ends in a
		/// NullReferenceException. bcdedit is started without waiting for it or checking its
		/// result.
		/// </summary>
		void PrepareVistaBoot() {
			string bcdLocation;
			string bcdArguments;
			string talvitecRegKey = @"Software\The TALVITEC Company\T.O.V.A. 8";
			string talvitecBootIDKey = "BootID";

			mEventLog.Add("Retrieving TALVITEC boot ID from Local Machine registry - '" + talvitecRegKey + "', '" + talvitecBootIDKey + "'");
			string bootID = Registry.LocalMachine.OpenSubKey(talvitecRegKey).GetValue(talvitecBootIDKey).ToString();
			mEventLog.Add("Found BootID = '" + bootID + "'");
			
			bcdLocation = Environment.GetEnvironmentVariable("SystemRoot") + @"\System32\bcdedit.exe";
			bcdArguments = "/bootsequence " + bootID;
			mEventLog.Add("Flagging BCD - '" + bcdLocation + "', '" + bcdArguments + "'");
			Process.Start(bcdLocation, bcdArguments);
		}

		/// <summary>
		/// Order matters: the backup is settled first, attributes are opened before writing, the
		/// untouched text goes to the alternate file, the tweaked text to BOOT.INI, and only then
		/// is the flag file created, so cleanup restores BOOT.INI only once it has really been
		/// changed.
		/// </summary>
		void PrepareNonVistaBoot() {
			string userBOOTINIText;
			string latestBOOTINIBackupText;

			mEventLog.Add("Back up 'BOOT.INI', if necessary");
			userBOOTINIText = File.ReadAllText(mBOOTINI);
			latestBOOTINIBackupText = File.ReadAllText(mLatestBootINIBackupFile);
			// An already tweaked BOOT.INI is swapped for the backed-up text as the source, so the
			// remark and GRLDR entry are never applied twice.
			if (userBOOTINIText.Contains(TALVITEC_REMARK))
				userBOOTINIText = latestBOOTINIBackupText;
			else if (userBOOTINIText != latestBOOTINIBackupText) {
				mEventLog.Add("- Contents have changed; creating new backup file.");
				mLatestBootINIBackupFile = this.mBootDir + "BOOTINI" + this.NowString() + ".BAK";
				File.Copy(mBOOTINI, this.mLatestBootINIBackupFile);
				this.BuildINIFile();
			}

			mEventLog.Add("Opening attributes on '" + mBOOTINI + "'");
			// Attributes such as read-only would block the rewrite; they are set to Normal here
			// and put back afterwards.
			FileAttributes originalFileAttributes = File.GetAttributes(mBOOTINI);
			File.SetAttributes(mBOOTINI, FileAttributes.Normal);

			mEventLog.Add("Preparing Precision Test Environment (PTE)...");
			// Directory.GetFiles returns the on-disk spelling, so this checks the stored name's
			// case against 'BOOT.INI'; Substring(3) strips a three-character root such as 'C:\'.
			if (Directory.GetFiles(mRootPath, mBOOTINI.Substring(3))[0].Substring(3) != AdminServant.BOOTINI) {
				mEventLog.Add("Rename 'boot.ini' to 'BOOT.INI'");
				File.Move(mBOOTINI, mBOOTINI);
			}

			mEventLog.Add("Creating alternate BOOT.INI...");
			userBOOTINIText = userBOOTINIText.Trim();
			latestBOOTINIBackupText = userBOOTINIText;
			// The size check runs before anything is written to the alternate file.
			if (latestBOOTINIBackupText.Length > BOOT_INI_SIZE)
				throw new Exception("'BOOT.INI' was unexpectedly larger than " + BOOT_INI_SIZE + " bytes.");
			File.WriteAllText(mBOOTALT, latestBOOTINIBackupText.PadRight(BOOT_INI_SIZE));

			mEventLog.Add("Tweaking 'BOOT.INI'");
			userBOOTINIText = TweakBootINI(userBOOTINIText);
			File.WriteAllText(mBOOTINI, userBOOTINIText);

			// Creating and closing the empty flag file marks that BOOT.INI now needs restoring.
			FileStream fs = File.Create(mBackedUpFlagFile);
			fs.Close();

			mEventLog.Add("Restoring attributes on '" + mBOOTINI + "'");
			File.SetAttributes(mBOOTINI, originalFileAttributes);

			mEventLog.Add("Defragmenting files...");
			StartDefrag(mBOOTINI);
			StartDefrag(mBOOTALT);
		}

        /// <summary>
        /// Tries the 7.4 registry key first and accepts its Path only if that folder exists;
        /// otherwise falls back to the 7.3 key's 'Installed Where' value with no folder check.
        /// Returns the path, or the sentinel "NONE" when neither is found.
        /// </summary>
        string FindTALVITEC7() {
            string talvitec7Path;
            string regKey = @"Software\The TALVITEC Company\T.O.V.A. 7.4";
            mEventLog.Add("Opening key from Local Machine registry - '" + regKey + "'");
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(regKey);
            if (rk != null) {
                string key = "Path";
                mEventLog.Add("- Retrieving '" + key + "'...");
                talvitec7Path = rk.GetValue(key) as string;
                rk.Close();
                mEventLog.Add("- Found '" + talvitec7Path + "'");
                if (talvitec7Path != null) 
                    if (Directory.Exists(talvitec7Path)) {
                        this.mTALVITEC7Version = 74;
                        return talvitec7Path;
                    }
                    else
                        mEventLog.Add("- T.O.V.A. 7.4 path '" + talvitec7Path + "' does not exist.");
            }
            regKey = @"Software\The TALVITEC Company\T.O.V.A. 7.3";
            rk = Registry.LocalMachine.OpenSubKey(regKey);
            if (rk != null) {
                string key = "Installed Where";
                mEventLog.Add("- Retrieving '" + key + "'...");
                talvitec7Path = rk.GetValue(key) as string;
                rk.Close();
                mEventLog.Add("- Found '" + talvitec7Path + "'");
                if (talvitec7Path != null) {
                    this.mTALVITEC7Version = 73;
                    return talvitec7Path;
                }
            }
            mEventLog.Add("- No TALVITEC 7 install found.");
            mTALVITEC7Version = 0;
            return "NONE";
        }
        
        /// <summary>
        /// Returns the text of Boot\TestPath.dat under the given install, or "NOFILE" when the path
        /// is the "NONE" sentinel or the file or its folder is missing; other I/O errors propagate.
        /// </summary>
        string FindTestPathDat(string aPath) {
            string testPath = aPath + @"\Boot\TestPath.dat";
            try {
                if (aPath == "NONE")
                    return "NOFILE";
                mEventLog.Add("Reading '" + testPath + "'...");
                string testText = File.ReadAllText(testPath);
                mEventLog.Add("- Contains '" + testText + "'.");
                return testText;
            }
            catch (DirectoryNotFoundException) {
                mEventLog.Add("'" + testPath + "' was missing.");
                return "NOFILE";
            }
            catch (FileNotFoundException) {
                mEventLog.Add("'" + testPath + "' was missing.");
                return "NOFILE";
            }
        }

        /// <summary>
        /// Throws, aborting prepare before any root file is copied, when BOOT.ALT sits at the root
        /// or the older install's TestPath.dat exists. Otherwise it moves the older GRLDR aside so
        /// the coming copy does not overwrite it, swaps mtools.exe for DoppleGanger.exe from this
        /// app's folder keeping mtools.bak, and stops the 7.4 service; PTECleanUp undoes each step.
        /// </summary>
        void AccomodateTALVITEC7() {
            mEventLog.Add("Checking for TALVITEC 7 conflicts...");
            if (File.Exists(mRootPath + TALVITEC_7_BOOTALT))
                throw new Exception("'BOOT.ALT' found. TALVITEC 7 likely has a Test mode in progress. TALVITEC 8 Test mode aborted.");
            string talvitec7Path = this.FindTALVITEC7();
            if (talvitec7Path == "NONE")
                return;
            // Any text read from TestPath.dat counts as a pending test; only the "NOFILE" sentinel
            // lets preparation go on.
            if (!this.FindTestPathDat(talvitec7Path).StartsWith("NOFILE", StringComparison.Ordinal))
                throw new Exception("Installed TALVITEC 7 is entering Test mode. TALVITEC 8 'PREPARE' must abort.");
            // File.Move throws if the backup name already exists at the root.
            if (File.Exists(this.mRootPath + AdminServant.GRLDR))
                File.Move(mRootPath + GRLDR, mRootPath + TALVITEC_7_GRLDR);

            if (File.Exists(talvitec7Path + @"\boot\mtools.exe")) {
                File.Move(talvitec7Path + @"\boot\mtools.exe", talvitec7Path + @"\boot\mtools.bak");
                File.Copy(this.mAppPath + @"DoppleGanger.exe", talvitec7Path + @"\boot\mtools.exe");
            }
            try {
                if (this.mTALVITEC7Version == 74) {
                    this.mServiceController = new ServiceController(AdminServant.TALVITEC_7_SERVICE);
                    if (mServiceController.Status != ServiceControllerStatus.Stopped)
                        this.mServiceController.Stop();
                }
            }
            catch {
                // Failing to stop the service is only logged as a warning; preparation continues.
                mEventLog.Add("- Could not stop TALVITEC 7 service. TALVITEC 7.4 could ruin TALVITEC 8 test mode.");
                mEventLog.EventType = EventLogEntryType.Warning;
            }
        }

		/// <summary>
		/// Returns "True" or "False" as text; only the alternate BOOT.INI is checked, which the BCD
		/// path never creates.
		/// </summary>
		public string IsPrepared() {
			string result = File.Exists(mBOOTALT).ToString();
			mEventLog.Add("Does '" + mBOOTALT + "' exist? - " + result);
			return result;
		}

		/// <summary>
		/// On non-BCD systems fails early if BOOT.INI is missing, clears conflicts with an older
		/// install, copies the four loader and image files to the root overwriting any present,
		/// then sets up the boot path for the detected OS; the restart is the separate PTEReboot
		/// call.
		/// </summary>
		public void PTEPrepare() {
			this.mEventLog.Add("Prepare PTE:");
			if (this.GetOSVersion() != "Vista") {
				this.mEventLog.Add("Does '" + mBOOTINI + "' exist?");
				if (!File.Exists(mBOOTINI)) {
					string s = "'" + mBOOTINI + "' could not be found. If this path is invalid, ";
					s += "your Administrator may need to update the service configuration file.";
					throw new FileNotFoundException(s);
				}
			}

			AccomodateTALVITEC7();
			
			mEventLog.Add("Copying PTE files to the root...");
			// GRLDR is copied only after AccomodateTALVITEC7 has moved any older GRLDR to its
			// backup name.
			File.Copy(mBootDir + GRLDR, mRootPath + GRLDR, true);
			File.Copy(mBootDir + TOVAKERN_IMG, mRootPath + TOVAKERN_IMG, true);
			File.Copy(mBootDir + TOVAROOT_IMG, mRootPath + TOVAROOT_IMG, true);
			File.Copy(mBootDir + MENU_LST, mRootPath + MENU_LST, true);

			if (GetOSVersion() == "Vista") {
				mEventLog.Add("Copying PTE files to the root (for Vista).");
				File.Copy(mBootDir + GRLDR_MBR, mRootPath + GRLDR_MBR, true);
				PrepareVistaBoot();
			}
			else
				PrepareNonVistaBoot();

			mEventLog.Add("Ready for PTE!");
		}

		/// <summary>
		/// ExitWindowsEx needs SeShutdownPrivilege enabled in the process token, so the token is
		/// opened, the privilege's LUID looked up and the privilege enabled before the reboot
		/// request; each failed call throws a Win32Exception carrying the last Win32 error.
		/// </summary>
		public void PTEReboot() {
			mEventLog.Add("Reboot to PTE:");

			TokPriv1Luid tp;
			IntPtr hproc = GetCurrentProcess();
			IntPtr htok = IntPtr.Zero;

			mEventLog.Add("Opening access token.");
			if (!OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok)) {
				throw new Win32Exception();
			}

			// One privilege entry, marked enabled; its LUID is filled by the lookup below.
			tp.Count = 1;
			tp.Luid = 0;
			tp.Attr = SE_PRIVILEGE_ENABLED;

			mEventLog.Add("Retrieving privilege LUID.");
			if (!LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid)) {
				throw new Win32Exception();
			}

			mEventLog.Add("Enabling shutdown privilege.");
			// Passing 0 and null for the previous-state buffer skips returning the old privileges.
			if (!AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero)) {
				throw new Win32Exception();
			}

			mEventLog.Add("Executing restart.");
			// The call returns once the restart has been requested, so the final log line still
			// runs.
			if (!ExitWindowsEx(EWX_REBOOT, 0)) {
				throw new Win32Exception();
			}
			mEventLog.Add("Rebooting to PTE!");
		}

		/// <summary>
		/// Copies the backup over BOOT.INI with its attributes opened and then restored; a missing
		/// BOOT.INI or failed copy is only logged as a warning, and without a backup nothing is
		/// touched.
		/// </summary>
		void RestoreBOOTINIFromBackup() {
		    // Used as the restored attributes when BOOT.INI did not exist before the copy.
		    FileAttributes userBOOTINIAttributes = FileAttributes.Normal;
			this.mEventLog.Add("- Restoring normal boot system.");
			if (File.Exists(this.mLatestBootINIBackupFile)) {
				if (File.Exists(mBOOTINI)) {
					mEventLog.Add("Opening attributes on '" + this.mBOOTINI + "'");
					userBOOTINIAttributes = File.GetAttributes(this.mBOOTINI);
					File.SetAttributes(this.mBOOTINI, FileAttributes.Normal);
				}
				else {
					this.mEventLog.Add("'" + this.mBOOTINI + "' does not exist, and it should.");
					this.mEventLog.EventType = EventLogEntryType.Warning;
				}
				try {
					File.Copy(this.mLatestBootINIBackupFile, this.mBOOTINI, true);
				}
				catch (Exception ex) {
					mEventLog.EventType = EventLogEntryType.Warning;
					mEventLog.Add("'" + this.mLatestBootINIBackupFile + "' could not be copied to '" +
						this.mBOOTINI + "' because '" + ex.Message + "'. Normal boot process could not be restored.");
				}

				mEventLog.Add("Restoring attributes on '" + this.mBOOTINI + "'");
				File.SetAttributes(this.mBOOTINI, userBOOTINIAttributes);
			}
			else {
				this.mEventLog.EventType = EventLogEntryType.Warning;
				this.mEventLog.Add("'" + this.mLatestBootINIBackupFile + "' could not be found. Untouched '" +
					this.mBOOTINI + "' was not restored.");
			}
		}

		/// <summary>
		/// Each restore step has its own try block so one failure does not stop the rest; messages
		/// are collected and thrown together at the end as one exception. Called from the
		/// constructor, so it also undoes a session that never reached cleanup.
		/// </summary>
		public void PTECleanUp() {
			bool withErrors = false;
			string error = "";
			this.mEventLog.Add("PTE cleanup...");
			if (this.GetOSVersion() != "Vista")
				try {
					// BOOT.INI is restored only if a prepare got as far as rewriting it, and the
					// flag is deleted only after the restore returns.
					if (File.Exists(this.mBackedUpFlagFile)) {
						this.RestoreBOOTINIFromBackup();
						File.Delete(this.mBackedUpFlagFile);
					}
				}
				catch (Exception ex) {
					error = error + "\n" + ex.Message;
					withErrors = true;
				}
			try {
				// The root GRLDR is replaced only when an older GRLDR was set aside; otherwise the
				// copied GRLDR stays, as it is not in the removal list below.
				if (File.Exists(this.mRootPath + AdminServant.TALVITEC_7_GRLDR)) {
					mEventLog.Add("- Restoring 7.3's GRLDR");
					File.Delete(this.mRootPath + AdminServant.GRLDR);
					File.Move(this.mRootPath + AdminServant.TALVITEC_7_GRLDR, this.mRootPath + AdminServant.GRLDR);
                }
			}
			catch (Exception ex) {
				error = error + "\n" + ex.Message;
				withErrors = true;
			}
            try {
                // Re-runs the registry lookup, which also sets mTALVITEC7Version for the service
                // check below.
                string talvitec7Path = this.FindTALVITEC7();
                if (File.Exists(talvitec7Path + @"\boot\mtools.bak")) {
                    mEventLog.Add("- Restoring mtools.exe");
                    File.Delete(talvitec7Path + @"\boot\mtools.exe");
                    File.Move(talvitec7Path + @"\boot\mtools.bak", talvitec7Path + @"\boot\mtools.exe");
                }
                try {
                    // The 7.4 service is restarted only if stopped; a failure here is logged as a
                    // warning and is not counted as a cleanup error.
                    if (this.mTALVITEC7Version == 74) {
                        this.mEventLog.Add("- Checking TALVITEC 7 service");
                        this.mServiceController = new ServiceController(AdminServant.TALVITEC_7_SERVICE);
                        if (this.mServiceController.Status == ServiceControllerStatus.Stopped) {
                            this.mEventLog.Add("- Restarting TALVITEC 7 service");
                            this.mServiceController.Start();
                        }
                    }
                }
                catch {
                    mEventLog.Add("- Could not restart TALVITEC 7 service. TALVITEC 7.4 will not be able to enter Test mode.");
                    mEventLog.EventType = EventLogEntryType.Warning;
                }
            }
			catch (Exception ex) {
				error = error + "\n" + ex.Message;
				withErrors = true;
			}

			try {
			    // File.Delete does nothing for a missing file, so this passes on an already clean
			    // root; the alternate BOOT.INI is removed only on the non-BCD path, matching what
			    // prepare created.
			    this.mEventLog.Add("- Removing T.O.V.A. files from the root...");
				File.Delete(this.mRootPath + AdminServant.TOVAKERN_IMG);
				File.Delete(this.mRootPath + AdminServant.TOVAROOT_IMG);
				File.Delete(this.mRootPath + AdminServant.MENU_LST);
				if (this.GetOSVersion() == "Vista")
					File.Delete(this.mRootPath + AdminServant.GRLDR_MBR);
				else
					File.Delete(this.mBOOTALT);
			}
			catch (Exception ex) {
				error = error + "\n" + ex.Message;
				withErrors = true;
			}

			if (withErrors)
				throw new Exception("The following errors occurred during Cleanup:" + error);
			this.mEventLog.Add("- Cleanup finished!");
		}

	    /// <summary>
	    /// Passes the configured mode, the file and the log path to DefragOperation; the only call
	    /// is its constructor and the instance is not kept.
	    /// </summary>
	    public void StartDefrag(string aFileToDefrag) {
			this.mEventLog.Add("- Started defragging '" + aFileToDefrag + "'.");

            new CSToCPPBridge.DefragOperation(mDefragMode, aFileToDefrag, mLogFile);
			
			this.mEventLog.Add("- Finished defragging '" + aFileToDefrag + "'.");
		}

		void RunApp(string aFile, string aArgs) {
		}

		public bool PTEUpdateVerify(string aFile) {
			string sigCommand;
			System.Diagnostics.Process sigProcess;
			string sigResults;

			mEventLog.Add("Verifying signature...");
			// Rejects null or invalid path characters before the path is placed inside quoted
			// arguments.
			if (aFile == null || aFile.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
				throw new ArgumentException("'" + aFile + "' is not a valid file path.", "aFile");
			sigProcess = new System.Diagnostics.Process();
			sigProcess.StartInfo.UseShellExecute = false;
			sigProcess.StartInfo.FileName = this.mGPGExe;
			sigCommand = this.mGPGFirstArgs + " \"" + aFile + this.mSignatureExt + "\" \"" + aFile + "\"";
			sigProcess.StartInfo.Arguments = sigCommand;
			sigProcess.StartInfo.RedirectStandardError = true;
			this.mEventLog.Add("- Starting process - '\"" + this.mGPGExe + "\" " + sigCommand + "'");
			sigProcess.Start();
			// Standard error is read to its end before waiting, so the child cannot block on a
			// full pipe; the wait is capped at 30 seconds.
			sigResults = sigProcess.StandardError.ReadToEnd();
			sigProcess.WaitForExit(30000);
			this.mEventLog.Add("- Process ended - " + sigProcess.ExitCode);
			this.mEventLog.Add("- Standard error output:\r\n" + sigResults);
			if (sigProcess.ExitCode == 0 && sigResults.Contains("gpg: Good signature")) {
				mEventLog.Add("Good signature!");
				return true;
			}
			else {
				int pathBreak;
				string dir;
				string searchPattern;
				string[] filesInDir;

				mEventLog.Add("Bad signature!");
				pathBreak = aFile.LastIndexOf("\\");
				dir = aFile.Substring(0, pathBreak);
				searchPattern = aFile.Substring(pathBreak + 1) + "*.*";
				mEventLog.Add("Deleting downloaded files, '" + dir + "','" + searchPattern + "'");
				filesInDir = Directory.GetFiles(dir, searchPattern);
				foreach (string curFile in filesInDir) {
					mEventLog.Add("- Deleting '" + curFile + "'");
					File.Delete(curFile);
				}
				mEventLog.Add("Deleted invalid/corrupt files!");

				return false;
			}
		}

		/// <summary>
		/// Starts the update with the configured arguments (default '/s') and returns without
		/// waiting for it or checking its exit code; verification is the separate PTEUpdateVerify
		/// call.
		/// </summary>
		public void PTEUpdateRun(string aFile) {
			Process upFile;

			this.mEventLog.Add("Run update - '" + aFile + " " + this.mUpdateArgs + "'.");
			upFile = new Process();
			upFile.EnableRaisingEvents = false;
			upFile.StartInfo.FileName = aFile;
			upFile.StartInfo.Arguments = this.mUpdateArgs;
			upFile.Start();
		}
	} // AdminServant
} // EvbeRio
