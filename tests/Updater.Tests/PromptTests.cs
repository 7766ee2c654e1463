/*
 * Drives the updater's windows and single-instance guard inside the test process. The sideload
 * dialog must close through its button. The restart prompt runs on an STA thread next to a process
 * named iexplore and must return whether that process ends or the dialog is closed.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Updater.Tests
{
  public class PromptTests
  {
    [Fact]
    public void SideloadWindowShowsItsMessageAndOkClosesIt()
    {
      using (var window = new NotifyEnableSideload())
      {
        window.Show();
        Assert.Contains("turn on sideloading", window.Controls.OfType<Label>().Single().Text);

        window.Controls.OfType<Button>().Single().PerformClick();
        Assert.True(window.IsDisposed);
      }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CloseIePromptWaitsForInternetExplorerAndItsCloseEndsIt(bool userClosesDialog)
    {
      string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "iexplore-" + Process.GetCurrentProcess().Id)).FullName;
      string iexplore = Path.Combine(folder, "iexplore");
      // A copy of sleep named iexplore gives the prompt a process of that name, kept alive for 60
      // seconds by its argument.
      File.Copy("/bin/sleep", iexplore, true);
      using (var browser = Process.Start(new ProcessStartInfo(iexplore, "60") { UseShellExecute = false }))
      {
        var prompt = new Thread(UpdatePrerequisites.AskRestartOfNewComponents);
        // WinForms windows need a single-threaded apartment, so the prompt's thread is set to STA
        // before it starts.
        prompt.SetApartmentState(ApartmentState.STA);
        prompt.Start();

        var dialog = WaitFor(() => Application.OpenForms.OfType<CloseIeWindow>().SingleOrDefault());
        Assert.Contains("extension of Internet Explorer", dialog.Controls.OfType<Label>().Single().Text);
        Assert.True(prompt.IsAlive);

        if (userClosesDialog)
          dialog.Invoke(new MethodInvoker(dialog.Controls.OfType<Button>().Single().PerformClick));
        else
          browser.Kill();

        Assert.True(prompt.Join(10000), "the prompt did not return");
        // In both cases the iexplore process must have ended as well.
        Assert.True(browser.WaitForExit(5000));
      }
      Directory.Delete(folder, true);
    }

    static T WaitFor<T>(System.Func<T> find) where T : class
    {
      // Polls up to 100 times at 100 ms, about 10 seconds, before giving up.
      for (int attempt = 0; attempt < 100; attempt++)
      {
        var found = find();
        if (found != null)
          return found;
        Thread.Sleep(100);
      }
      throw new System.TimeoutException();
    }
  }

  public class SingleInstanceGuardTests
  {
    [Fact]
    public async Task GuardInsideARunningGuardOfTheSameIdDoesNotRunItsWork()
    {
      bool outerRan = false, innerRan = false;
      await SingleInstanceGuard.Guard("{0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0}", async () =>
      {
        outerRan = true;
        // The inner guard runs while the outer one still holds the same id, so its work must be
        // skipped.
        await SingleInstanceGuard.Guard("{0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0}", () => { innerRan = true; return Task.CompletedTask; });
      });

      Assert.True(outerRan);
      Assert.False(innerRan);
    }
  }
}
