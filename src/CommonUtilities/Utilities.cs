using Microsoft.Win32;

namespace CommonUtilities
{
  static class Utilities
  {
    /// <summary>
    /// Sideloading is on when Windows allows all trusted apps to be installed.
    /// </summary>
    public static bool IsSideloadingEnabled()
    {
      var value = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\AppModelUnlock", "AllowAllTrustedApps", 0);
      return value is int && (int)value == 1;
    }
  }
}
