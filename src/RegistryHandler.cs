/*
 * Reads the updater's settings from the machine-wide key in the 32-bit registry view, falling back
 * to built-in defaults. Every property reads the registry again on each access; UpdateChecker
 * caches the install folder and server address itself.
 */
using Microsoft.Win32;
using System;
using Serilog;

namespace Updater
{
  static class RegistryHandler
  {
    public static string CompanyId
    {
      get
      {
        return GetValue("cid", "0");
      }
    }
    public static string PrineLinServer
    {
      get
      {
        return GetValue("server", "https://prinelin.com");
      }
    }
    public static string UpdaterProxy
    {
      get
      {
        return GetValue("updaterProxy", string.Empty);
      }
    }

    public static string ApplyerLocation
    {
      get
      {
        // The default is a folder under the 32-bit Program Files directory and ends in a path
        // separator.
        string applyerLocation = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        applyerLocation = System.IO.Path.Combine(applyerLocation, "PrineLin\\");

        return GetValue("LPInstallDir", applyerLocation);
      }
    }

    static string GetValue(string valueName, string defaultValue)
    {
      try
      {
        // Registry.GetValue returns defaultValue when the key exists but lacks this value, and
        // null only when the key itself is missing; a non-string value makes the cast throw, which
        // the catch also turns into the default.
        string value = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\WOW6432Node\\PrineLin", valueName, defaultValue);

        if (value == null)
        {
          Log.Error("Registry key does not exist: '" + valueName + "'. Continuing with default value.");
          return defaultValue;
        }
        else
        {
          return value;
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Error while accessing Registry value: '" + valueName + "'.");
        return defaultValue;
      }
    }
  }
}
