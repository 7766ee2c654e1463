using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests
{
  /// <summary>
  /// Starts the built Updater.exe as a user does: under mono, with a private registry and install
  /// folder, against stubs/update-server, with the stand-ins for Windows from stubs/ and the
  /// make-installer certificates as the trusted ones.
  /// </summary>
  sealed class UpdaterRun : IDisposable
  {
    public const string PrineLinKey = "Software\\WOW6432Node\\PrineLin";
    public const string AppModelUnlockKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\AppModelUnlock";
    static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);
    static readonly string Registry = Path.Combine(Path.GetTempPath(), "updater-tests-registry-" + Process.GetCurrentProcess().Id);

    public readonly string Folder = Path.Combine(Path.GetTempPath(), "updater-tests-" + Guid.NewGuid().ToString("N"));
    public readonly int Port = FreePort();
    public readonly List<JObject> Requests = new List<JObject>();
    Process server;

    static UpdaterRun()
    {
      // Mono reads HKEY_LOCAL_MACHINE from this folder; this process writes it, Updater.exe reads it.
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
    }

    public UpdaterRun()
    {
      Directory.CreateDirectory(InstallFolder);
      SetMachineValue(PrineLinKey, "server", "http://127.0.0.1:" + Port + "/");
      SetMachineValue(PrineLinKey, "cid", "42");
      SetMachineValue(PrineLinKey, "LPInstallDir", InstallFolder + "/");
      SetMachineValue(PrineLinKey, "updaterProxy", null);
      SetMachineValue(AppModelUnlockKey, "AllowAllTrustedApps", 1);
    }

    public string InstallFolder { get { return Path.Combine(Folder, "install"); } }
    public string CachedInstaller { get { return Path.Combine(InstallFolder, "prinelin.msi"); } }
    public string InstalledProducts { get { return Path.Combine(Folder, "installed"); } }

    public static void SetMachineValue(string key, string name, object value)
    {
      using (var registryKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(key))
      {
        if (value == null)
          registryKey.DeleteValue(name, false);
        else
          registryKey.SetValue(name, value);
        registryKey.Flush();
      }
    }

    /// <summary>
    /// Builds an installer with stubs/make-installer; signer "--unsigned" leaves it unsigned.
    /// </summary>
    public string MakeInstaller(string path, string version, string signer = "PrineLin")
    {
      using (var make = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, "make-installer"), string.Format("\"{0}\" {1} {2}", path, version, signer)) { UseShellExecute = false }))
      {
        make.WaitForExit();
        Assert.Equal(0, make.ExitCode);
      }
      return path;
    }

    /// <summary>
    /// Starts stubs/update-server offering a new installer of that version.
    /// </summary>
    public void Offer(string version, string signer = "PrineLin")
    {
      string installer = MakeInstaller(Path.Combine(Folder, "offer.msi"), version, signer);
      var serverStart = new ProcessStartInfo("python3", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(Stubs, "update-server"), Port, installer))
      {
        UseShellExecute = false,
        RedirectStandardOutput = true
      };
      var serving = new ManualResetEventSlim();
      server = Process.Start(serverStart);
      server.OutputDataReceived += (sender, e) =>
      {
        if (e.Data != null && e.Data.StartsWith("{"))
          lock (Requests) Requests.Add(JObject.Parse(e.Data));
        serving.Set();
      };
      server.BeginOutputReadLine();
      Assert.True(serving.Wait(10000), "update-server did not start");
    }

    /// <summary>
    /// Runs Updater.exe with the arguments and gives the log that the run wrote.
    /// </summary>
    public string Run(string arguments = "")
    {
      string log = Path.Combine(InstallFolder, "updaterlogs", "updater.log");
      if (File.Exists(log))
        File.Delete(log);

      var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe") + "\" " + arguments) { UseShellExecute = false };
      start.EnvironmentVariables["MONO_IOMAP"] = "all";
      start.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Stubs, "win32");
      // Debian's Mono maps kernel32.dll to the runtime itself, so its stand-in is preloaded there.
      start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Stubs, "win32", "libkernel32.so");
      start.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
      start.EnvironmentVariables["WINTRUST_CAFILE"] = Path.Combine(Folder, "certs", "trusted.pem");
      start.EnvironmentVariables["MSI_INSTALLED_DIR"] = InstalledProducts;
      using (var updater = Process.Start(start))
      {
        Assert.True(updater.WaitForExit(60000), "Updater.exe did not end");
      }
      // The server prints a request a little after answering it.
      Thread.Sleep(200);
      return File.ReadAllText(log);
    }

    /// <summary>
    /// The processes whose command line holds the text, read from /proc.
    /// </summary>
    public static int[] ProcessesWithCommandLine(string text)
    {
      return Directory.GetDirectories("/proc")
        .Select(Path.GetFileName)
        .Where(name => name.All(char.IsDigit) && ReadCommandLine(name).Contains(text))
        .Select(int.Parse)
        .ToArray();
    }

    public void Dispose()
    {
      if (server != null)
      {
        server.Kill();
        server.WaitForExit();
      }
      Directory.Delete(Folder, true);
    }

    static string ReadCommandLine(string pid)
    {
      try
      {
        return File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' ');
      }
      catch (IOException)
      {
        return string.Empty;
      }
    }

    static string FindStubs(string folder)
    {
      while (!Directory.Exists(Path.Combine(folder, "stubs")))
        folder = Path.GetDirectoryName(folder.TrimEnd('/'));
      return Path.Combine(folder, "stubs");
    }

    static int FreePort()
    {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }
  }
}
