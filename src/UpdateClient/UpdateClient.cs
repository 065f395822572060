using System;

namespace Update
{
	public class UpdateClient
	{
		const int SW_SHOWNORMAL = 1;

		public delegate void EventUploadFile(double dPercent);
		public delegate void EventUpdate(string Message);
		public delegate void EventDownload(int Max, int Pos);
		public delegate void EventFinsih();
		public delegate void EventFinishFiles(int UpdatedFiles);
		/// <summary>
		/// Delegate for DebugInfo
		/// </summary>
		public delegate void DebugInfo(string DebugMessage);

		/// <summary>
		/// Progress of the upload
		/// </summary>
		public event Update.UpdateClient.EventUploadFile OnUploadFile;
		/// <summary>
		/// Status message during the update
		/// </summary>
		public event Update.UpdateClient.EventUpdate OnUpdate;
		/// <summary>
		/// Progess of the Download
		/// </summary>
		public event Update.UpdateClient.EventDownload OnDownload;
		/// <summary>
		/// Finish Event after update
		/// </summary>
		public event Update.UpdateClient.EventFinsih OnFinish;
		/// <summary>
		/// Finish Event after update
		/// </summary>
		public event Update.UpdateClient.EventFinishFiles  OnFinishFiles;
		public event Update.UpdateClient.DebugInfo OnDebugInfo = null;
		/// <summary>
		/// A Update dir was created
		/// </summary>
		public event Update.UpdateClient.EventUpdate OnUpdateDirCreated;

		string _UpdateUrl;
		bool _bNoGui;
		int _UpdateFiles;
		public bool _DontShowDebugLogging;
		public bool _MakeCopyOfUpdatesFiles;
		public bool _UseSmallTimeOut;
		string _strUpdatePath;
		public System.Collections.Hashtable _htNotToDownload = null;

