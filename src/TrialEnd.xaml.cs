/*
 * Trial-ended window whose get-license handler opens the purchase page in the default browser,
 * then replaces itself with an activation dialog under the same owner.
 */
using System;
using System.Windows;

namespace MitaTec {
    /// <summary>
    /// Interaction logic for TrialEnd.xaml
    /// </summary>
    public partial class TrialEnd : Window {
        public TrialEnd() {
            InitializeComponent();
        }

        private void onGetLicenseClick(object sender, EventArgs args) {
            var info = new System.Diagnostics.ProcessStartInfo("http://vendor.example/buy.php");
            info.UseShellExecute = true;
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo = info;
            process.Start();

            Show();

            ActivationWindow awin = new ActivationWindow();
            awin.Owner = this.Owner;
            // Closing first leaves only the activation dialog open while ShowDialog blocks.
            this.Close();
            awin.ShowDialog();
        }
    }
}
