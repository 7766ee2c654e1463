using System;
using System.Collections.Generic;
using System.Text;
using Serilog;

namespace Updater
{
  /// <summary>
  /// Reads the installed product, found by its upgrade code, from Windows Installer.
  /// </summary>
  static class InstalledFeaturesHandler
  {
    private const uint ERROR_SUCCESS = 0;

    /// <summary>
    /// Gives the installed version as Major.Minor.Build, the form the server's version is compared
    /// in; false when the product is not installed.
    /// </summary>
    public static bool TryGetInstalledVersion(out Version installedVersion)
    {
      installedVersion = null;
      try
      {
        string productCode = FindInstalledProductCode();
        if (productCode == null)
        {
          return false;
        }

        var versionString = new StringBuilder(64);
        int length = versionString.Capacity;
        if (NativeMethods.MsiGetProductInfo(productCode, "VersionString", versionString, ref length) != ERROR_SUCCESS)
        {
          return false;
        }

        var version = Version.Parse(versionString.ToString());
        installedVersion = new Version(version.Major, version.Minor, version.Build);
        return true;
      }
      catch (Exception e)
      {
        Log.Error(e, "Failed to read the installed version");
        return false;
      }
    }

    /// <summary>
    /// The names of the product's features installed locally, comma-separated; empty when none.
    /// </summary>
    public static string CollectInstalledFeatures()
    {
      var installedFeatures = new List<string>();
      try
      {
        string productCode = FindInstalledProductCode();
        if (productCode != null)
        {
          int featureIndex = 0;
          // A feature name has at most 38 characters, plus one for the terminator.
          var featureName = new StringBuilder(39);
          var parentName = new StringBuilder(39);
          while (NativeMethods.MsiEnumFeatures(productCode, featureIndex, featureName, parentName) == ERROR_SUCCESS)
          {
            if (NativeMethods.MsiQueryFeatureState(productCode, featureName.ToString()) == NativeMethods.INSTALLSTATE.INSTALLSTATE_LOCAL)
            {
              installedFeatures.Add(featureName.ToString());
            }
            featureIndex++;
          }
        }
      }
      catch (Exception e)
      {
        Log.Error(e, "Failed to collect the installed features");
        return string.Empty;
      }

      return string.Join(",", installedFeatures);
    }

    private static string FindInstalledProductCode()
    {
      var productCode = new StringBuilder(39);
      if (NativeMethods.MsiEnumRelatedProducts(UpdatePrerequisites.UpgradeCode, 0, 0, productCode) != ERROR_SUCCESS)
      {
        return null;
      }
      return productCode.ToString();
    }
  }
}
