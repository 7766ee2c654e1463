/*
 * Shows a prompt that checks once a second whether iexplore still runs in the current session and
 * closes itself once it does not; on closing it asks to close iexplore and LastPassBroker for the
 * current user.
 */
using System;
using System.Windows.Forms;

namespace Updater
{
    internal class CloseIeWindow : CloseRunningApplication
    {
        private Timer timer = new Timer();
        public CloseIeWindow() : base("extension of Internet Explorer")
        {
            // Interval is in milliseconds, so 1000 gives one check per second.
            timer.Interval = 1000;
            timer.Tick += new EventHandler(Timer_Tick);
            Load += new EventHandler(CloseIeWindow_Load);
            FormClosed += new FormClosedEventHandler(CloseIeWindow_Close);
        }

        private void CloseIeWindow_Close(object sender, FormClosedEventArgs e)
        {
            // Runs whether the user or the timer closed the window.
            UpdatePrerequisites.CloseProcessCurrentUser("iexplore");
            UpdatePrerequisites.CloseProcessCurrentUser("LastPassBroker");
            // Stopping here keeps later ticks from calling Close again on the closed form.
            timer.Stop();
        }

        private void CloseIeWindow_Load(object sender, EventArgs e)
        {
            timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if (!UpdatePrerequisites.IsProcessRunningOnCurrentSession("iexplore"))
            {
                Close();
            }
        }
    }
}
