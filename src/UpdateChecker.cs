/*
 * Runs one update cycle against the update server. CheckForAvailableUpdate posts a JSON
 * description of this client and stores the reply in UpdateState; DownloadUpdateIfNotCached and
 * ApplyUpdate read that state, so they must come after it. The installer is kept as an MSI in the
 * install folder, reused across runs when its signature is valid and its version matches, and
 * deleted once the installed version matches the target. The HTTP client is built lazily after
 * probing which proxy setup can reach the server.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using WixToolset.Dtf.WindowsInstaller;
using Serilog;
using System.Diagnostics;

namespace Updater
{
  public class UpdateChecker
  {
    /// <summary>
    /// Json.NET serializes these fields as they stand, so their names are the JSON property names
    /// the server receives.
    /// </summary>
    private struct UpdateRequest
    {
      public string version;
      public string companyId;
      public string osVersion;
      public string installedFeatures;
      public bool isManual;
    }

    /// <summary>
    /// Filled from the server's JSON reply; until a check succeeds it stays at its default, with
    /// isUpdateAvailable false and url and version null.
    /// </summary>
    public struct UpdateResponse
    {
      public bool isUpdateAvailable;
      public string url;
      public string version;
    }

    public enum UpdateTypeEnum
    {
      Manual,
      AutoUpdate
    }

    /// <summary>
    /// Subject attributes that the installer's signing certificate must carry; the validator gets
    /// them for both cached and freshly downloaded files.
    /// </summary>
    static readonly string[] CERTIFICATE_SUBJECT_ATTRIBUTES = { "PrineLin" };

    public UpdateChecker(UpdateTypeEnum updateType)
    {
      UpdateType = updateType;
    }

    public UpdateTypeEnum UpdateType { get; private set; }
    public UpdateResponse UpdateState { get; private set; }
		HttpClient httpClient;

    string CompanyId { get { return RegistryHandler.CompanyId; } }
		/// <summary>
		/// Static caches: the registry is read once per process, and the values are shared by all
		/// instances and by the logger path in Program.
		/// </summary>
		static string applyerLocation = null;
		public static string ApplyerLocation { get {
        if (applyerLocation == null)
        {
          applyerLocation = RegistryHandler.ApplyerLocation;
        }
        return applyerLocation;

      }
    }
    string FilePath { get { return Path.Combine(ApplyerLocation, "prinelin.msi"); } }
    static Uri prineLinServer = null;
		static Uri PrineLinServer
		{
			get
			{
				if (prineLinServer == null)
				{
					prineLinServer = new Uri(RegistryHandler.PrineLinServer);
				}
				return prineLinServer;
			}
		}
		static Uri checkerEndpoint = null;
		/// <summary>
		/// Setting Path replaces any path in the configured server address, so a server value
		/// ending in /base still resolves to /lmiapi/check-win-installer-version on the same host.
		/// </summary>
		static Uri CheckerEndpoint
		{
			get
			{
				if (checkerEndpoint == null)
				{
					var uriBuilder = new UriBuilder(PrineLinServer);
					uriBuilder.Path = "lmiapi/check-win-installer-version";
					checkerEndpoint = uriBuilder.Uri;
				}
				return checkerEndpoint;
			}
		}

		/// <summary>
		/// Returns false on any failure, whether a network error, a non-success status or an
		/// unparsable reply, and leaves UpdateState as it was.
		/// </summary>
		public async Task<bool> CheckForAvailableUpdate()
		{
			try
			{
				string jsonString = CreateJsonRequest();
				using (var content = new StringContent(jsonString, Encoding.UTF8, "application/json"))
				{
					var client = await GetHttpClient().ConfigureAwait(false);
					var result = await client.PostAsync(CheckerEndpoint, content).ConfigureAwait(false);
					result.EnsureSuccessStatusCode();

					string resultContent = await result.Content.ReadAsStringAsync().ConfigureAwait(false);

					// JSON fields missing from the reply keep their defaults, so a reply without
					// isUpdateAvailable counts as no update.
					UpdateState = JsonConvert.DeserializeObject<UpdateResponse>(resultContent);
					return UpdateState.isUpdateAvailable;
				}
			}
			catch (Exception ex)
			{
				Log.Fatal(ex, "Failed to contact server");
				return false;
			}
		}

		/// <summary>
		/// Requires a prior successful check that reported an update, or it throws. A cached MSI is
		/// kept only if its signature is valid and its ProductVersion equals the server version in
		/// major.minor.build; any other outcome, an unreadable MSI included, deletes it before
		/// downloading.
		/// </summary>
		public async Task DownloadUpdateIfNotCached()
		{
			if (UpdateState.isUpdateAvailable)
			{
				if (File.Exists(FilePath))
				{
					try
					{
            Log.Information("Cached MSI file detected.");

            var latestVersion = ParseSimpleVersion(UpdateState.version);
            Log.Information(String.Format("Latest version: {0}", latestVersion));

						var cachedFileVersion = ParseMsiVersion(FilePath);
            Log.Information(String.Format("Cached File version: {0}", cachedFileVersion));

            // ValidateSignature checks whatever is at FilePath, here the cached MSI, and reports
            // failure as false instead of throwing.
            if (ValidateSignature())
            {
							if (latestVersion == cachedFileVersion)
							{
								Log.Information("Latest version already downloaded.");
								return;
							}
							else
							{
								Log.Information("Latest version does not match with cached installer version.");
							}
						}
						else
						{
							Log.Error("Cached MSI signature is invalid.");
						}
					}
					catch (Exception ex)
					{
            Log.Error(String.Format("MSI cache handling error. {0}", ex)); 
					}

          // If the stale file cannot be removed, the method throws instead of downloading over it.
          if (!DeleteUpdateFile())
          {
						Log.Fatal("Older MSI File deletion was not successful.");
            throw new InvalidOperationException("Older MSI File deletion was not successful.");
          }
				}

        Log.Information("Update download started.");

				var httpClient = await GetHttpClient().ConfigureAwait(false);
				// File.Create truncates any existing file, and the using blocks close both streams
				// even when the copy fails part way.
				using (var networkStream = await httpClient.GetStreamAsync(UpdateState.url).ConfigureAwait(false))
				using (var fileStream = System.IO.File.Create(FilePath))
				{
					await networkStream.CopyToAsync(fileStream).ConfigureAwait(false);
				}

				Log.Information("Update download complete.");
			}
			else
			{
				Log.Error("Download was requested when no download available");
				throw new InvalidOperationException("Download was requested when no download available");
			}
		}

    /// <summary>
    /// Returns true only when VerifyFile returns without throwing; any exception becomes false, and
    /// its message is logged.
    /// </summary>
    public bool ValidateSignature()
    {
      try
      {
        Log.Information("Validate update file digital signature.");
        var vs = new DigitalSignatureValidator();
        vs.VerifyFile(this.FilePath, CERTIFICATE_SUBJECT_ATTRIBUTES);
        return true;
      }
      catch (Exception e)
      {
        Log.Error("Certificate validation failed: " + e.Message);
        return false;
      }
    }

    public async Task<bool> ApplyUpdate()
		{
      // msiexec runs silently (/quiet), writes a verbose log to updaterlogs\installer.log, and
      // installs (/i) the MSI with the public property TRYENABLESIDELOADINGFORINSTALL set to 1.
      string installerCommandLine = "/quiet /l*v \"" + ApplyerLocation + "\\updaterlogs" + "\\installer.log\" /i \"" + this.FilePath + "\" TRYENABLESIDELOADINGFORINSTALL=\"1\"";
      Log.Debug("MSI command line arguments: " + installerCommandLine);
      var tcs = new TaskCompletionSource<bool>();
      var process = new Process
      {
        StartInfo = { FileName = "msiexec", Arguments = installerCommandLine },
        EnableRaisingEvents = true
      };

      // EnableRaisingEvents and this handler are set before Start so the exit cannot be missed;
      // the TaskCompletionSource turns the Exited event into an awaitable result that is true only
      // for exit code 0.
      process.Exited += (sender, args) =>
      {
        tcs.SetResult(process.ExitCode == 0);
        process.Dispose();
      };
      process.Start();

      var installSucceeded = await tcs.Task.ConfigureAwait(false);

      if (installSucceeded)
      {
        Log.Information("MSI Install was reported to be successful.");

        System.Version installedVersion;
        // The MSI is deleted only when the installed version read back matches the target;
        // otherwise it stays for the next run's cache check.
        bool getInstalledVersionSucceeded = InstalledFeaturesHandler.TryGetInstalledVersion(out installedVersion);
        var latestVersion = ParseSimpleVersion(UpdateState.version);

        if (getInstalledVersionSucceeded && installedVersion == latestVersion)
        {
          Log.Information(String.Format("Latest version installed: {0}", installedVersion));
          if (!DeleteUpdateFile())
          {
            Log.Error("MSI file deletion was not successful.");
          }
        }
        else
        {
          Log.Error(String.Format("Installed Version is not the latest. MSI file will not be removed. Installed Version: {0}, Latest version: {1}", installedVersion, latestVersion));
        }
      }
      else
      {
        Log.Error("Installation Failed. MSI File will not be deleted.");
      }

      return installSucceeded;
    }

    /// <summary>
    /// Returns true whenever the file is absent afterwards, including when there was none; an
    /// exception from File.Delete, such as one for a locked file, propagates to the caller.
    /// </summary>
    public bool DeleteUpdateFile()
    {
      Log.Information("Delete update file.");
		if (File.Exists(FilePath))
		{
			File.Delete(FilePath); 
			Log.Information("Update file deleted.");
		}
		else
		{
			Log.Warning("No update file found to delete.");
		}

      return !File.Exists(FilePath);
    }

    /// <summary>
    /// Reads the ProductVersion property straight from the MSI database, opened read-only; errors
    /// are logged and rethrown, so the caller treats the cached file as unusable.
    /// </summary>
    private Version ParseMsiVersion(string msiFilePath)
    {
      try
      {
        string productVersion = string.Empty;
        using (var database = new Database(msiFilePath, DatabaseOpenMode.ReadOnly))
        {
          productVersion = database.ExecutePropertyQuery("ProductVersion");
        }
        return ParseSimpleVersion(productVersion);
      }
      catch (Exception e)
      {
        Log.Error(String.Format("Existing File version parsing error. {0}", e));
        throw;
      }
    }

    private Version ParseSimpleVersion(string versionString)
    {
      var v = Version.Parse(versionString);
      return new Version(v.Major, v.Minor, v.Build);
    }

    /// <summary>
    /// The first call probes the handlers and may throw if none works; the resulting client is
    /// cached in the instance and reused for the download.
    /// </summary>
    async Task<HttpClient> GetHttpClient()
     {
       if (httpClient == null)
       {
         var clientApiHandler = await SelectClientHandler().ConfigureAwait(false);
         httpClient = new HttpClient(clientApiHandler);
         httpClient.DefaultRequestHeaders.UserAgent.Add(ProductInformation.UserAgentHeaderProductValue);
         httpClient.DefaultRequestHeaders.UserAgent.Add(ProductInformation.UserAgentHeaderCommentValue);
       }

       return httpClient;
     }

    static async Task<bool> IsConnectionAvailableWithHandler(HttpMessageHandler handler)
    {
      try
      {
        // Passing false keeps the handler alive after this probe client is disposed, because the
        // winning handler is reused by the real client.
        using (var httpClient = new HttpClient(handler, false))
        {
          httpClient.DefaultRequestHeaders.UserAgent.Add(ProductInformation.UserAgentHeaderProductValue);
          httpClient.DefaultRequestHeaders.UserAgent.Add(ProductInformation.UserAgentHeaderCommentValue);

          // Resolved relative to the server address, so a last path segment without a trailing
          // slash is replaced by lmiapi/diagnostics/isalive.
          using (var response = await httpClient.GetAsync(new Uri(PrineLinServer, "lmiapi/diagnostics/isalive")).ConfigureAwait(false))
          {
            return response.IsSuccessStatusCode;
          }
        }
      }
      catch (Exception ex)
      {
        Log.Information(ex, "Connection failed with current handler. Trying to find an other one...");
        return false;
      }
    }

		/// <summary>
		/// Tries three setups in order: the default handler with the system proxy, WinHttpHandler
		/// with the WinHTTP proxy settings, then a proxy address from the registry if one is set.
		/// The first that passes the alive probe wins; if none does, it throws.
		/// </summary>
		static async Task<HttpMessageHandler> SelectClientHandler()
		{
      var clientHandler = new HttpClientHandler();
      clientHandler.UseProxy = true;
      
      var winHttpHandler = new System.Net.Http.WinHttpHandler();
      winHttpHandler.WindowsProxyUsePolicy = System.Net.Http.WindowsProxyUsePolicy.UseWinHttpProxy;

      if (await IsConnectionAvailableWithHandler(clientHandler).ConfigureAwait(false))
      {
        return clientHandler;
      }
      else if (await IsConnectionAvailableWithHandler(winHttpHandler).ConfigureAwait(false))
      {
        return winHttpHandler;
      }
      else
      {
        var userProvidedProxyAddress = RegistryHandler.UpdaterProxy;
        if (!string.IsNullOrWhiteSpace(userProvidedProxyAddress))
        {
          clientHandler = new HttpClientHandler();
          clientHandler.Proxy = new WebProxy(userProvidedProxyAddress);
          clientHandler.UseProxy = true;
          if (await IsConnectionAvailableWithHandler(clientHandler).ConfigureAwait(false))
          {
            return clientHandler;
          }
        }
      }

      throw new Exception("No working proxy configuration found.");
		}

    /// <summary>
    /// installedFeatures comes from InstalledFeaturesHandler; isManual is true for the Manual type
    /// and false for AutoUpdate.
    /// </summary>
    string CreateJsonRequest()
    {
      var request = new UpdateRequest()
      {
        version = ProductInformation.ClientVersion.ToString(),
        companyId = CompanyId,
        osVersion = ProductInformation.OsVersion.ToString(),
        installedFeatures = InstalledFeaturesHandler.CollectInstalledFeatures(),
        isManual = (UpdateType == UpdateTypeEnum.Manual)
      };

      return JsonConvert.SerializeObject(request);
    }
  }
}
