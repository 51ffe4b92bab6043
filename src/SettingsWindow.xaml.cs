/*
 * A WPF settings dialog backed by static fields that hold the applied settings and are shared by
 * every instance. The constructor copies those fields into the controls while the init flag is
 * raised. onSettingChanged then enables both Apply buttons and keeps the enabling of the proxy
 * controls in line with the current choices. Apply copies control values back into the fields and
 * into Settings.Default and saves them; OK runs Apply and then closes.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Diagnostics;
using System.IO;
using MitaTec.Properties;

namespace MitaTec
{
    public partial class SettingsWindow : Window
    {

        /// <summary>
        /// Format, quality and intensity are stored as combo box selection indices, so each must
        /// stay within the range of its box's items.
        /// </summary>
        public static int format = 0;
        public static int quality = 0;
        public static int intensity = 0;
        public static string directory = "";
        public static bool tray = false;
        public static bool subdirectory = false;
        public static bool numeration = false;
        public static bool duplicates = false;
        public static bool m3u = false;
        public static bool tags = false;
        public static bool itunes = false;
        public static bool sound = false;
        public static bool proxy = false;
        public static bool systemProxy = false;
        public static string server = "";
        public static string port = "";
        public static bool authentication = false;
        public static string login = "";
        public static string password = "";

        /// <summary>
        /// While true, onSettingChanged returns at once, so filling the controls in the constructor
        /// does not enable Apply or rewrite the proxy fields.
        /// </summary>
        private bool init;

        public SettingsWindow()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception e)
            {
                // Logged, then thrown on: without the markup there are no controls to fill.
                using (StreamWriter log = new StreamWriter("SetLog.txt", true))
                {
                    // The inner exception is preferred because it usually carries the actual
                    // markup error; if there is none, the exception itself is logged.
                    log.WriteLine((e.InnerException ?? e).Message);
                    log.WriteLine((e.InnerException ?? e).StackTrace);
                }
                throw;
            }
            init = true;

            cb_format.SelectedIndex = format;
            cb_quality.SelectedIndex = quality;
            cb_intensity.SelectedIndex = intensity;
            tb_directory.Text = directory;

            chb_tray.IsChecked = tray;
            chb_sound.IsChecked = sound;

            chb_proxy.IsChecked = proxy;
            // The proxy mode radios and the authentication box are usable only when the proxy is
            // on.
            rb_systemProxy.IsEnabled = proxy;
            rb_localProxy.IsEnabled = proxy;
            rb_systemProxy.IsChecked = systemProxy;
            // The two radios are set as opposites so exactly one proxy mode is shown as chosen.
            rb_localProxy.IsChecked = !systemProxy;
            chb_Authentication.IsChecked = authentication;
            chb_Authentication.IsEnabled = proxy;

            tb_server.Text = server;
            // Server and port can be edited only for a proxy that is on and not the system one;
            // login and password follow the same rule with authentication in place of the system
            // choice.
            tb_server.IsEnabled = proxy && !systemProxy;
            tb_port.Text = port;
            tb_port.IsEnabled = proxy && !systemProxy;
            tb_login.Text = login;
            tb_login.IsEnabled = proxy && authentication;
            tb_password.Password = password;
            tb_password.IsEnabled = proxy && authentication;
            init = false;

        }

        private void onSettingChanged(Object sender, EventArgs args)
        {
            if (init) return;

            // Any change from the loaded values makes Apply available; onApplyClick turns both
            // buttons off again.
            btn_Apply.IsEnabled = true;
            btn_Apply1.IsEnabled = true;

            // Proxy mode and authentication are read from the controls, so enabling stays
            // consistent with the current choices; the static fields change only on Apply.
            bool proxy = chb_proxy.IsChecked == true;
            bool systemProxy = rb_systemProxy.IsChecked == true;
            rb_systemProxy.IsEnabled = proxy;
            rb_localProxy.IsEnabled = proxy;
            tb_server.IsEnabled = proxy && !systemProxy;
            tb_port.IsEnabled = proxy && !systemProxy;
            chb_Authentication.IsEnabled = proxy;
            bool authentication = chb_Authentication.IsChecked == true;
            tb_login.IsEnabled = proxy && authentication;
            tb_password.IsEnabled = proxy && authentication;
            // The boxes are filled from the system proxy only when they are both empty and neither
            // has focus, so text being typed is never overwritten.
            if (tb_server.Text.Equals("") && tb_port.Text.Equals("") && systemProxy && !tb_server.IsFocused && !tb_port.IsFocused)
            {
                Uri uri = new Uri("http://www.youtube.com/");
                IWebProxy iwp = WebRequest.DefaultWebProxy;
                // GetProxy returns the destination itself when no proxy applies, which is why
                // equality with the sample URI means no proxy; for example, a proxy at host:8080
                // yields server "host" and port "8080".
                Uri proxyUri = iwp.GetProxy(uri);
                string server, port;
                if (proxyUri.Equals(uri))
                {
                    server = "";
                    port = "";
                }
                else
                {
                    server = proxyUri.Host;
                    port = proxyUri.Port.ToString();
                }
                tb_server.Text = server;
                tb_port.Text = port;
            }


        }

        private void onChooseDirectoryClick(Object sender, EventArgs args)
        {
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            // An existing directory opens the dialog there; an empty or missing path falls back to
            // the user's Music folder.
            if (Directory.Exists(tb_directory.Text))
            {
                fbd.SelectedPath = tb_directory.Text;
            }
            else
            {
                fbd.SelectedPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic);
            }



            DialogResult res = fbd.ShowDialog();
            if (res == System.Windows.Forms.DialogResult.OK)
            {
                // Apply copies the box into the static field.
                tb_directory.Text = fbd.SelectedPath;
                // Marks the change so Apply becomes available.
                onSettingChanged(sender, args);
            }

        }


        private void onCloseClick(Object sender, EventArgs args)
        {
            this.Close();
        }

        private void onOkClick(Object sender, EventArgs args)
        {
            // Apply runs first so the values are stored and saved before the window closes.
            onApplyClick(sender, args);
            this.Close();
        }

        private void onApplyClick(Object sender, EventArgs args)
        {
            // Both Apply buttons are turned off until the next change.
            btn_Apply.IsEnabled = false;
            btn_Apply1.IsEnabled = false;

            format = cb_format.SelectedIndex;
            Settings.Default.Format = format;
            quality = cb_quality.SelectedIndex;
            Settings.Default.Quality = quality;
            intensity = cb_intensity.SelectedIndex;
            Settings.Default.Intensity = intensity;

            directory = tb_directory.Text;
            Settings.Default.Directory = directory;

            tray = chb_tray.IsChecked == true;
            Settings.Default.Tray = tray;
            // These six are written from their static fields as they stand, since no control is
            // read for them here.
            Settings.Default.Subdirectory = subdirectory;
            Settings.Default.Numeration = numeration;
            Settings.Default.Duplicates = duplicates;
            Settings.Default.m3u = m3u;
            Settings.Default.Tags = tags;
            Settings.Default.iTunes = itunes;
            sound = chb_sound.IsChecked == true;
            Settings.Default.Sound = sound;

            proxy = chb_proxy.IsChecked == true;
            systemProxy = rb_systemProxy.IsChecked == true;
            Settings.Default.Proxy = proxy;
            Settings.Default.SystemProxy = systemProxy;
            server = tb_server.Text;
            // The enabling is recomputed from the just-stored values, using the same rules as the
            // constructor.
            tb_server.IsEnabled = proxy && !systemProxy;
            Settings.Default.Server = server;
            port = tb_port.Text;
            tb_port.IsEnabled = proxy && !systemProxy;
            Settings.Default.Port = port;
            authentication = chb_Authentication.IsChecked == true;
            Settings.Default.Authentication = authentication;
            login = tb_login.Text;
            tb_login.IsEnabled = proxy && authentication;
            Settings.Default.Login = login;
            password = tb_password.Password;
            tb_password.IsEnabled = proxy && authentication;
            Settings.Default.Password = password;

            // Persists the user-scoped values so they survive a restart.
            Settings.Default.Save();
        }

        private void onShowProxyClick(Object sender, EventArgs args)
        {
            // Only one panel is shown at a time, and the window is resized to fit the visible one.
            GeneralSettings.Visibility = Visibility.Collapsed;
            ProxySettings.Visibility = Visibility.Visible;
            this.Height = 420;
            this.Width = 450;

        }
        private void onShowGeneralClick(Object sender, EventArgs args)
        {
            GeneralSettings.Visibility = Visibility.Visible;
            ProxySettings.Visibility = Visibility.Collapsed;
            this.Height = 340;
            this.Width = 440;

        }
    }


}
