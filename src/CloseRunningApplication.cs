using System;
using System.Drawing;
using System.Windows.Forms;

namespace Updater
{
  /// <summary>
  /// Asks the user to close an application so that the update of one of its parts can finish. The
  /// dialog closes itself once UpdatePrerequisites.TimeToWaitForRestart has passed; every way of
  /// closing raises FormClosed.
  /// </summary>
  internal class CloseRunningApplication : Form
  {
    private Timer waitTimer = new Timer();

    public CloseRunningApplication(string updatedComponent)
    {
      Text = "Update";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      TopMost = true;
      ClientSize = new Size(384, 112);

      var messageLabel = new Label();
      messageLabel.Location = new Point(12, 12);
      messageLabel.Size = new Size(360, 56);
      messageLabel.Text = "The " + updatedComponent + " has been updated. Please close the application to finish the update.";

      var closeButton = new Button();
      closeButton.Location = new Point(297, 77);
      closeButton.Text = "Close";
      closeButton.Click += new EventHandler(CloseButton_Click);

      Controls.Add(messageLabel);
      Controls.Add(closeButton);
      AcceptButton = closeButton;

      waitTimer.Interval = (int)UpdatePrerequisites.TimeToWaitForRestart.TotalMilliseconds;
      waitTimer.Tick += new EventHandler(CloseButton_Click);
      waitTimer.Start();
      FormClosed += new FormClosedEventHandler(CloseRunningApplication_FormClosed);
    }

    private void CloseButton_Click(object sender, EventArgs e)
    {
      Close();
    }

    private void CloseRunningApplication_FormClosed(object sender, FormClosedEventArgs e)
    {
      waitTimer.Stop();
    }
  }
}
