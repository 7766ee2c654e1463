/*
 * Checks the request sent when the server offers nothing newer. A default run sends isManual true,
 * an "auto" run sends false, and both send the company id. A run still reaches the server through
 * the registry proxy.
 */
using Xunit;

namespace Updater.Tests
{
  public class UpdateRunTests
  {
    [Fact]
    public void AsksTheServerAndFindsNoNewerVersion()
    {
      using (var run = new UpdaterRun())
      {
        run.Offer("1.0.0");

        Assert.Contains("No new update found.", run.Run());
        Assert.Contains("No new update found.", run.Run("auto"));

        Assert.Equal(2, run.Requests.Count);
        Assert.Equal("42", (string)run.Requests[0]["companyId"]);
        Assert.True((bool)run.Requests[0]["isManual"]);
        Assert.False((bool)run.Requests[1]["isManual"]);
      }
    }

    [Fact]
    public void ReachesTheServerThroughTheRegistryProxy()
    {
      using (var run = new UpdaterRun())
      {
        run.Offer("1.0.0");
        // The server value now names a host that cannot resolve, so the single recorded request
        // shows the run went through the proxy.
        UpdaterRun.SetMachineValue(UpdaterRun.PrineLinKey, "server", "http://updates.invalid/");
        UpdaterRun.SetMachineValue(UpdaterRun.PrineLinKey, "updaterProxy", "http://127.0.0.1:" + run.Port);

        Assert.Contains("No new update found.", run.Run());
        Assert.Single(run.Requests);
      }
    }
  }
}
