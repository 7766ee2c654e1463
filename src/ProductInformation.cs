/*
 * Gathers, once per process, what the updater reports about itself: its own file version, the
 * Windows version and the CPU architecture. The static constructor runs on first use of any
 * property, reads the executable's version resource and the native OS version, and builds the two
 * User-Agent parts that the update client attaches to its requests. A failed OS query is logged
 * and becomes 0.0 instead of stopping startup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using Serilog;

namespace Updater
{
	static class ProductInformation
	{
		public static Version OsVersion { get; private set; }
		public static Architecture CpuArchitecture { get; private set; }
		public static Version ClientVersion { get; private set; }
		public static ProductInfoHeaderValue UserAgentHeaderProductValue { get; private set; }
		public static ProductInfoHeaderValue UserAgentHeaderCommentValue { get; private set; }

    static ProductInformation()
    {
      var current = Assembly.GetExecutingAssembly();
      // CodeBase is a file URI; taking its path and unescaping it turns sequences such as %20 back
      // into spaces, so FileVersionInfo gets a usable local path.
      UriBuilder uri = new UriBuilder(current.CodeBase);
      string codeBase = Uri.UnescapeDataString(uri.Path);
      FileVersionInfo productInformation = FileVersionInfo.GetVersionInfo(codeBase);         

      OsVersion = LoadOsVersion();
      CpuArchitecture = RuntimeInformation.OSArchitecture;
      // The Version constructor throws on a missing or non-numeric FileVersion, and an exception
      // in a static constructor leaves the whole type unusable for the rest of the process.
      ClientVersion = new Version(productInformation.FileVersion);
      // Product tokens may not contain spaces, so a description such as "My Updater" becomes
      // "My-Updater"; the comment part reads like "(Windows 10.0.19045; X64)".
      UserAgentHeaderProductValue = new ProductInfoHeaderValue(productInformation.FileDescription.Replace(" ", "-"), productInformation.FileVersion);
      UserAgentHeaderCommentValue = new ProductInfoHeaderValue(string.Format("(Windows {0}; {1})", OsVersion, CpuArchitecture));
    }

    [DllImport("ntdll.dll", SetLastError = false, CharSet = CharSet.Unicode)]
    private static extern int RtlGetVersion(ref OSVERSIONINFOEXW lpVersionInformation);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OSVERSIONINFOEXW
    {
      public uint dwOSVersionInfoSize;
      public uint dwMajorVersion;
      public uint dwMinorVersion;
      public uint dwBuildNumber;
      public uint dwPlatformId;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
      public string szCSDVersion;
      public ushort wServicePackMajor;
      public ushort wServicePackMinor;
      public ushort wSuiteMask;
      public byte wProductType;
      public byte wReserved;
    }

    private static Version LoadOsVersion()
    {
      try
      {
        var osInfo = new OSVERSIONINFOEXW();
        // The size field must be filled before the call so the native side knows which structure
        // layout it is writing into.
        osInfo.dwOSVersionInfoSize = (uint)Marshal.SizeOf(osInfo);

        var retVal = RtlGetVersion(ref osInfo);
        if (retVal != 0)
        {
          throw new InvalidOperationException("RtlGetVersion call failed with NTSTATUS: " + retVal);
        }

        return new Version((int)osInfo.dwMajorVersion, (int)osInfo.dwMinorVersion, (int)osInfo.dwBuildNumber);
      }
      catch (Exception ex)
      {
        Log.Warning(ex, "Couldn't query Windows version. See exception for details. Moving forward with default value.");
        // An empty Version prints as 0.0, which then appears both in the User-Agent comment and in
        // the update request.
        return new Version();
      }
    }
  }
}
