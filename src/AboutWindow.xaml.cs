/*
 * Shows the program's name with the version string given by the caller, and onOkClick closes the
 * window.
 */
using System;
using System.Windows;

namespace MitaTec {
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window {
        public AboutWindow(string version) {
            InitializeComponent();
            NameVersion.Text = "MitaTec - Youtube to Mp3, version " + version;
        }

        private void onOkClick(object sender, EventArgs args) {
            Close();
        }
    }
}
