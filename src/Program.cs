/*
 * Entry point with two modes. With an EnableSideload argument it only shows the sideloading notice
 * window; the updater uses this mode when it relaunches itself in the user's session. Otherwise it
 * runs one update pass under a machine-wide mutex: check the server, download, verify the
 * signature, install, then prompt for restarts and sideloading. An "auto" argument marks the pass
 * as automatic in the server request, and every error in the pass is logged rather than rethrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Serilog;

namespace Updater
{
  static class Program
  {
    [STAThread]
    static async Task Main(string[] args)
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);


      // Arguments are matched exactly and case-sensitively against the whole argument, not as
      // substrings.
      if (args.Contains("EnableSideload"))
      {
        OpenEnableSideloadWindow();
      }
      else
      {
        await StartUpdate(args.Contains("auto"));
      }
    }

    private static async Task StartUpdate(bool isAutoUpdate)
    {
      // A second instance started while this one holds the mutex skips the whole block, logger
      // setup included, and exits without output.
      await SingleInstanceGuard.Guard("{C4C393E5-8285-4B7C-9A70-1BA8A4157E17}", async () =>
        {
          // The logger is set up before anything else because every later step logs; its folder is
          // the install folder read from the registry.
          InitializeLogger(UpdateChecker.ApplyerLocation);
          Log.Information("Updater started with version: " + ProductInformation.ClientVersion.ToString());

          try
          {
            var updateChecker = new UpdateChecker(isAutoUpdate ? UpdateChecker.UpdateTypeEnum.AutoUpdate : UpdateChecker.UpdateTypeEnum.Manual);

            if (await updateChecker.CheckForAvailableUpdate())
            {
              Log.Information("New update available!");
              await updateChecker.DownloadUpdateIfNotCached();

              if (updateChecker.ValidateSignature())
              {
                if (await updateChecker.ApplyUpdate())
                {
                  Log.Information("Update finished, asking to restart programs if necessary.");
                  // These prompts run only after msiexec exited with code 0.
                  UpdatePrerequisites.AskRestartOfNewComponents();

                  UpdatePrerequisites.NotifyUserToEnableSideload();
                }
              }
              else
              {
                // A file that fails signature validation is deleted rather than installed, so the
                // next run downloads it again.
                updateChecker.DeleteUpdateFile();
              }
            }
            else
            {
              Log.Information("No new update found.");
            }
          }
          catch (Exception ex)
          {
            Log.Fatal(ex, "Updater encountered an error, exiting");
          }

          Log.Information("Updater stopped");
          Log.Information(new string('-', 60));
        }
      );
    }

    private static void OpenEnableSideloadWindow()
    {
      Application.Run(new NotifyEnableSideload());
    }

    static void InitializeLogger(string updaterPath)
    {
      try
      {
        Log.Logger = new Serilog.LoggerConfiguration()
          .MinimumLevel.Debug()
          .WriteTo.File(updaterPath + "\\updaterlogs\\updater.log",
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
            fileSizeLimitBytes: 524288,
            rollOnFileSizeLimit: true,
            retainedFileCountLimit: 2)
          .CreateLogger();

        Log.Information("Logger initialized");
      }
      catch
      {
        // If the file sink cannot be configured, a logger with no sinks is used, so later Log
        // calls still work but write nothing.
        Log.Logger = new Serilog.LoggerConfiguration()
          .CreateLogger();
      }
    }
  }
}
