// Stand-in for the Windows Installer database class of WixToolset.Dtf.WindowsInstaller, which
// the NuGet registry here does not serve. It reads the installer's Property table with msitools'
// `msiinfo export FILE Property`; only the members that the updater calls are here.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace WixToolset.Dtf.WindowsInstaller
{
  public enum DatabaseOpenMode
  {
    ReadOnly
  }

  public class Database : IDisposable
  {
    readonly Dictionary<string, string> properties = new Dictionary<string, string>();

    /// <summary>
    /// Throws when the file is not an installer database.
    /// </summary>
    public Database(string filePath, DatabaseOpenMode openMode)
    {
      var startInfo = new ProcessStartInfo("msiinfo", "export \"" + filePath + "\" Property")
      {
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true
      };

      using (var process = Process.Start(startInfo))
      {
        string table = process.StandardOutput.ReadToEnd();
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
          throw new InvalidOperationException("Cannot open installer database " + filePath + ": " + error.Trim());
        }

        // The first three lines are the column names, the column types and the key.
        foreach (var line in table.Split('\n'))
        {
          var columns = line.TrimEnd('\r').Split('\t');
          if (columns.Length == 2)
          {
            properties[columns[0]] = columns[1];
          }
        }
      }
    }

    /// <summary>
    /// The value of the property, or null when the Property table does not hold it.
    /// </summary>
    public string ExecutePropertyQuery(string property)
    {
      string value;
      return properties.TryGetValue(property, out value) ? value : null;
    }

    public void Dispose()
    {
    }
  }
}
