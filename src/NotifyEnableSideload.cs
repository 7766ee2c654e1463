/*
 * A fixed-size dialog with one message asking the user to turn on app sideloading and an OK
 * button. It has no timer and is not top-most, so it closes only when OK is clicked, Enter is
 * pressed or the window is closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Updater
{
  /// <summary>
  /// Shown in the user's session when the installed app needs sideloading, which is turned off.
  /// </summary>
  internal class NotifyEnableSideload : Form
  {
    public NotifyEnableSideload()
    {
      Text = "Update";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new Size(384, 112);

      var messageLabel = new Label();
      messageLabel.Location = new Point(12, 12);
      messageLabel.Size = new Size(360, 56);
      messageLabel.Text = "To run the installed app, turn on sideloading of apps in the Windows settings (Update and Security, For developers).";

      var okButton = new Button();
      okButton.Location = new Point(297, 77);
      okButton.Text = "OK";
      okButton.Click += new EventHandler(OkButton_Click);

      Controls.Add(messageLabel);
      Controls.Add(okButton);
      AcceptButton = okButton;
    }

    private void OkButton_Click(object sender, EventArgs e)
    {
      // A form opened with Show is disposed when it is closed, which the prompt test checks
      // through IsDisposed.
      Close();
    }
  }
}
