/*
 * Declares the Win32 functions, structures and constants reached through P/Invoke: session and
 * process calls for starting a program as a session's user, Windows Installer queries for products
 * and features, and WinVerifyTrust with its helpers for reaching the signer. The structures are
 * sequential, so their field order must follow the native layout.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Updater
{
  /// <summary>
  /// Win32 declarations for sessions, Windows Installer and Authenticode checks.
  /// </summary>
  static class NativeMethods
  {
    [DllImport("kernel32.dll")]
    public static extern int WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hObject);

    /// <summary>
    /// The returned token is what CreateProcessAsUser takes to start a program as that session's
    /// user, and it has to be released with CloseHandle.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQueryUserToken(int sessionId, out IntPtr phToken);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STARTUPINFO
    {
      public uint cb;
      public string lpReserved;
      public string lpDesktop;
      public string lpTitle;
      public uint dwX;
      public uint dwY;
      public uint dwXSize;
      public uint dwYSize;
      public uint dwXCountChars;
      public uint dwYCountChars;
      public uint dwFillAttribute;
      public uint dwFlags;
      public ushort wShowWindow;
      public ushort cbReserved2;
      public IntPtr lpReserved2;
      public IntPtr hStdInput;
      public IntPtr hStdOutput;
      public IntPtr hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
      public IntPtr hProcess;
      public IntPtr hThread;
      public uint dwProcessId;
      public uint dwThreadId;
    }

    public enum INSTALLSTATE
    {
      /// <summary>
      /// Only the local state is named; any other value the query returns compares unequal, so such
      /// a feature counts as not installed locally.
      /// </summary>
      INSTALLSTATE_LOCAL = 3
    }

    /// <summary>
    /// Index 0 gives the first product with the upgrade code; the buffer needs 39 characters, a
    /// braced GUID plus its terminator.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiEnumRelatedProducts(string lpUpgradeCode, uint dwReserved, int iProductIndex, StringBuilder lpProductBuf);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern INSTALLSTATE MsiQueryFeatureState(string szProduct, string szFeature);

    /// <summary>
    /// pcchValueBuf is used both ways: it holds the buffer's capacity on entry and the length of
    /// the value on return.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiGetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf, ref int pcchValueBuf);

    /// <summary>
    /// Returns a nonzero code once the index passes the last feature, which is what ends the
    /// enumeration loop.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiEnumFeatures(string szProduct, int iFeatureIndex, StringBuilder lpFeatureBuf, StringBuilder lpParentBuf);

    public static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    public const uint WTD_UI_NONE = 2;
    public const uint WTD_CHOICE_FILE = 1;
    public const uint WTD_STATEACTION_VERIFY = 1;
    /// <summary>
    /// A second WinVerifyTrust call with this action releases the state that the verify action
    /// opened.
    /// </summary>
    public const uint WTD_STATEACTION_CLOSE = 2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WINTRUST_FILE_INFO
    {
      public uint cbStruct;
      /// <summary>
      /// Marshalled as a wide string; hFile and pgKnownSubject stay zero, so the file is opened by
      /// its path.
      /// </summary>
      public string pcwszFilePath;
      public IntPtr hFile;
      public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// The field order must match the native structure exactly, since dwStateAction is rewritten in
    /// unmanaged memory at the offset that Marshal.OffsetOf computes from this declaration.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WINTRUST_DATA
    {
      public uint cbStruct;
      public IntPtr pPolicyCallbackData;
      public IntPtr pSIPClientData;
      public uint dwUIChoice;
      public uint fdwRevocationChecks;
      public uint dwUnionChoice;
      public IntPtr pFile;
      public uint dwStateAction;
      public IntPtr hWVTStateData;
      public IntPtr pwszURLReference;
      public uint dwProvFlags;
      public uint dwUIContext;
      public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// The first members of CRYPT_PROVIDER_CERT, up to the certificate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CRYPT_PROVIDER_CERT
    {
      public uint cbStruct;
      /// <summary>
      /// The structure is only read through PtrToStructure, so declaring the members up to pCert is
      /// enough to reach the certificate context.
      /// </summary>
      public IntPtr pCert;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_CONTEXT
    {
      public uint dwCertEncodingType;
      public IntPtr pbCertEncoded;
      public uint cbCertEncoded;
      public IntPtr pCertInfo;
      public IntPtr hCertStore;
    }

    /// <summary>
    /// Returns zero when the file is trusted and an error code otherwise; ExactSpelling is set
    /// because the export has no A or W suffix.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true)]
    public static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid pgActionID, IntPtr pWVTData);

    /// <summary>
    /// These helpers return pointers into the state data, which stay usable only until that state
    /// is closed.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true)]
    public static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    public static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, uint idxSigner, bool fCounterSigner, uint idxCounterSigner);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    public static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, uint idxCert);
  }
}
