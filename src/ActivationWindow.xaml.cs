/*
 * Lets the user buy or enter a license key: one button opens the purchase page through the shell,
 * another validates the typed key and, if valid, switches the owning main window to its pro title
 * before closing.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace MitaTec
{
    /// <summary>
    /// Interaction logic for ActivationWindow.xaml
    /// </summary>
    public partial class ActivationWindow : Window
    {
        public ActivationWindow()
        {
            InitializeComponent();
        }

        void onGetLicenseClick(object sender, EventArgs args)
        {
            ProcessStartInfo start = new ProcessStartInfo();
            // Shell execution makes a web address open in the default handler instead of being
            // started as a program.
            start.UseShellExecute = true;
            start.FileName = "http://shop.example/buy.php";        
            Process p = new Process();         
            p.StartInfo = start;
            p.Start();
        }

        void onCancelClick(object sender, EventArgs args)
        {
            Close();
        }

        void onActivateClick(object sender, EventArgs args)
        {
            bool isValid = Licensing.CheckKey(this.tb_LicenseKey.Text);
            // The window's Owner must be a MainWindow, or the cast yields null and the SetActivate
            // call fails.
            if (isValid)
            {
                (Owner as MainWindow).SetActivate("MitaTec - Youtube to Mp3 (Pro version)");
                this.Close();
            }
            else
            {
                MessageBox.Show("Invalid key!");
            }          
        }
    }
}
