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
        // Opening and creating are one step, so only one of two processes started together creates it.
        bool createdNew;
        mutex = new Mutex(false, lockGuid, out createdNew);
        if (createdNew)
        {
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