		private MelmeRel.soapUpdate.UpService _soapServ;
		[System.Runtime.InteropServices.DllImport("User32.dll")]
		private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);
		[System.Runtime.InteropServices.DllImport("User32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd); 


		public UpdateClient()
		{
			// default _UpdateUrl
			this._UpdateUrl = "https://soap.updateserver.example/updateservice";
			_bNoGui = false;
			InitClass();
			// use default timeout		
			this._UseSmallTimeOut = false;
		}

		public UpdateClient(bool NoGui)
		{
			// default _UpdateUrl
			this._UpdateUrl = "https://soap.updateserver.example/updateservice";
			_bNoGui = NoGui;
			// default _DontShowDebugLogging in Gui mode is false
			this._DontShowDebugLogging = NoGui;
			// use default timeout		
			this._UseSmallTimeOut = false;
			InitClass();
		}
		public UpdateClient(string strUpdateUrl)
		{
			_bNoGui = false;
			this._UpdateUrl = strUpdateUrl;
			// use small timeout		
			this._UseSmallTimeOut = true;
			InitClass();
		}

		private void InitClass()
		{
			this._UpdateFiles = 0;
		}
		/// <summary>
		/// Check to determine whether the given process is already running.
		/// If not then the current process represents the first (and only) instance.
		/// </summary>
		public bool CheckInstance()
		{
			System.Diagnostics.Process instance = RunningInstance();
			if(instance == null)
				return false; // Only instance

			// There is another instance of this process.
			// The current process must terminate immediately.
			HandleRunningInstance(instance);
			return true;
		}
	
		/// <summary>
		/// Checkt ob es noch ein Instanz des Start Programms gibt
		/// liefert den prozess der intzanz bzw null wenn es keine instanz gibt
		/// </summary>
		/// <returns></returns>
		public static System.Diagnostics.Process RunningInstance()
		{
			System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess();
			// Returns the first other process with the same process name, or null when this is the
			// only one.
			System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(current.ProcessName);
 
			//Loop through the running processes and check 
			//whether one of them has the same Id as the current process.
			foreach (System.Diagnostics.Process process in processes)
			{
				if (process.Id != current.Id) 
					return process;
			}
			return null;
		}
		/// <summary>
		/// Handels a running process
		/// </summary>
		/// <param name="instance"></param>
		public static void HandleRunningInstance(System.Diagnostics.Process instance)
		{
			ShowWindowAsync(instance.MainWindowHandle, SW_SHOWNORMAL);
			SetForegroundWindow(instance.MainWindowHandle);
		}
		/// <summary>
		/// Setzt die Sicherheitseinstellung
		/// </summary>
		/// <param name="Name"></param>
		/// <param name="Description"></param>
		/// <param name="Permission"></param>
		/// <param name="Url"></param>
		/// <returns></returns>
		public bool SecSetter(string Name, string Description, string Permission, string Url)
		{
			try
			{
				nxSecSetter.soapSec sec = new nxSecSetter.soapSec();
				sec.SetSecurety(Name, Description, Permission, Url);
				sec = null;
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Prüft auf Updates und Startet das Hauptprogramm
		/// </summary>
		/// <param name="AppId"></param>
		/// <param name="debug"></param>
		/// <param name="SourceDir"></param>
		/// <param name="StartApp"></param>
		/// <param name="_OptParameter"></param>
		/// <returns></returns>
		public bool Check(int AppId, string debug, string SourceDir, bool StartApp, string[] _OptParameter)
		{
			_strUpdatePath = string.Empty;
			// set the security
			try
			{
				nxSecSetter.soapSec sec = new nxSecSetter.soapSec();
				sec.SetSecurety("Dalmemex (Update Client)", "Update Client:", "FullTrust", this._UpdateUrl+"*");
				sec = null;
			}
			catch
			{}

			// Any exception during the instance check is ignored, and the update goes ahead.
			try
			{
				// check for an running instance
				if(StartApp && CheckInstance())
				{
					// Another process with the same name is already running. It is brought to the
					// front, and nothing is updated or started; the return value is false.
					if(!this._DontShowDebugLogging)this._OnUpdate("Finish: Find running Instance");
					this._OnFinish();
					return false;
				}
			}
			catch
			{}

			if(!this._DontShowDebugLogging)this._OnUpdate("check the destination directory ");
			if(!System.IO.Directory.Exists(SourceDir))
			{
				System.IO.Directory.CreateDirectory(SourceDir);
			}
	
			if(!this._DontShowDebugLogging)this._OnUpdate("check proxy");
			// The default proxy is saved here and written back once the plugin and file checks are
			// done.
			System.Net.IWebProxy isave_proxi= System.Net.WebRequest.DefaultWebProxy;

			this._soapServ = new MelmeRel.soapUpdate.UpService();
			this._soapServ.Url= this._UpdateUrl + "/Main.asmx";
			this._soapServ.CookieContainer  = new System.Net.CookieContainer();
			if(_UseSmallTimeOut)this._soapServ.Timeout = 15000;
			this._soapServ.Timeout = 10000;
			// GetUpdate runs with a 10 s timeout. The 200 s set afterwards applies to the GetFile
			// calls made while checking files.
			MelmeRel.soapUpdate.cUpdate sUp = this._soapServ.GetUpdate(AppId, debug);
			this._soapServ.Timeout = 200000;

			// check ob die Update DLL's installiert sind
			if(!this._DontShowDebugLogging)this._OnUpdate("get plugins");
			CheckPlugins(sUp, AppId, debug, SourceDir);
			if(!this._DontShowDebugLogging)this._OnUpdate("get files");
			CheckFile(sUp, AppId, debug, SourceDir);
			System.Net.WebRequest.DefaultWebProxy = isave_proxi;

			if(StartApp)
			{
				if(sUp.Run != null)
				{
					for(int i = 0; i < sUp.Run.Length ; i++)
					{
						this.ShowDebugInfo("Starte Applikation: " + sUp.Run[i].Name);
						this.RunProgramm(false, SourceDir, sUp.Run[i], _OptParameter);
					}
				}
			}

			if(!this._DontShowDebugLogging)this._OnUpdate("Finish:");
			this._OnFinish();
			return true;
		}
		/// <summary>
		/// Debug Meldung raussenden
		/// </summary>
		/// <param name="p"></param>
		private void ShowDebugInfo(string p)
		{
			if(OnDebugInfo != null)
			{
				OnDebugInfo(p);
			}
		}
		/// <summary>
		/// Updates laden ohne Parameter
		/// </summary>
		/// <param name="AppId"></param>
		/// <param name="debug"></param>
		/// <param name="SourceDir"></param>
		/// <param name="StartApp"></param>
		/// <returns></returns>
		public bool Check(int AppId, string debug, string SourceDir, bool StartApp)
		{
			return Check(AppId, debug, SourceDir, StartApp, new string[] {});
		}
		/// <summary>
		/// Updates laden ohne Parameter und default Starte Anwendung =true
		/// </summary>
		/// <param name="AppId"></param>
		/// <param name="debug"></param>
		/// <param name="SourceDir"></param>
		/// <returns></returns>
		public bool Check(int AppId, string debug, string SourceDir)
		{
			return Check(AppId, debug, SourceDir, true, new string[] {});
		}
		/// <summary>
		/// Prüft Plug-Ins
		/// </summary>
		/// <param name="cUp"></param>
		/// <param name="AppId"></param>
		/// <param name="debug"></param>
		/// <param name="SourceDir"></param>
		private void CheckPlugins(MelmeRel.soapUpdate.cUpdate cUp, int AppId, string debug, string SourceDir)
		{
			if(cUp.Plugin != null)
			{
				for(int iPlugin = 0; iPlugin < cUp.Plugin.Length; iPlugin++)
				{
					this.ShowDebugInfo("CheckPlugins: Name:" + cUp.Plugin[iPlugin].Name);
					bool bInstall = false;
					// One missing file or registry entry is enough to install the plugin. Types
					// other than "file" and "reg" are not checked and count as installed.
					// IsInstalled and Run must not be null.
					for(int instPl = 0; instPl < cUp.Plugin[iPlugin].IsInstalled.Length ; instPl++)
					{
						MelmeRel.soapUpdate.cIsInstalled _is = cUp.Plugin[iPlugin].IsInstalled[instPl];
						this.ShowDebugInfo("CheckPlugins: Pfad:" + _is.Pfad);
						if(_is.Type.ToLower() == "file")
						{
							if(CheckFilePlugin(_is) == false)
							{
								bInstall = true;
								break;
							}
						}
						else if(_is.Type.ToLower() == "reg")
						{
							if(CheckRegPlugin(_is) == false)
							{
								bInstall = true;
								break;
							}
						}
					}
					if(bInstall)
					{
						this.ShowDebugInfo("CheckPlugins_Install:" + cUp.Plugin[iPlugin].Name);
						int ipos = cUp.Plugin[iPlugin].DownloadPfad.LastIndexOf("\\");
						if(ipos == -1)
						{
							ipos = cUp.Plugin[iPlugin].DownloadPfad.LastIndexOf("/");
						}
						if(ipos > 0)
						{
							string strDateiName = cUp.Plugin[iPlugin].DownloadPfad.Substring(ipos);
							this._OnUpdate("Download: " + cUp.Plugin[iPlugin].Name);
							this.DownloadPluginFile(cUp.Plugin[iPlugin].DownloadPfad, SourceDir + "\\" + strDateiName);
							// Each Run entry is started and waited for before the downloaded file
							// itself is run with the plugin's Parameter. Both run from SourceDir.
							for(int instPl = 0; instPl < cUp.Plugin[iPlugin].Run.Length ; instPl++)
							{
								this.RunProgramm(true, SourceDir, cUp.Plugin[iPlugin].Run[instPl], new string[]{});
							}
							MelmeRel.soapUpdate.cRun _run = new MelmeRel.soapUpdate.cRun();
							_run.Name = strDateiName;
							_run.Parameter = cUp.Plugin[iPlugin].Parameter;
							_run.Typ = "File";
							this.RunProgramm(true, SourceDir, _run, new string[]{});
						}
					}
				}
			}
		}
		/// <summary>
		/// Download eines Plugin Files
		/// </summary>
		/// <param name="Url"></param>
		/// <param name="dest"></param>
		private void DownloadPluginFile(string Url, string dest)
		{

			System.Net.WebRequest w = System.Net.WebRequest.Create(Url); 
			System.Net.WebResponse r = w.GetResponse(); 
			r.GetResponseStream(); 
			// 100000000 is used as the progress maximum when the server sends no positive
			// Content-Length. Progress is reported after every 2040-byte read, including the final
			// read of 0 bytes.
			long lSize = 100000000;
			if(r.ContentLength > 0)
			{
				lSize =r.ContentLength;
			}
			r.Close();
			System.Net.WebClient d = new System.Net.WebClient(); 
			System.IO.Stream s = d.OpenRead(Url); 

			System.IO.FileStream f = System.IO.File.Create(dest);
			int iBytesCurrent = 0;
			byte[] b;
			b= new byte[2040];
			int readByte;
			readByte = 0;
			do
			{
				readByte = s.Read(b, 0, 2040);
 
				f.Write(b, 0, readByte); 
				// Prozess 
				iBytesCurrent += readByte;
				this._OnDownload((int)lSize, iBytesCurrent);

			}while(readByte != 0); 

			s.Close(); 
			f.Close(); 
		}
		/// <summary>
		/// Prüft die vorhandenen Plugins ob sie installiert sind
		/// </summary>
		/// <param name="_is"></param>
		private bool CheckFilePlugin(MelmeRel.soapUpdate.cIsInstalled _is)
		{
			string strPfad = MakePfad(_is.Pfad);
			if(System.IO.File.Exists(strPfad))
			{
				this.ShowDebugInfo("CheckFilePlugin: Pfad: " + _is.Pfad + " : TRUE");
				return true;
			}
			this.ShowDebugInfo("CheckFilePlugin: Pfad: " + _is.Pfad + " : FALSE");
			return false;

		}
		/// <summary>
		/// Prüft die Vorhandenen Plugins anhand der Registry einträge
		/// </summary>
		/// <param name="_is"></param>
		/// <returns></returns>
		private bool CheckRegPlugin(MelmeRel.soapUpdate.cIsInstalled _is)
		{
			Microsoft.Win32.RegistryKey reg = null;
			// Pfad must look like "HIVE\sub\key". Without a backslash, Substring(0, -1) throws
			// ArgumentOutOfRangeException. An unknown hive name leaves reg null, so the plugin
			// counts as not installed.
			int ipos = _is.Pfad.IndexOf("\\");
			string strStammSchl = _is.Pfad.Substring(0, ipos);
			string strKey = _is.Pfad.Substring(ipos+1);
			if(strStammSchl.ToUpper() == "HKEY_CURRENT_USER")
			{
				reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strKey);
			}
			else if(strStammSchl.ToUpper() == "HKEY_LOCAL_MACHINE")
			{
				reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strKey);
			}
			else if(strStammSchl.ToUpper() == "HKEY_USERS")
			{
				reg = Microsoft.Win32.Registry.Users.OpenSubKey(strKey);
			}
			else if(strStammSchl.ToUpper() == "HKEY_CURRENT_CONFIG")
			{
				reg = Microsoft.Win32.Registry.CurrentConfig.OpenSubKey(strKey);
			}
			else if(strStammSchl.ToUpper() == "HKEY_CLASSES_ROOT")
			{
				reg = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(strKey);
			}

			if(reg != null)
			{
				reg.Close();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Sustiutiert ein Pfad mit der Umgebungsvariablen 
		/// durch den normalen Pfad
		/// </summary>
		/// <param name="Pfad">Pfad mit der verdeckten %-Sysatemvariable (z.B. %System32%\kernel32.dll)</param>
		/// <returns></returns>
		private string MakePfad(string Pfad)
		{
			string Debug = "MakePfad: From: " + Pfad + " To: ";
			// Split from and to parameter 
			System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(
				"%(.*)%", System.Text.RegularExpressions.RegexOptions.Singleline);
			System.Text.RegularExpressions.Match m = r.Match(Pfad);
			if(m.Success)
			{
				string strWert = m.Groups[1].Value;
				if(strWert.ToLower() == "system32")
				{
					string strSystemPfad = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
					Pfad = Pfad.Replace("%" + strWert + "%", strSystemPfad);
				}
				else
				{
					string strEnvVar = System.Environment.ExpandEnvironmentVariables("%" + strWert + "%");
					Pfad = Pfad.Replace("%" + strWert + "%", strEnvVar);
				}
			}
			this.ShowDebugInfo(Debug + Pfad);
			return Pfad;
		}
		/// <summary>
		/// Aktive Dlls zum nicht updaten hinzufügen
		/// </summary>
		/// <param name="strFile"></param>
		public void AddNotToDownload(string strFile)
		{
			if(this._htNotToDownload == null)this._htNotToDownload = new System.Collections.Hashtable();
			// Hashtable.Add throws ArgumentException on a key that is already present, so adding
			// the same file twice, in any case, fails.
			this._htNotToDownload.Add(strFile.ToLower(), null);
		}
			
		/// <summary>
		/// Prückverfahren und dateien laden
		/// </summary>
		/// <param name="cUp"></param>
		/// <param name="AppId"></param>
		/// <param name="debug"></param>
		/// <param name="SourceDir"></param>
		private void CheckFile(MelmeRel.soapUpdate.cUpdate cUp, int AppId, string debug, string SourceDir)
		{
			if(cUp.Files != null)
			{
				for(int i = 0; i < cUp.Files.Length; i++)
				{	
					// The keys are lowercase (AddNotToDownload lowercases them), so skipping a
					// file does not depend on the case of its name.
					if(this._htNotToDownload == null || !this._htNotToDownload.ContainsKey(cUp.Files[i].Name.ToLower()))
					{
						// Progress is reported before each file as (file count, index), and reset
						// to (0, 0) at the end.
						this._OnDownload(cUp.Files.Length, i);
						if(System.IO.File.Exists(SourceDir + "\\" + cUp.Files[i].Name))
						{
							string strHash = this.GetFileHash(SourceDir + "\\" + cUp.Files[i].Name);
							// GetFileHash returns 32 uppercase hex digits with no dashes. The
							// comparison is case-sensitive, so MD5HASH only matches in that same
							// form.
							if(strHash != cUp.Files[i].MD5HASH)
							{
								this._OnUpdate("Update file:" + cUp.Files[i].Name );
								// A false result breaks out of the loop, so every file after this
								// one in cUp.Files is skipped for this run.
								if(this.DownloadFile(AppId, debug, cUp.Files[i].Name, 
									SourceDir + "\\" + cUp.Files[i].Name, cUp.Files[i].LastWriteTime)==false)break;
							}
							else
							{
								//Zeitstempel prüfen hier Download bestätigen
								if(System.IO.File.GetLastWriteTime(SourceDir + "\\" + cUp.Files[i].Name) != cUp.Files[i].LastWriteTime)
								{
									this._OnUpdate("Update file:" + cUp.Files[i].Name );
									if(this.DownloadFile(AppId, debug, cUp.Files[i].Name, 
										SourceDir + "\\" + cUp.Files[i].Name, 
										cUp.Files[i].LastWriteTime)==false)break;
								}
							}
						}
						else
						{
							this._OnUpdate(cUp.Files[i].Name+"" );
							if(this.DownloadFile(AppId, debug, cUp.Files[i].Name, 
								SourceDir + "\\" + cUp.Files[i].Name, 
								cUp.Files[i].LastWriteTime)==false)break;
						}
					}
				}
			}
			this._OnDownload(0, 0);
		}
		
		/// <summary>
		/// Download Datei
		/// </summary>
		/// <param name="AppId"></param>
		/// <param name="DebugPfad"></param>
		/// <param name="FileName"></param>
		/// <param name="DestFile"></param>
		/// <param name="LastWriteTime"></param>
		/// <returns></returns>
		private bool DownloadFile(int AppId, string DebugPfad, string FileName, string DestFile, DateTime LastWriteTime)
		{
			bool bFinish = false;
			for(int i = 0; !bFinish && i < 2 ; i++)
			{
				byte[] bData = this._soapServ.GetFile(AppId, DebugPfad, FileName);
				// DecodeZipAndSave returns 1 when the file is written, 0 on any exception (the
				// download is tried again, at most two tries in all) and 99 when the locked file
				// was not retried. In that case the whole CheckFile loop stops.
				switch(DecodeZipAndSave(bData, DestFile, LastWriteTime))
				{
					case 1:
						bFinish = true;
						i=0;
						break;
					case 0:
						bFinish = false;
						break;
					case 99:
						return false;
				}
			}
			return bFinish;
		}
		/// <summary>
		/// Entpacken imd Speichern des Updates
		/// </summary>
		/// <param name="bData"></param>
		/// <param name="FileName"></param>
		/// <param name="LastWriteTime"></param>
		/// <returns></returns>
		private int DecodeZipAndSave(byte[] bData, string FileName, DateTime LastWriteTime)
		{
			try
			{
				System.IO.MemoryStream m = new System.IO.MemoryStream(bData);
				ICSharpCode.SharpZipLib.GZip.GZipInputStream g = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(m);
				int len = 0;
				byte[] b = new byte[4024];
				// Update File löschen
				if(System.IO.File.Exists(FileName))
				{
					while(true)
					{
						try
						{
							if(_MakeCopyOfUpdatesFiles)
							{
								if(_strUpdatePath == null || _strUpdatePath.Length == 0)
								{
									// There is one backup directory per Check call, because Check
									// resets _strUpdatePath. If "<dir>\yyMMdd" already exists,
									// "<dir>\yyMMdd01", "…02" and so on are tried until a free
									// name is found.
									_strUpdatePath = System.IO.Path.GetDirectoryName(FileName) 
										+ "\\" + DateTime.Now.ToString("yyMMdd");
									if(System.IO.Directory.Exists(_strUpdatePath))
									{
										int i = 1;
										while(true)
										{
											if(System.IO.Directory.Exists(_strUpdatePath+i.ToString("00")))
											{
												i++;
											}
											else
											{
												_strUpdatePath = _strUpdatePath + i.ToString("00");
												break;
											}
										}
									}
								
									System.IO.Directory.CreateDirectory(_strUpdatePath);
									OnCreateSubDir(_strUpdatePath);
								}
								string strFileNameNew = _strUpdatePath + "\\" 
									+ System.IO.Path.GetFileName(FileName);
								if(System.IO.File.Exists(strFileNameNew))
								{
									System.IO.File.Delete(strFileNameNew);
								}
								System.IO.File.Move(FileName, strFileNameNew);
							}
							else
							{
								System.IO.File.Delete(FileName);
							}
							break;
						}
						catch
						{
							// With _bNoGui set, a locked file fails at once with 99. Otherwise the
							// user may retry as often as wanted, and Cancel returns 99.
							if(this._bNoGui || System.Windows.Forms.MessageBox.Show(
								"Die Datei " + FileName + " kann nicht aktualisiert werden.\r\n" 
								+ "Bitte beenden Sie die Anwendung.", "", 
								System.Windows.Forms.MessageBoxButtons.RetryCancel, 
								System.Windows.Forms.MessageBoxIcon.Exclamation) != System.Windows.Forms.DialogResult.Retry)
							{
								return 99;
							}												
						}
					}
				}
				// OpenWrite does not truncate an existing file, which is why any old copy is moved
				// or deleted above before writing. The timestamp set below must match the server's
				// LastWriteTime, or CheckFile will download the file again on the next run.
				System.IO.FileStream f = System.IO.File.OpenWrite(FileName);
				try
				{
					while((len = g.Read(b, 0, 4024)) != 0)
					{
						f.Write(b, 0, len);
					}
				}
				finally
				{
					f.Close();
					g.Close();
				}
				System.IO.File.SetLastWriteTime(FileName, LastWriteTime);
				this._UpdateFiles++;
				return 1;
			}
			catch(System.Exception ex)
			{
				this.ShowDebugInfo(ex.Message + "\r\n" + ex.StackTrace);
			}
			return 0;
		}
		/// <summary>
		/// ErzeugenHAs code für Datei
		/// </summary>
		/// <param name="FileName"></param>
		/// <returns></returns>
		private string GetFileHash(string FileName)
		{
			System.IO.FileStream r = System.IO.File.OpenRead(FileName);
			System.Security.Cryptography.MD5CryptoServiceProvider md5;
			md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
			byte[] bData = md5.ComputeHash(r);
			r.Close();
			return  System.BitConverter.ToString(bData).Replace("-", "");
		}
		/// <summary>
		/// Raise Event for Update Message
		/// </summary>
		/// <param name="Message"></param>
		public void _OnUpdate(string Message)
		{
			if(OnUpdate != null)
			{
				OnUpdate(Message);
			}
		}
		/// <summary>
		/// Raise Event for Update download event
		/// </summary>
		/// <param name="Max"></param>
		/// <param name="Pos"></param>
		public void _OnDownload(int Max, int Pos)
		{
			if(OnDownload != null)
			{
				OnDownload(Max, Pos);
			}
		}
		/// <summary>
		/// Raise Event for finish download
		/// </summary>
		public void _OnFinish()
		{
			if(OnFinish != null)
			{
				OnFinish();
			}
			// OnFinishFiles always follows OnFinish. The count covers every file written by this
			// instance, because only the constructors reset it.
			this._OnFinishFiles();
		}
		/// <summary>
		/// Raise Event for updated file count
		/// </summary>
		public void _OnFinishFiles()
		{
			if(OnFinishFiles != null)
			{
				OnFinishFiles(_UpdateFiles);
			}
		}
		/// <summary>
		/// Runs an App after update
		/// </summary>
		/// <param name="Wait"></param>
		/// <param name="SourceDir"></param>
		/// <param name="_run"></param>
		/// <param name="strParam"></param>
		private void RunProgramm(bool Wait, string SourceDir, MelmeRel.soapUpdate.cRun _run, string[] strParam)
		{
			try
			{
				this.ShowDebugInfo("RunProgramm: Wait:" + Wait + 
					" SourceDir: " + SourceDir + " _run:" + _run.Name );
				// An empty Name is silently ignored. An empty Pfad resolves the program relative
				// to SourceDir.
				if(_run.Name.Trim() == "")return;
				string strFile = "" ;
				if(_run.Pfad == null || _run.Pfad == "")
				{
					strFile = SourceDir + "\\";
				}
				else
				{
					strFile = _run.Pfad + "\\";
				}
				strFile += _run.Name;
				if(_run.Typ.ToLower() == "file")
				{
					// Extra parameters from Check are appended after the Parameter from the
					// server, separated by spaces.
					System.Diagnostics.ProcessStartInfo _info = new System.Diagnostics.ProcessStartInfo(strFile, _run.Parameter);
					if(strParam != null && strParam.Length > 0)
					{
						_info.Arguments = _info.Arguments + " " + string.Join(" ", strParam);
						_info.Arguments = _info.Arguments.Trim();
					}
					_info.UseShellExecute = true;
					_info.ErrorDialog = false;
					_info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
					_info.WorkingDirectory = SourceDir;
					System.Diagnostics.Process _process = System.Diagnostics.Process.Start(_info);
					if(Wait)_process.WaitForExit();
				}
				else if(_run.Typ.ToLower() == "assembly")
				{
					System.Reflection.Assembly ass = System.Reflection.Assembly.LoadFrom(strFile);
					object[] param = new object[1];
					if(_run.Parameter != "")
					{
						param[0] = _run.Parameter.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
					}
					else
					{
						param[0] = null;
					}
					ass.EntryPoint.Invoke(ass.EntryPoint.GetType(), param);
				}
			}
			catch(System.Exception ex)
			{
				this.ShowDebugInfo(ex.Message + "\r\n" + ex.StackTrace);
			}
		}
		/// <summary>
		/// event Update dir created raise
		/// </summary>
		/// <param name="strText"></param>
		private void OnCreateSubDir(string strText)
		{
			if(OnUpdateDirCreated != null)
			{
				OnUpdateDirCreated(strText);
			}
		}
		/// <summary>
		/// determine if you want to upload files
		/// </summary>
		/// <param name="strAppId"></param>
		/// <param name="CustId"></param>
		/// <param name="strFilename"></param>
		/// <param name="ShadowCopy"></param>
		/// <returns></returns>
		public bool UploadFile(string strAppId, string CustId, string strFilename, bool ShadowCopy)
		{
			string[] bf = new string[]{strFilename};
			return this.UploadFile(strAppId, CustId, bf, ShadowCopy);
		}
		/// <summary>
		/// determine if you want to upload files
		/// </summary>
		/// <param name="strAppId"></param>
		/// <param name="CustId"></param>
		/// <param name="strFiels"></param>
		/// <param name="ShadowCopy"></param>
		/// <returns></returns>
		public bool UploadFile(string strAppId, string CustId, string[] strFiels, bool ShadowCopy)
		{
			bool bReturn = false;
			string strTmpFile = this.PackFile(strFiels, ShadowCopy) ;
			bReturn = this.TransferFile(strAppId, CustId, strTmpFile);
			// The temporary zip is deleted whether the transfer returned true or false.
			System.IO.File.Delete(strTmpFile);
			return bReturn;
		}

		/// <summary>
		/// Converts given file in a zip stream
		/// </summary>
		/// <param name="strFiles"></param>
		/// <param name="bShadowCopy"></param>
		/// <returns></returns>
		private string PackFile(string[] strFiles, bool bShadowCopy)
		{
			string strOldFileName = string.Empty;
			string strTempFile = System.IO.Path.GetTempFileName() ;
			ICSharpCode.SharpZipLib.Zip.ZipOutputStream zipStream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(System.IO.File.Create(strTempFile));
			zipStream.SetLevel(9); // Set maximum compression
			// A single temporary file is reused as the shadow copy for every source file and
			// deleted after each one is packed.
			if(bShadowCopy)
				strOldFileName =System.IO.Path.GetTempFileName(); 
				
			for(int j = 0; j<strFiles.Length; j++)
			{
				if(bShadowCopy)	
				{
					System.IO.File.Copy(strFiles[j], strOldFileName, true);
				}
				else
				{
					strOldFileName = strFiles[j];
				}
				// The entry holds the file name only, so two source files with the same name in
				// different directories give duplicate entry names.
				ICSharpCode.SharpZipLib.Zip.ZipEntry Packed = new ICSharpCode.SharpZipLib.Zip.ZipEntry(System.IO.Path.GetFileName(strFiles[j]));
				// DBFile nach Binary einlesen
				System.IO.BinaryReader  objBReader = new System.IO.BinaryReader(System.IO.File.Open((strOldFileName),System.IO.FileMode.Open));
				zipStream.PutNextEntry(Packed);
				byte[] bDataTrans;
				do
				{
					bDataTrans = objBReader.ReadBytes(1024 * 100);
					if(bDataTrans.Length > 0)
					{
						zipStream.Write(bDataTrans, 0, bDataTrans.Length);
					}
				}while(bDataTrans.Length > 0);
				objBReader.Close();
				if(bShadowCopy)
				{
					System.IO.File.Delete(strOldFileName);
				}
			}
			zipStream.Close();
		
			return strTempFile;
		}
		/// <summary>
		/// file transfer with shadowcopy
		/// </summary>
		/// <param name="strApp"></param>
		/// <param name="strCust"></param>
		/// <param name="strDBPacked"></param>
		/// <returns></returns>
		private bool TransferFile(string strApp, string strCust, string strDBPacked)
		{
			MelmeRel.soapUpdate.UpService soapServ = new MelmeRel.soapUpdate.UpService();
			soapServ.Url=  this._UpdateUrl + "/Main.asmx";
			soapServ.CookieContainer  = new System.Net.CookieContainer();
			soapServ.UploadStart(strCust, strApp);
			// DBFile nach Binary einlesen
			System.IO.BinaryReader  objBReader = new System.IO.BinaryReader(System.IO.File.Open((strDBPacked),System.IO.FileMode.Open));
			try
			{
				int ipos = 0;
				byte[] bDataTrans;
				do
				{
					bDataTrans = objBReader.ReadBytes(1024 * 100);
					int z = 10;
					if(bDataTrans.Length > 0)
					{
						do
						{
							try
							{
								// ipos counts chunks, not bytes: 0, 1, 2 and so on. Each chunk of
								// up to 100 KB gets 10 attempts. z becomes -1 on success and
								// reaches 0 only after ten failures, which aborts the upload.
								soapServ.UploadData(ipos, bDataTrans);
								if(this.OnUploadFile != null)
								{
									// This gives a percentage of the packed file. For a
									// 256000-byte file, the first 102400-byte chunk gives
									// 102400*100/256000 = 40.0.
									double fEndPos = objBReader.BaseStream.Position*100;
									fEndPos=fEndPos/objBReader.BaseStream.Length;
									this.OnUploadFile(fEndPos);
								}
								z = -1;
								ipos++;
							}
							catch(System.Exception ex)
							{
								this.ShowDebugInfo("UploadError: " + ex.Message + "\r\nVerbleibende Versuche " + z );
								z -- ;
							}
						}while(z > 0);
						if(z == 0)
						{
							throw new System.Exception("Upload Error: Datei konnte nicht gesendet werden!");
						}
					}
				}while(bDataTrans.Length > 0);
				soapServ.UploadEnd();
				return true;
			}
			catch(System.Exception ex)
			{
				throw ex;
			}
			finally
			{
				// Binary Datei zu
				if(objBReader != null)objBReader.Close();
			}
		}

	}
}
