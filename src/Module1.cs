/*
 * Static entry points called from native code through raw pointers and ints, each passing into
 * shared state on the Globals class. A licence check builds the user's secure data, posts it to a
 * configured server and caches the decoded response, so later checks can skip the round trip.
 * Window hooks are installed and removed per handle through ManagedHookManager, and a
 * browser-style help dialog runs on its own STA thread that the methods here start, show, hide and
 * join. The rest are small helpers: clamping, a reference count, ID counters, time stamps and
 * conversion of NUL-terminated UTF-8 strings.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;

static unsafe partial class Module1
{
	/// <summary>
	/// Counter behind TS_GetID, kept apart from Globals.ID so the two sequences advance on their
	/// own.
	/// </summary>
	internal static int tsID;

	/// <summary>
	/// CodeBase is a URI whose path stays escaped, so unescaping turns "%20" back into spaces
	/// before the directory is taken.
	/// </summary>
	internal static string GetAssemblyDirectory()
	{
		return Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(Assembly.GetExecutingAssembly().CodeBase).Path));
	}

	/// <summary>
	/// Keeps a double inside float's range without changing its sign: large magnitudes are capped
	/// at float.MaxValue and small ones are raised to 1.1754943508222875E-38. For example, 1e-50
	/// becomes 1.1754943508222875E-38 and -1e40 becomes -float.MaxValue. Exactly 0.0 falls through
	/// both branches unchanged.
	/// </summary>
	internal static double ForceFloatRange(double a_lfDbl)
	{
		if (a_lfDbl > 0.0)
		{
			if (a_lfDbl >= float.MaxValue)
			{
				a_lfDbl = float.MaxValue;
			}
			else if (a_lfDbl <= 1.1754943508222875E-38)
			{
				a_lfDbl = 1.1754943508222875E-38;
			}
		}
		else if (a_lfDbl < 0.0)
		{
			if (a_lfDbl <= -float.MaxValue)
			{
				a_lfDbl = -float.MaxValue;
			}
			else if (a_lfDbl >= -1.1754943508222875E-38)
			{
				a_lfDbl = -1.1754943508222875E-38;
			}
		}

		return a_lfDbl;
	}

	/// <summary>
	/// Blank or whitespace-only app name, broker or account number is replaced by "None" before
	/// anything is stored or hashed. The password file is read first, so the user and account hash
	/// keys use the credentials loaded from it. The file is then written back with the new keys.
	/// The third constructor argument is path + "/" + this assembly's file name.
	/// </summary>
	internal static ValteVia.SecureUserData CreateSecureUserData(string path, string passwordfile, string appname, string broker, string accountnumber)
	{
		if (ValteVia.StringExtensions.IsNullOrWhiteSpace(appname))
		{
			appname = "None";
		}

		if (ValteVia.StringExtensions.IsNullOrWhiteSpace(broker))
		{
			broker = "None";
		}

		if (ValteVia.StringExtensions.IsNullOrWhiteSpace(accountnumber))
		{
			accountnumber = "None";
		}

		string fileName = Path.GetFileName(Uri.UnescapeDataString(new UriBuilder(Assembly.GetExecutingAssembly().CodeBase).Path));
		ValteVia.SecureUserData secureUserData = new ValteVia.SecureUserData(path, passwordfile, path + "/" + fileName, appname, broker, accountnumber);
		secureUserData.ReadPasswordFile(path);
		secureUserData.PasswordFileName = passwordfile;
		secureUserData.Broker = broker;
		secureUserData.AccountNumber = accountnumber;
		secureUserData.ApplicationName = appname;
		string passWord = secureUserData.PassWord;
		string userName = secureUserData.UserName;
		secureUserData.UserHashKey = ValteVia.CALLATORInternalSecurityFunctions.GetUserHashKey(userName, passWord, "None");
		secureUserData.AccountHashKey = ValteVia.CALLATORInternalSecurityFunctions.GetAccountHashKey(accountnumber);
		secureUserData.BrokerHashKey = ValteVia.CALLATORInternalSecurityFunctions.GetBrokerHashKey(broker);
		secureUserData.WritePasswordFile(path);
		return secureUserData;
	}

	/// <summary>
	/// Sends the user's secure data to the secure server named by the SecureServer setting of the
	/// plug-in's config, and decodes its reply with the user's hash key.
	/// </summary>
	internal static ValteVia.CALLATORSecureResponse iv(string path, string filename, string broker, int account, string appid)
	{
		// The account is sent as its decimal string and appid fills the app-name slot.
		ValteVia.SecureUserData secureUserData = CreateSecureUserData(path, filename, appid, broker, account.ToString());
		Configuration config = ConfigurationManager.OpenExeConfiguration(CyleDor.Globals.GetAssemblyPath());
		string reply;
		using (WebClient webClient = new WebClient())
		{
			// If the SecureServer key is absent, the settings indexer yields null and the
			// exception reaches the caller.
			reply = webClient.UploadString(config.AppSettings.Settings["SecureServer"].Value, secureUserData.GenerateXML());
		}

		ValteVia.CALLATORSecureResponse response = new ValteVia.CALLATORSecureResponse();
		response.DecodeResponse(secureUserData.UserHashKey, reply);
		return response;
	}

	/// <summary>
	/// Returns the response code as an int, or -1 when nothing could be parsed. A cached code of 1
	/// skips the server call, so only the first successful check goes over the network.
	/// </summary>
	internal static unsafe int RunSecurity(sbyte* path, sbyte* filename, sbyte* broker, int account, sbyte* appid)
	{
		int result = -1;
		try
		{
			if (CyleDor.Globals.SecurityResponse == null)
			{
				CyleDor.Globals.DebugMessage("Create Security Response");
				CyleDor.Globals.SecurityResponse = new ValteVia.CALLATORSecureResponse();
			}

			// A response parse error or any failed step lands in the catch, which only logs, so
			// the caller gets whatever result held at that moment.
			result = int.Parse(CyleDor.Globals.SecurityResponse.ResponseCode);
			if (result != 1)
			{
				CyleDor.Globals.DebugMessage("Run Security Start");
				// The four locals hold path, filename, broker and appid in that order, which
				// matches iv's parameters by position whatever their names suggest.
				string securityFlag = CyleDor.Globals.ConvertSBytePointer(path);
				string security = CyleDor.Globals.ConvertSBytePointer(filename);
				string appname = CyleDor.Globals.ConvertSBytePointer(broker);
				string broker2 = CyleDor.Globals.ConvertSBytePointer(appid);
				CyleDor.Globals.SecurityResponse = iv(securityFlag, security, appname, account, broker2);
				CyleDor.Globals.DebugMessage("Run Security End");
				CyleDor.Globals.SecurityFlag(CyleDor.Globals.SecurityResponse.ResponseKey);
				if (CyleDor.Globals.SecurityResponse != null)
				{
					result = int.Parse(CyleDor.Globals.SecurityResponse.ResponseCode);
				}
				else
				{
					CyleDor.Globals.SecurityResponse = new ValteVia.CALLATORSecureResponse();
				}
			}
		}
		catch (Exception ex)
		{
			CyleDor.Globals.DebugMessage("EvraVio RunSecurity Error: " + ex.Message + " " + ex.StackTrace);
		}

		return result;
	}

	/// <summary>
	/// Creates an empty response on first use, so a message can be asked for before any security
	/// check has run.
	/// </summary>
	internal static unsafe sbyte* SecurityMessage()
	{
		if (CyleDor.Globals.SecurityResponse == null)
		{
			CyleDor.Globals.SecurityResponse = new ValteVia.CALLATORSecureResponse();
		}

		return CyleDor.Globals.convertString(CyleDor.Globals.SecurityResponse.ResponseMessage);
	}

	/// <summary>
	/// Reference numbers below 1 count as failure. The method returns -2 for a bad reference and -3
	/// when the hooks fail to install, and in both cases *res stays -1. Only full success copies
	/// the reference into *res.
	/// </summary>
	internal static unsafe int SubclassWindow(int hWnd, int* res)
	{
		int reference = -1;
		*res = -1;
		try
		{
			CyleDor.ManagedHookManager managedHookManager = new CyleDor.ManagedHookManager(hWnd);
			reference = managedHookManager.GetUnManagedRef();
			if (reference < 1)
			{
				return -2;
			}

			if (managedHookManager.InstallHooks() < 0)
			{
				return -3;
			}

			*res = reference;
		}
		catch (SystemException ex)
		{
			CyleDor.Globals.DebugMessage("SubClassWindow: " + ex.Message + ", " + ex.StackTrace);
		}

		return reference;
	}

	internal static int UnsubclassWindow(int handle)
	{
		try
		{
			CyleDor.ManagedHookManager manager = CyleDor.ManagedHookManager.GetByRef(handle);
			if (manager == null)
			{
				return -1;
			}

			manager.UninstallHooks();
			((IDisposable)manager).Dispose();
			// Queues a shutdown and then runs this thread's dispatcher, so work already pending on
			// it is processed before Run returns.
			Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
			Dispatcher.Run();
		}
		catch (SystemException ex)
		{
			CyleDor.Globals.DebugMessage("UnSubClassWindow: " + ex.Message + ", " + ex.StackTrace);
		}

		// Returns 0 even when an exception was caught and logged. Only an unknown handle reports
		// -1.
		return 0;
	}

	internal static void KillSubClassing()
	{
		// Iterating a copy of the values keeps the loop valid if uninstalling or disposing a
		// manager changes the managers collection.
		foreach (CyleDor.ManagedHookManager manager in new System.Collections.Generic.List<CyleDor.ManagedHookManager>(CyleDor.ManagedHookManager.managers.Values))
		{
			manager.UninstallHooks();
			((IDisposable)manager).Dispose();
		}
	}

	internal static int GetCurrentTimeUTC()
	{
		DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);
		TimeSpan timeSpan = DateTime.UtcNow - epoch;
		// Whole seconds since the Unix epoch, with the fraction dropped by the cast.
		return (int)timeSpan.TotalSeconds;
	}

	internal static unsafe sbyte* GetCurrentUTCStr()
	{
		// Milliseconds follow the seconds after a colon, and the text ends with " Z".
		return CyleDor.Globals.convertString(DateTime.UtcNow.ToString("yyyy'-'MM'-'dd HH':'mm':'ss':'fff' Z'"));
	}

	internal static int IsDialogRunning()
	{
		if (CyleDor.Globals.windowThread == null)
		{
			return -1;
		}

		// Any state other than Running gives -1, so a thread blocked in WaitSleepJoin also counts
		// as not running.
		if (CyleDor.Globals.windowThread.ThreadState != ThreadState.Running)
		{
			return -1;
		}

		return 1;
	}

	internal static void StartDialog()
	{
		try
		{
			if (CyleDor.Globals.windowThread == null)
			{
				CyleDor.Globals.windowThread = new Thread(new ThreadStart(CyleDor.Globals.DialogBoxThread));
				// Windows Forms controls need a single-threaded apartment, so this is set before
				// Start.
				CyleDor.Globals.windowThread.SetApartmentState(ApartmentState.STA);
				if (CyleDor.Globals.windowThread != null)
				{
					CyleDor.Globals.windowThread.Start();
					// Gives the new thread time to create the dialog and its window before callers use it.
					while (CyleDor.Globals.windowThread.IsAlive && (CyleDor.Globals.myHelpDialog == null || !CyleDor.Globals.myHelpDialog.IsHandleCreated))
					{
						// The loop also ends if the thread dies before the dialog exists, so
						// StartDialog can return with myHelpDialog still null.
						Thread.Sleep(200);
					}
				}
				else
				{
					CyleDor.Globals.DebugMessage("Error in StartDialog: windowThread is NULL");
				}
			}
		}
		catch (Exception ex)
		{
			CyleDor.Globals.DebugMessage("InitVSA ERROR: " + ex.Message + ", " + ex.StackTrace + ", " + ex.Source);
		}
	}

	internal static unsafe void ShowDialog(int hWnd, sbyte* url)
	{
		CyleDor.Globals.DebugMessage("Show Dialog");
		try
		{
			if (CyleDor.Globals.windowThread != null && CyleDor.Globals.myHelpDialog != null)
			{
				string text = CyleDor.Globals.ConvertSBytePointer(url);
				// With a ';' the second field picks the page, and only names containing "SOS" or
				// "SOW" get their own page; anything else shows the fixed fallback page. For
				// example, "x;SOS1" loads SOS1.htm. Without a ';' the whole text names the page.
				if (text.Contains(";"))
				{
					string[] fields = text.Split(';');
					if (!fields[1].Contains("SOS") && !fields[1].Contains("SOW"))
					{
						CyleDor.Globals.DebugMessage("Show -> http://www.evravio.example/plugin/Inds1/none.htm");
						CyleDor.Globals.myHelpDialog.ShowDisplay();
						CyleDor.Globals.myHelpDialog.SetNavigation("http://www.evravio.example/plugin/Inds1/none.htm");
					}
					else
					{
						CyleDor.Globals.DebugMessage("Show -> " + "http://www.evravio.example/plugin/Inds1/" + fields[1] + ".htm");
						CyleDor.Globals.myHelpDialog.ShowDisplay();
						CyleDor.Globals.myHelpDialog.SetNavigation("http://www.evravio.example/plugin/Inds1/" + fields[1] + ".htm");
					}
				}
				else
				{
					string page = "http://www.evravio.example/plugin/Inds1/" + text + ".htm";
					CyleDor.Globals.DebugMessage("Show -> " + page);
					CyleDor.Globals.myHelpDialog.ShowDisplay();
					CyleDor.Globals.myHelpDialog.SetNavigation(page);
				}
			}
			else
			{
				// Creates the thread on first use, then retries the show once its dialog exists.
				StartDialog();
				if (CyleDor.Globals.myHelpDialog != null)
				{
					// The recursion happens only once the dialog exists, so it takes the first
					// branch and cannot loop.
					ShowDialog(hWnd, url);
				}
			}
		}
		catch (Exception ex)
		{
			CyleDor.Globals.DebugMessage("ShowDialog: " + ex.Message + ", " + ex.StackTrace + ", " + ex.Source);
		}
	}

	internal static void HideDialog()
	{
		CyleDor.Globals.DebugMessage("Hide Dialog");
		try
		{
			if (CyleDor.Globals.windowThread != null && CyleDor.Globals.myHelpDialog != null)
			{
				CyleDor.Globals.myHelpDialog.HideDisplay();
			}
		}
		catch (Exception ex)
		{
			CyleDor.Globals.DebugMessage("HideDialog: " + ex.Message + ", " + ex.StackTrace + ", " + ex.Source);
		}
	}

	internal static void KillDialog()
	{
		CyleDor.Globals.DebugMessage("Kill Dialog");
		try
		{
			if (CyleDor.Globals.windowThread != null)
			{
				// If the dialog is null here, the exception is caught. The finally block still
				// clears both globals even though the catch returns.
				CyleDor.Globals.myHelpDialog.KillDisplay();
				Thread.Sleep(0);
				CyleDor.Globals.windowThread.Join();
			}
		}
		catch (Exception ex)
		{
			CyleDor.Globals.DebugMessage("KillDialog: " + ex.Message + ", " + ex.StackTrace + ", " + ex.Source);
			return;
		}
		finally
		{
			CyleDor.Globals.windowThread = null;
			CyleDor.Globals.myHelpDialog = null;
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}
	}

	internal static int IncRefCount()
	{
		CyleDor.Globals.refCount++;
		return CyleDor.Globals.refCount;
	}

	internal static int DecRefCount()
	{
		// Clamped at zero, so an extra decrement from 0 gives -1 and is then reset to 0.
		CyleDor.Globals.refCount--;
		if (CyleDor.Globals.refCount < 0)
		{
			CyleDor.Globals.refCount = 0;
		}

		CyleDor.Globals.DebugMessage("Dec Ref Count = " + CyleDor.Globals.refCount);
		return CyleDor.Globals.refCount;
	}

	internal static int GetRefCount()
	{
		return CyleDor.Globals.refCount;
	}

	internal static int GetUniqueID()
	{
		// Post-increment, so the caller gets the value held before this call.
		return CyleDor.Globals.ID++;
	}

	internal static int SignFilter(int sign)
	{
		return CyleDor.Globals.SignFilter(sign);
	}

	/// <summary>
	/// Low volume takes priority: when vol0 is below both vol1 and vol2 the result is 1 whatever
	/// the closes are. Otherwise a falling close gives 2, a rising one 3 and an unchanged one 4.
	/// For example, vols 5, 6, 7 give 1, and vols 8, 6, 7 with closes 10 then 11 give 2.
	/// </summary>
	internal static int CalcVolumeColor(double vol0, double vol1, double vol2, double close0, double close1)
	{
		if (vol0 < vol1 && vol0 < vol2)
		{
			return 1;
		}
		else if (close0 < close1)
		{
			return 2;
		}
		else if (close0 > close1)
		{
			return 3;
		}

		return 4;
	}

	internal static int TS_GetID()
	{
		return tsID++;
	}

	internal static unsafe void TS_MessageBox(sbyte* mes)
	{
		string text;
		if (mes != null)
		{
			// Scans to the NUL terminator. The length excludes it, and an empty string gives
			// length 0.
			sbyte* end = mes;
			if (*mes != 0)
			{
				do
				{
					end++;
				}
				while (*end != 0);
			}

			text = StringFromUtf8(mes, (uint)(end - mes));
		}
		else
		{
			text = null;
		}

		MessageBox.Show(text, "EvraVio VSA Message", MessageBoxButtons.OK, MessageBoxIcon.Hand);
	}

	internal static string StringFromUtf8(sbyte* text, uint length)
	{
		// The length counts bytes, not characters, and is cast to int for the string constructor.
		return new string(text, 0, (int)length, Encoding.UTF8);
	}

	internal static void FreeMemory(void* memory)
	{
		// Releases memory with FreeHGlobal, so only pointers from the HGlobal allocator may be
		// passed.
		Marshal.FreeHGlobal((IntPtr)memory);
	}
}
