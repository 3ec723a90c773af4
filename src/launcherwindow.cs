using System;
using System.Drawing;
using System.Windows.Forms;

namespace ArkLiveLauncher
{
    internal sealed class LauncherWindow : Form
    {
        private readonly Label headline = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Label detail = new Label();

        public LauncherWindow()
        {
            Text = "ARK Live";
            ClientSize = new Size(460, 126);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            headline.SetBounds(16, 14, 428, 24);
            headline.Font = new Font(Font.FontFamily, 11f, FontStyle.Bold);
            progress.SetBounds(16, 44, 428, 22);
            progress.Minimum = 0;
            progress.Maximum = 100;
            detail.SetBounds(16, 74, 428, 40);
            Controls.Add(headline);
            Controls.Add(progress);
            Controls.Add(detail);
        }

        /// <summary>
        /// Runtime.Run gets ShowStatus for progress and Hide as the callback for when the app is
        /// ready. Its errors are caught here because an async void override would pass them on to
        /// the message loop. The window closes after either outcome.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                await Runtime.Run(ShowStatus, Hide);
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, "ARK Live", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // StopChild ends the native app when the window closes, including a close while Run is
            // still awaiting.
            Runtime.StopChild();
            base.OnFormClosed(e);
        }

        private void ShowStatus(string title, int percent, string text)
        {
            headline.Text = title;
            // ProgressBar throws ArgumentOutOfRangeException outside Minimum..Maximum, so percent
            // must stay within 0..100.
            progress.Value = percent;
            detail.Text = text;
        }
    }
}
