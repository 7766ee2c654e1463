/*
 * Post-install steps run in the updater's process. NotifyUserToEnableSideload finds the active
 * console session and checks whether any product under the fixed upgrade code has the app feature
 * installed locally while sideloading is off. If so, it relaunches this executable inside that
 * user's session with the EnableSideload argument, which Program routes to the notice window. The
 * other helpers find or kill processes by name, limited to the current session.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Serilog;

namespace Updater
{
  static class UpdatePrerequisites
  {
    public static TimeSpan TimeToWaitForRestart
    {
      get { return TimeSpan.FromMinutes(5); }
    }

    public const string UwpProcessName = "lpwinmetro";
    public const string EnableSideload = "EnableSideload";
    public const string UpgradeCode = "{5cd146e8-4d50-4247-aa0e-5dbfe0b2660c}";

    /// <summary>
    /// Combined as 0x30, these flags give the child its own console and normal priority.
    /// </summary>
    private const uint CREATE_NEW_CONSOLE = 0x00000010;
    private const uint NORMAL_PRIORITY_CLASS = 0x00000020;

    public static void NotifyUserToEnableSideload()
    {
      var sessionId = GetActiveUserSessionId();
      if (sessionId.HasValue)
      {
        if (IsFeatureInstalled("PrinelinUwpApp"))
        {
          if (!CommonUtilities.Utilities.IsSideloadingEnabled())
          {
            Log.Information("UWP found installed on the machine, sideloading is disabled. Notify user to enable sideload");
            NotifyUser(EnableSideload, sessionId.Value);
          }
        }
      }
    }

    /// <summary>
    /// When Internet Explorer runs in the updater's session, asks the user to close it and waits
    /// until the dialog is closed.
    /// </summary>
    public static void AskRestartOfNewComponents()
    {
      if (IsProcessRunningOnCurrentSession("iexplore"))
      {
        Log.Information("Internet Explorer is running, asking the user to close it.");
        using (var closeIeWindow = new CloseIeWindow())
        {
          closeIeWindow.ShowDialog();
        }
        Log.Information("Close Internet Explorer dialog closed.");
      }
      else
      {
        Log.Information("Internet Explorer is not running, no restart needed.");
      }
    }

    public static void CloseProcessCurrentUser(string processName)
    {
      try
      {
        // Lists processes in every session but kills only those in this process's session; a
        // failed kill on one process does not stop the rest.
        var processesOnAllSessions = Process.GetProcessesByName(processName);
        int currentSessionId = Process.GetCurrentProcess().SessionId;

        foreach (var singleProcess in processesOnAllSessions)
        {
          try
          {
            if (singleProcess.SessionId == currentSessionId)
            {
              singleProcess.Kill();
            }
          }
          catch
          {
            // Process already exited.
          }
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Error occured during {processName} kill");
      }
    }


    public static bool IsProcessRunningOnCurrentSession(string processName)
    {
      return IsProcessRunningOnSession(Process.GetCurrentProcess().SessionId, processName);
    }

    private static void NotifyUser(string message, Int32 sessionId)
    {
      IntPtr userToken;
      // Starting a process as the session's user needs that user's token; if it cannot be
      // obtained, the last Win32 error is logged and nothing is launched.
      if (!NativeMethods.WTSQueryUserToken(sessionId, out userToken))
      {	//https://msdn.microsoft.com/en-us/library/windows/desktop/aa383824(v=vs.85).aspx
        Log.Error("WTSQueryUserToken " + Marshal.GetLastWin32Error());
        return;
      }

      var si = new NativeMethods.STARTUPINFO();
      si.cb = (uint)Marshal.SizeOf(si);
      // Targets the interactive desktop so the relaunched window appears on the user's screen.
      si.lpDesktop = "winsta0\\default";
      var pi = new NativeMethods.PROCESS_INFORMATION();

      string updaterLocation = Assembly.GetEntryAssembly().Location;
      // The executable path is quoted so spaces in it do not split the command line, and the
      // message becomes its first argument.
      string commandLine = "\"" + updaterLocation + "\" " + message;
      if (!NativeMethods.CreateProcessAsUser(userToken, updaterLocation, commandLine, IntPtr.Zero, IntPtr.Zero, false, CREATE_NEW_CONSOLE | NORMAL_PRIORITY_CLASS, IntPtr.Zero, null, ref si, out pi))
      {	//https://msdn.microsoft.com/en-us/library/windows/desktop/ms682434(v=vs.85).aspx
        Log.Error("CreateProcessAsUser " + Marshal.GetLastWin32Error());
        // On failure the token is still closed before returning.
        NativeMethods.CloseHandle(userToken);
        return;
      }

      // Closing the thread and process handles does not stop the child; it only releases this
      // process's references to it.
      NativeMethods.CloseHandle(pi.hThread);
      NativeMethods.CloseHandle(pi.hProcess);
      NativeMethods.CloseHandle(userToken);
      Log.Information("New process SHOULD BE created: {0}", message);
    }
    private static Int32? GetActiveUserSessionId()
    {
      var sessionId = NativeMethods.WTSGetActiveConsoleSessionId();
      // -1 means no session is attached to the physical console, so the notice is skipped.
      if (sessionId == -1)
      { //https://msdn.microsoft.com/en-us/library/windows/desktop/ee416278(v=vs.85).aspx
        Log.Error("WTSGetActiveConsoleSessionId " + Marshal.GetLastWin32Error());
        return null;
      }

      return sessionId;
    }

    private static bool IsProcessRunningOnSession(int sessionId, string processName)
    {
      try
      {
        // Any failure while enumerating processes is logged and treated as not running.
        foreach (var process in Process.GetProcessesByName(processName))
        {
          if (process.SessionId == sessionId)
          {
            return true;
          }
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Error occured checking if {Process} is running", processName);
      }

      return false;
    }

    private static bool IsFeatureInstalled(string featureName)
    {
      try
      {
        // The product index starts at 0 and climbs until MsiEnumRelatedProducts returns nonzero,
        // which ends the list or signals an error.
        int iProductIndex = 0;
        uint ret = 0;

        do
        {
          // 39 characters hold a braced product GUID of 38 characters plus the terminator.
          StringBuilder sbProductCode = new StringBuilder(39);
          ret = NativeMethods.MsiEnumRelatedProducts(UpgradeCode, 0, iProductIndex, sbProductCode);
          if (ret == 0)
          {
            // Only a locally installed feature counts; any other state returns false for that
            // product, and the loop moves on to the next one.
            if (NativeMethods.MsiQueryFeatureState(sbProductCode.ToString(), featureName) == NativeMethods.INSTALLSTATE.INSTALLSTATE_LOCAL)
            {
              return true;
            }
          }
          iProductIndex++;
        }
        while (ret == 0);
      }
      catch (Exception e)
      {
        Log.Error(e, string.Format("Failed to check if {0} is installed: {1}", featureName, e));
      }

      return false;
    }
  }
}
