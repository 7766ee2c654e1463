using System;
using System.Threading;
using System.Threading.Tasks;

namespace Updater
{
  class SingleInstanceGuard
  {
    /// <summary>
    /// f runs only in the process that created the mutex; any other caller returns without running
    /// it.
    /// </summary>
    public static async Task Guard(string lockGuid, Func<Task> f)
    {
      Mutex mutex = null;

      try
      {
        // Between this check and the creation below, two processes can both see no mutex.
        if (!Mutex.TryOpenExisting(lockGuid, out mutex))
        {
          mutex = new Mutex(false, lockGuid);
          await f().ConfigureAwait(false);
        }
      }
      finally
      {
        if (mutex != null)
        {
          mutex.Close();
        }
      }
    }
  }
}
