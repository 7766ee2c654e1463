/*
 * Runs the built updater end to end through UpdaterRun and checks its log, the requests the update
 * server recorded, the install record and the cached installer. The cases cover a newer signed
 * installer, installers that fail the signature check, reuse or replacement of a cached installer,
 * and the sideloading prompt.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Updater.Tests
{
  /// <summary>
  /// Update runs that go through the stand-ins for Windows Installer, WinVerifyTrust and the
  /// user's session.
  /// </summary>
  public class InstallTests
  {
    [Fact]
    public void InstallsANewerSignedInstallerAndReportsItsFeatures()
    {
      using (var run = new UpdaterRun())
      {
        run.Offer("2.0.0");

        Assert.Contains("Latest version installed: 2.0.0", run.Run());
        var record = File.ReadAllLines(Directory.GetFiles(run.InstalledProducts).Single());
        // The first line of the record is skipped; the remaining lines must be the version
        // followed by the installed features, in this order.
        Assert.Equal(new[] { "2.0.0", "PrinelinCore", "PrinelinUwpApp" }, record.Skip(1));
        Assert.False(File.Exists(run.CachedInstaller));

        // The first run's request came before anything was installed, so it reports no features;
        // the second reports what the first installed, comma-joined.
        run.Run();
        Assert.Equal("", (string)run.Requests[0]["installedFeatures"]);
        Assert.Equal("PrinelinCore,PrinelinUwpApp", (string)run.Requests[1]["installedFeatures"]);
      }
    }

    /// <summary>
    /// "--unsigned" builds an installer with no signature, so WinVerifyTrust fails; "Other" signs
    /// it with a subject whose CN lacks the expected value.
    /// </summary>
    [Theory]
    [InlineData("--unsigned", "WinVerifyTrust returned a value other than zero: 0x800B0100")]
    [InlineData("Other", "The certificate subject is wrong. Expected: PrineLin; Actual: CN=Other")]
    public void DeletesAnInstallerWhoseSignatureIsNotPrineLins(string signer, string failure)
    {
      using (var run = new UpdaterRun())
      {
        run.Offer("2.0.0", signer);

        string log = run.Run();
        Assert.Contains("Certificate validation failed: " + failure, log);
        Assert.Contains("Update file deleted.", log);
        Assert.False(File.Exists(run.CachedInstaller));
        Assert.False(Directory.Exists(run.InstalledProducts));
      }
    }

    [Theory]
    [InlineData("2.0.0", "Latest version already downloaded.")]
    [InlineData("1.5.0", "Latest version does not match with cached installer version.")]
    [InlineData(null, "MSI cache handling error.")]
    public void ReusesOnlyAValidCachedInstallerOfTheOfferedVersion(string cachedVersion, string cacheDecision)
    {
      using (var run = new UpdaterRun())
      {
        run.Offer("2.0.0");
        // A null version puts a file in the cache that is not an installer, so the cache check
        // fails and a fresh download follows.
        if (cachedVersion == null)
          File.WriteAllText(run.CachedInstaller, "not an installer");
        else
          File.Move(run.MakeInstaller(Path.Combine(run.Folder, "cached.msi"), cachedVersion), run.CachedInstaller);

        string log = run.Run();
        Assert.Contains(cacheDecision, log);
        // A download is expected exactly when the cached installer is not of the offered version.
        Assert.Equal(cachedVersion != "2.0.0", log.Contains("Update download started."));
        Assert.Contains("Latest version installed: 2.0.0", log);
      }
    }

    [Fact]
    public void AsksTheUserSessionToEnableSideloadingOnlyWhenItIsOff()
    {
      using (var run = new UpdaterRun())
      {
        run.Offer("2.0.0");

        Assert.DoesNotContain("Notify user to enable sideload", run.Run());
        Assert.Empty(UpdaterRun.ProcessesWithCommandLine("Updater.exe EnableSideload"));

        // The constructor had set this value to 1; setting it to 0 turns sideloading off for the
        // next run.
        UpdaterRun.SetMachineValue(UpdaterRun.AppModelUnlockKey, "AllowAllTrustedApps", 0);
        Assert.Contains("New process SHOULD BE created: EnableSideload", run.Run());
        // The prompt keeps running until the user closes its window.
        Thread.Sleep(2000);
        var prompts = UpdaterRun.ProcessesWithCommandLine("Updater.exe EnableSideload");
        Assert.Single(prompts);
        // The prompt waits for its window to be closed, so the process is killed to end the test.
        System.Diagnostics.Process.GetProcessById(prompts[0]).Kill();
      }
    }
  }
}
