/*
 * Polls Program's shared progress on each timer tick, shows it on the bar clamped to the bar's
 * maximum, and stops the timer and closes the window once progress reaches 100.
 */
using System;
using System.Windows.Forms;

namespace DOneUpdater
{
    public partial class UpdaterProgress : Form
    {
        public UpdaterProgress()
        {
            InitializeComponent();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            var progress = Program.GetProgress();
            progressBar1.Value = Math.Min(progress, progressBar1.Maximum);

            if (progress >= 100)
            {
                timer1.Stop();
                Close();
            }
        }
    }
}
