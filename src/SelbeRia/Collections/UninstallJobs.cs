/*
 * Fetches uninstall jobs for this device from a server, carries out each one locally, reports the
 * outcomes and remembers which jobs ran. Collect starts ThreadCollection on a background thread.
 * That thread posts a "get" request, and for each job not yet recorded in the job file it looks up
 * the app's Uninstall registry entry with GetUninstallRegInfo and acts on it through one of the
 * two ExecUninstaller overloads. The collected results go to the server through SetUninstallUpdate
 * and then into the job file through AppendResult, which later runs check so they can skip
 * finished jobs. Directories that could not be removed are listed in the error file, and
 * UninstallRemainingJobs retries them when it is called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using IOPath = System.IO.Path;
using AppPaths;
using BackgroundLogging;
using SelbeRia.Modules;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelbeRia.Collections
{
	public class UninstallJobs
	{
		private Thread _thread;
		/// <summary>
		/// JSON object keyed by AppGuid. AppendResult writes it, and ThreadCollection reads it to
		/// skip jobs that already ran.
		/// </summary>
		private string _jobfile;
		/// <summary>
		/// Plain text with one directory path per line. The folder-deleting ExecUninstaller appends
		/// to it, and UninstallRemainingJobs rewrites it.
		/// </summary>
		private string _errorFile;

		public UninstallJobs()
		{
			// Both files live in the update directory, which AppendResult creates when the job
			// file does not exist yet.
			_jobfile = IOPath.Combine(PathProvider.GetUpdateDirectory(), "agentuninstalling.log");
			_errorFile = IOPath.Combine(PathProvider.GetUpdateDirectory(), "undeleted.log");

			Console.WriteLine("UninstallJobs");
		}

		public void Collect()
		{
			// Collect returns at once. Outcomes show up only in the log and the two files, and
			// IsBackground keeps the thread from holding the process open.
			_thread = new Thread(ThreadCollection);
			_thread.Name = "UninstallJobs";
			_thread.IsBackground = true;
			_thread.Start();
		}

		public void ThreadCollection()
		{
			AVLog.Log(LogSource.UninstallJobs, "========= UninstallJobs ==========", false);
			try
			{
				AVLog.Log(LogSource.UninstallJobs, "Job create ", true);

				// Without a device ID the server cannot be asked, so the run ends here before any
				// network call.
				string deviceid = SettingsProvider.GetDeviceGuid();

				AVLog.Log(LogSource.UninstallJobs, "deviceid: " + deviceid, false);

				if (string.IsNullOrEmpty(deviceid))
				{
					AVLog.Log(LogSource.UninstallJobs, "could not find anydesk ID. 424", false);
					return;
				}

				AVLog.Log(LogSource.UninstallJobs, "Requesting uninstall jobs.", false);

				string url = SettingsProvider.GetInstance().GetSetting("uninstallcommand");

				// The "get" request names the device by both its ID and its machine name. The same
				// URL setting is used again later for the "update" report.
				JObject json = new JObject();
				json.Add("mode", "get");
				json.Add("deviceID", deviceid);
				json.Add("hostName", Environment.MachineName);

				JArray jsondata = null;
				JArray AppendJson = new JArray();

				APIClient apiClient = new APIClient(url);
				ApiResult apiResult = apiClient.Call(json);
				// A failed call, a blank body or a body that is not a JSON array all leave
				// jsondata null, and the check below treats that the same as an empty job list.
				if (apiResult.Success)
				{
					if (!string.IsNullOrWhiteSpace(apiResult.Result))
					{
						try
						{
							jsondata = JArray.Parse(apiResult.Result);
						}
						catch (Exception) { }

						AVLog.Log(LogSource.UninstallJobs, "UninstallJobs response: " + apiResult.Result, true);
					}
				}

				if (jsondata == null || jsondata.Count == 0)
				{
					AVLog.Log(LogSource.UninstallJobs, "could not find jobs.", false);
					return;
				}

				AVLog.Log(LogSource.UninstallJobs, string.Format("UninstallJobs found {0} job(s)", jsondata.Count), false);

				JObject logObj = null;

				// The job file is read once, before the loop. A missing or unparsable file leaves
				// logObj null, so every job counts as new.
				if (File.Exists(_jobfile))
				{
					try
					{
						logObj = JsonConvert.DeserializeObject(File.ReadAllText(_jobfile)) as JObject;
					}
					catch { }
				}

				foreach (JToken jdata in jsondata)
				{
					AVLog.Log(LogSource.UninstallJobs, string.Format("UninstallJobs GUID: {0}", jdata["AppName"]), false);

					// A job is skipped when its AppGuid string is already a key in the job file.
					if (logObj == null || logObj[((string)jdata["AppGuid"]).ToString()] == null)
					{
						try
						{
							// The registry search uses the job's AppName, which must equal an
							// installed DisplayName exactly.
							JObject regInfo = GetUninstallRegInfo(((string)jdata["AppName"]).ToString());

							// Each result echoes the job fields the server sent and adds this
							// machine's identity, so the report can be matched to its job.
							JObject appendobj = new JObject();
							appendobj.Add("JobID", jdata["JobID"]);
							appendobj.Add("AppGuid", jdata["AppGuid"]);
							appendobj.Add("AppName", jdata["AppName"]);
							appendobj.Add("ResponseParam", jdata["ResponseParam"]);
							appendobj.Add("DeviceID", deviceid);
							appendobj.Add("ComputerName", DeviceInfo._staticData.HostName);
							appendobj.Add("IP", DeviceInfo._staticData.IP);

							if (regInfo != null)
							{
								string execGuid;
								// Uninstall strings that begin with "MsiExec" in exactly this case
								// are rerun through msiexec with only the product code, which lets
								// the /qn switch be added.
								if (regInfo["UninstallString"] != null
									&& ((string)regInfo["UninstallString"]).StartsWith("MsiExec"))
								{
									// Example: "MsiExec.exe /X{1111-AAAA}" splits on '{' into
									// "MsiExec.exe /X" and "1111-AAAA}". Removing '}' then leaves
									// "1111-AAAA".
									execGuid = ((string)regInfo["UninstallString"]).Split('{')[1].Replace("}", "");
									var msiResult = ExecUninstaller("msiexec.exe /x {" + execGuid + "} /qn");
									// ExecUninstaller returns null when the command exited with
									// code 0 and error text otherwise. Here null becomes
									// ExecResult 1 and text becomes 0, and ExecMsg carries the
									// text.
									appendobj.Add("ExecResult", msiResult != null ? 0 : 1);
									appendobj.Add("ExecMsg", msiResult);
								}
								else if (regInfo["UninstallString"] != null)
								{
									string exeResult = ExecUninstaller((string)regInfo["UninstallString"]);
									appendobj.Add("ExecResult", exeResult != null ? 0 : 1);
									appendobj.Add("ExecMsg", exeResult);
								}
								else if (regInfo["InstallLocation"] != null)
								{
									string deleteResult = ExecUninstaller((string)regInfo["InstallLocation"], (string)regInfo["RegPath"]);
									appendobj.Add("ExecResult", deleteResult != null ? 0 : 1);
									appendobj.Add("ExecMsg", deleteResult);
								}
								else
								{
									// An entry with neither value, like a missing entry below, is
									// still reported with ExecResult 0 and a message, so each new
									// job that gets this far yields one result.
									appendobj.Add("ExecResult", 0);
									appendobj.Add("ExecMsg", "Empty uninstall information.");
								}
							}
							else
							{
								appendobj.Add("ExecResult", 0);
								appendobj.Add("ExecMsg", string.Format("Could not find uninstall information of APP: {0}", jdata["AppName"]));
							}

							// Only jobs that reach this point without an exception are reported
							// and recorded. A job that threw never enters the job file, so the
							// next run tries it again.
							AppendJson.Add(appendobj);
							appendobj = null;
							regInfo = null;

							AVLog.Log(LogSource.UninstallJobs, string.Format("App was uninstalled. APPID: {0}", jdata["AppName"]), false);
						}
						catch (Exception e)
						{
							AVLog.Log(LogSource.UninstallJobs, string.Format("UninstallJobs could not uninstall App. APPID: {0}", jdata["AppName"]), false);
							AVLog.Log(LogSource.UninstallJobs, e.Message ?? "", false);
							AVLog.Log(LogSource.UninstallJobs, e.StackTrace ?? "", false);
						}
					}
					else
					{
						AVLog.Log(LogSource.UninstallJobs, string.Format("UninstallJobs already runned Job, skip. GUID: {0}", jdata["AppGuid"]), false);
					}
				}

				if (AppendJson.Count > 0)
				{
					AVLog.Log(LogSource.UninstallJobs, "UninstallJobs 결과 보고.", true);
					// The report is sent first, and the local record is written whether or not the
					// report succeeded.
					SetUninstallUpdate(AppendJson);
					AppendResult(AppendJson);

					AVLog.Log(LogSource.UninstallJobs, "UninstallJobs done.", false);
				}

				logObj = null;
				apiResult = null;

				json = null;

				AppendJson.Clear();
				AppendJson = null;
				jsondata?.Clear();
				jsondata = null;
			}
			catch (Exception e)
			{
				AVLog.Log(LogSource.UninstallJobs, "UninstallJobs 전반적인 작업오류", false);
				AVLog.Log(LogSource.UninstallJobs, e.Message ?? "", false);
				AVLog.Log(LogSource.UninstallJobs, e.StackTrace ?? "", false);
			}

			AVLog.Log(LogSource.UninstallJobs, "UninstallJobs done", false);
		}

		/// <summary>
		/// Searches for an Uninstall subkey whose DisplayName equals appName. It returns all of
		/// that subkey's values as text plus "RegPath", the key's full name, or null when nothing
		/// matches or an error occurs.
		/// </summary>
		private JObject GetUninstallRegInfo(string appName)
		{
			AVLog.Log(LogSource.UninstallJobs, string.Format("GetUninstallRegInfo: {0}..", appName), true);
			// The two paths are searched in this order, and the first path with a match ends the
			// search.
			string[] regPaths = new string[] { @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" };
			string displayNameValue = "DisplayName";
			JObject rowobj = null;

			try
			{
				foreach (string path in regPaths)
				{
					RegistryKey baseReg = null;
					if (path.Contains("Wow"))
					{
						baseReg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
					}
					else
					{
						baseReg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
					}

					// The hive handle is disposed as soon as the Uninstall key is opened with
					// write access, and from here baseReg refers to that subkey. A missing key
					// gives null, and that path is skipped.
					using (RegistryKey hive = baseReg) baseReg = hive.OpenSubKey(path, true);
					if (baseReg == null) continue;

					String[] subKeys = baseReg.GetSubKeyNames();
					RegistryKey regInfo = null;
					foreach (String key in subKeys)
					{
						RegistryKey tmpReg = baseReg.OpenSubKey(key);
						// GetValue falls back to an empty string for subkeys without a
						// DisplayName. The comparison is case-sensitive under the current culture,
						// and the first match ends the scan.
						if (string.Equals(appName, (tmpReg.GetValue(displayNameValue, string.Empty)).ToString(), StringComparison.CurrentCulture))
						{
							regInfo = tmpReg;
							break;
						}
					}

					if (regInfo != null)
					{
						rowobj = new JObject();
						foreach (string valueName in regInfo.GetValueNames())
						{
							// Values become text through ToString. The only values read back later
							// are UninstallString, InstallLocation and RegPath.
							rowobj.Add(valueName, regInfo.GetValue(valueName).ToString());
						}
						// RegistryKey.ToString gives the full name starting with
						// "HKEY_LOCAL_MACHINE\", and the folder-deleting ExecUninstaller strips
						// that prefix.
						rowobj.Add("RegPath", regInfo.ToString());
						break;
					}

					if (regInfo != null)
					{
						regInfo.Dispose();
						regInfo = null;
					}

					if (baseReg != null)
					{
						baseReg.Dispose();
						baseReg = null;
					}
				}

				AVLog.Log(LogSource.UninstallJobs, "GetUninstallRegInfo done", true);
			}
			catch (Exception e)
			{
				AVLog.Log(LogSource.UninstallJobs, "Could not GetUninstallRegInfo", false);
				AVLog.Log(LogSource.UninstallJobs, e.Message ?? "", false);
				AVLog.Log(LogSource.UninstallJobs, e.StackTrace ?? "", false);
			}
			return rowobj;
		}

		/// <summary>
		/// Runs a command line through cmd.exe /C without a window. It returns null on success, or
		/// a message on timeout, on a non-zero exit code, or when the process cannot start.
		/// </summary>
		private string ExecUninstaller(string uninscmd)
		{
			AVLog.Log(LogSource.UninstallJobs, string.Format("ExecUninstaller: {0}", uninscmd), false);
			string ret = null;

			try
			{
				Process proc = Process.Start(new ProcessStartInfo("cmd.exe")
				{
					Arguments = $"/C \"{uninscmd}\"",
					UseShellExecute = false,
					CreateNoWindow = true
				});

				// Waits up to 60000 ms, which is 60 seconds. On timeout Kill ends the cmd.exe
				// process itself.
				if (!proc.WaitForExit(60000))
				{
					proc.Kill();
					ret = "The uninstaller did not end within 60 seconds.";
				}
				else if (proc.ExitCode != 0)
				{
					// Example: exit code 1 gives "The uninstaller exited with code 1." Any
					// non-zero code yields text, so the job counts as not cleanly run.
					ret = "The uninstaller exited with code " + proc.ExitCode + ".";
				}

				proc.Dispose();
				proc = null;

				AVLog.Log(LogSource.UninstallJobs, "ExecUninstaller done.", false);
			}
			catch (Exception e)
			{
				AVLog.Log(LogSource.UninstallJobs, "Could not ExecUninstaller.", false);
				AVLog.Log(LogSource.UninstallJobs, e.Message ?? "", false);
				AVLog.Log(LogSource.UninstallJobs, e.StackTrace ?? "", false);
				ret = e.Message;
			}

			return ret;
		}

		/// <summary>
		/// Removes an app that has no uninstall command. It stops processes named after the app's
		/// executables, deletes files, subfolders, the folder itself and then its Uninstall
		/// registry key. It returns null on success or the message of the step that threw.
		/// </summary>
		private string ExecUninstaller(string instPath, string regPath)
		{
			AVLog.Log(LogSource.UninstallJobs, string.Format("ExecUninstaller: {0}", instPath), false);
			string ret = null;

			try
			{
				//실행중일경우 강제종료
				instPath = IOPath.GetFullPath(instPath);
				// Every file under instPath whose extension contains "exe" supplies a process
				// name. For example, "C:\App\bin\tool.exe" leads to killing every running process
				// named "tool". A missing folder throws here, and the outer catch returns that
				// message.
				foreach (string fn in Directory.GetFiles(instPath, "*.*", SearchOption.AllDirectories).Where(f => IOPath.GetExtension(f).Contains("exe")).ToArray())
				{
					try
					{
						var processes = Process.GetProcessesByName(IOPath.GetFileNameWithoutExtension(fn));

						if (processes.Length>0)
						{
							foreach (var p in processes)
							{
								// If a kill fails, the remaining processes with that name are
								// skipped and the error goes to BackgroundLogger. The loop then
								// moves on to the next file.
								using (p) p.Kill();
							}
						}

						processes = null;
					}
					catch (Exception eInner) 
					{
						BackgroundLogger.LogDebug("UninstallJobs", "ExecUninstaller kill the process");
						BackgroundLogger.LogDebug("UninstallJobs", eInner.Message ?? "");
						BackgroundLogger.LogDebug("UninstallJobs", eInner.StackTrace ?? "");
					}
				}

				//설치폴더 삭제
				DirectoryInfo di = new DirectoryInfo(instPath);
				List<FileInfo> undeleted_fi = new List<FileInfo>();
				foreach (FileInfo fi in di.GetFiles())
				{
					try
					{
						fi.Delete();
					}
					catch (Exception eInner)
					{
						undeleted_fi.Add(fi);

						BackgroundLogger.LogDebug("UninstallJobs", "Could not delete: " + fi.FullName);
						BackgroundLogger.LogDebug("UninstallJobs", eInner.Message ?? "");
						BackgroundLogger.LogDebug("UninstallJobs", eInner.StackTrace ?? "");
					}
				}

				// Files still locked get a one-second pause and are then queued for deletion at
				// the next reboot.
				if (undeleted_fi.Count > 0)
				{
					Thread.Sleep(1000);
					foreach (FileInfo fi in undeleted_fi)
					{
						try
						{
							// A null new name together with MOVEFILE_DELAY_UNTIL_REBOOT marks the
							// file for deletion at reboot. SetLastError on the import lets the
							// parameterless Win32Exception pick up the error code.
							if (!MoveFileEx(fi.FullName, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT))
								throw new System.ComponentModel.Win32Exception();
						}
						catch (Exception eInner)
						{
							BackgroundLogger.LogDebug("UninstallJobs", "Could not MoveFileEx: " + fi.FullName);
							BackgroundLogger.LogDebug("UninstallJobs", eInner.Message ?? "");
							BackgroundLogger.LogDebug("UninstallJobs", eInner.StackTrace ?? "");
						}
					}
				}

				undeleted_fi.Clear();
				undeleted_fi = null;
				Thread.Sleep(1000);

				//설치하위폴더 삭제
				List<string> undeleted_di = new List<string>();
				// Subfolders are deleted recursively one at a time, so one locked subfolder does
				// not stop the others. Failures are collected by full path.
				foreach (var dinfo in di.GetDirectories())
				{
					try
					{
						dinfo.Delete(true);
					}
					catch (Exception eInner)
					{
						undeleted_di.Add(dinfo.FullName);

						BackgroundLogger.LogDebug("UninstallJobs", "Could not delete: " + dinfo.FullName);
						BackgroundLogger.LogDebug("UninstallJobs", eInner.Message ?? "");
						BackgroundLogger.LogDebug("UninstallJobs", eInner.StackTrace ?? "");
					}
				}

				//설치폴더 삭제
				try
				{
					// If anything is still inside, including files only queued for reboot, this
					// fails and the folder's own path is recorded as well.
					di.Delete(true);
				}
				catch (Exception eInner)
				{
					undeleted_di.Add(di.FullName);

					BackgroundLogger.LogDebug("UninstallJobs", "Could not delete: " + di.FullName);
					BackgroundLogger.LogDebug("UninstallJobs", eInner.Message ?? "");
					BackgroundLogger.LogDebug("UninstallJobs", eInner.StackTrace ?? "");
				}

				Thread.Sleep(1000);

				//레지스트리 삭제
				try
				{
					// Stripping the prefix turns the full name into a path relative to
					// Registry.LocalMachine. The key is opened first only to check that it exists
					// before its whole tree is deleted.
					var reg = Registry.LocalMachine.OpenSubKey(regPath.Replace(@"HKEY_LOCAL_MACHINE\", ""), true);
					if (reg != null)
					{
						Registry.LocalMachine.DeleteSubKeyTree(regPath.Replace(@"HKEY_LOCAL_MACHINE\", ""));
					}

					reg?.Dispose();
				}
				catch (Exception eInner)
				{
					BackgroundLogger.LogDebug("UninstallJobs", "Could not delete pended registry: " + di.FullName);
					BackgroundLogger.LogDebug("UninstallJobs", eInner.Message ?? "");
					BackgroundLogger.LogDebug("UninstallJobs", eInner.StackTrace ?? "");
					// Rethrowing sends the registry error to the outer catch, which returns its
					// message. It also skips writing the undeleted folders to the error file.
					throw eInner;
				}

				if (undeleted_di.Count > 0)
				{
					// UninstallRemainingJobs retries the folders listed here.
					File.AppendAllLines(this._errorFile, undeleted_di);
				}

				undeleted_di.Clear();
				undeleted_di = null;

				Thread.Sleep(1000);

				AVLog.Log(LogSource.UninstallJobs, "Delete the registry done.", false);
			}
			catch (Exception e)
			{
				AVLog.Log(LogSource.UninstallJobs, "Could not delete the registry.", false);
				AVLog.Log(LogSource.UninstallJobs, e.Message ?? "", false);
				AVLog.Log(LogSource.UninstallJobs, e.StackTrace ?? "", false);
				ret = e.Message;
			}

			return ret;
		}

		/// <summary>
		/// Adds one entry per result to the job file, keyed by AppGuid and holding the app name and
		/// a timestamp. An existing key is overwritten, and all other keys are kept.
		/// </summary>
		private void AppendResult(JArray appendcontents)
		{
			try
			{
				// All entries written in this call share one UTC timestamp.
				string iso = DateTimeExt.ToJSONTime(DateTime.Now.ToUniversalTime());

				//json을 생성한다.
				if (!File.Exists(this._jobfile))
				{
					Directory.CreateDirectory(PathProvider.GetUpdateDirectory());
					JObject jsonObj = new JObject();

					foreach (JToken json in appendcontents)
					{
						JObject jsondata = new JObject() {
							{ "data", json[ "AppName" ] },
							{ "CreateDTime", iso }
						};

						jsonObj[((string)json["AppGuid"]).ToString()] = jsondata;

						jsondata = null;
					}

					File.WriteAllText(this._jobfile, jsonObj.ToString());

					jsonObj = null;
				}
				else
				{
					JObject jsonObj = null;
					// A file that does not parse as a JSON object is replaced by a new object
					// holding only this call's entries.
					try { jsonObj = JsonConvert.DeserializeObject(File.ReadAllText(this._jobfile)) as JObject; } catch { }
					jsonObj = jsonObj ?? new JObject();

					foreach (JToken jsondata in appendcontents)
					{
						JObject rowObj = new JObject() {
							{ "data", jsondata[ "AppName" ] },
							{ "CreateDTime", iso }
						};

						jsonObj[((string)jsondata["AppGuid"]).ToString()] = rowObj;

						rowObj = null;
					}

					File.WriteAllText(this._jobfile, jsonObj.ToString());
					jsonObj = null;
				}
			}
			catch (Exception e)
			{
				AVLog.Log(LogSource.UninstallJobs, "Could not AppendJob", false);
				AVLog.Log(LogSource.UninstallJobs, e.Message ?? "", false);
				AVLog.Log(LogSource.UninstallJobs, e.StackTrace ?? "", false);
			}
		}

		/// <summary>
		/// Posts all results in a single request shaped as {"mode":"update","data":[...]}. A failed
		/// report is only logged and is not retried.
		/// </summary>
		private void SetUninstallUpdate(JArray contents)
		{
			try
			{
				JObject json = new JObject() {
					{ "mode", "update" },
					{ "data", contents }
				};

				APIClient apiClient = new APIClient(SettingsProvider.GetInstance().FindSetting("uninstallcommand"));
				ApiResult apiResult = apiClient.Call(json);

				if (!apiResult.Success)
				{
					AVLog.Log(LogSource.UninstallJobs, "Could not send installation job result report.", false);
					AVLog.Log(LogSource.UninstallJobs, "UninstallJobs response: " + (apiResult.Result ?? apiResult.Raw), false);
				}
				else
				{
					AVLog.Log(LogSource.UninstallJobs, "UninstallJobs report done.", false);
				}

				apiResult = null;
				json = null;
			}
			catch (Exception e)
			{
				AVLog.Log(LogSource.UninstallJobs, "Could not report UninstallJobs result", false);
				AVLog.Log(LogSource.UninstallJobs, e.Message ?? "", false);
				AVLog.Log(LogSource.UninstallJobs, e.StackTrace ?? "", false);
			}
		}

		/// <summary>
		/// Retries deleting each directory listed in the error file, then rewrites the file with
		/// only the paths that still fail. The list shrinks over repeated calls, and the file is
		/// gone once every path is deleted.
		/// </summary>
		internal void UninstallRemainingJobs()
		{
			try
			{
				if (File.Exists(_errorFile))
				{
					string[] dirs = File.ReadAllLines(_errorFile);
					List<string> undeleted = new List<string>();
					foreach (var d in dirs)
					{
						try
						{
							Directory.Delete(d, true);
						}
						catch (Exception eInner)
						{
							undeleted.Add(d);

							AVLog.Log(LogSource.UninstallJobs, "Could not delete: " + d, false);
							AVLog.Log(LogSource.UninstallJobs, eInner.Message ?? "", false);
							AVLog.Log(LogSource.UninstallJobs, eInner.StackTrace ?? "", false);
						}
					}

					// Deleting the file first makes AppendAllLines start a fresh list instead of
					// adding to the old one.
					File.Delete(_errorFile);
					if (undeleted.Count > 0)
					{
						File.AppendAllLines(_errorFile, undeleted);
					}

					undeleted.Clear();
					undeleted = null;
				}
			}
			catch (Exception e)
			{
				AVLog.Log(LogSource.UninstallJobs, "Could not UninstallRemainingJobs", false);
				AVLog.Log(LogSource.UninstallJobs, e.Message ?? "", false);
				AVLog.Log(LogSource.UninstallJobs, e.StackTrace ?? "", false);
			}
		}

		/// <summary>
		/// Imports the Win32 MoveFileEx function. CharSet.Unicode makes the marshaller pass the
		/// strings as UTF-16 to the wide-character entry point.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "MoveFileEx", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

		/// <summary>
		/// Win32 MoveFileEx flag values. Only MOVEFILE_DELAY_UNTIL_REBOOT is passed here.
		/// </summary>
		[Flags]
		enum MoveFileFlags
		{
			MOVEFILE_REPLACE_EXISTING = 0x00000001,
			MOVEFILE_COPY_ALLOWED = 0x00000002,
			MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
			MOVEFILE_WRITE_THROUGH = 0x00000008,
			MOVEFILE_CREATE_HARDLINK = 0x00000010,
			MOVEFILE_FAIL_IF_NOT_TRACKABLE = 0x00000020
		}
	}
}
