/*
 * Builds an information dialog that shows the PC software version, taken from the running
 * assembly, and, when given, the serial number, firmware version and cloner version. Each value is
 * shown after a localized prefix from the window's resources. A label whose value is null or empty
 * is collapsed instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Timers;
using System.Windows.Threading;



namespace VALVABEX.TRS5000EvoM8
{
    /// <summary>
    /// Logica di interazione per InfoWnd.xaml
    /// </summary>
    public partial class InfoWnd : Window
    {
        public InfoWnd(string FWVers, string ClonerVers , string SerialNum)
        {
            // Must run first so the labels exist before their text is set.
            this.InitializeComponent();

            // Insert code required on object creation below this point.
            Global.SetLanguageDictionary(this);
            // The prefix lookups depend on the language dictionary loaded just above.
            this.lblVersion.Text = this.Resources["strPCSoftVers"].ToString()
                                    + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if ((SerialNum != null) && (SerialNum.Length > 0))
            {
                this.lblSerialNum.Text = this.Resources["strSerialNumber"].ToString() + SerialNum ;
                this.lblSerialNum.Visibility = Visibility.Visible;
            }
            else
            {
                // Collapsed, not Hidden, so the missing line leaves no gap in the layout.
                this.lblSerialNum.Visibility = Visibility.Collapsed;
            }


            if ((FWVers != null) && (FWVers.Length > 0))
            {
                this.lblFWVersion.Text = this.Resources["strTRSVers"].ToString() + FWVers;
                this.lblFWVersion.Visibility = Visibility.Visible;
            }
            else
            {
                this.lblFWVersion.Visibility = Visibility.Collapsed;
            }

            if ((ClonerVers != null) && (ClonerVers.Length > 0))
            {
                this.lblClonerVersion.Text = this.Resources["strClonerVers"].ToString() + ClonerVers;
                this.lblClonerVersion.Visibility = Visibility.Visible;
            }
            else
            {
                this.lblClonerVersion.Visibility = Visibility.Collapsed;
            }

        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // A caller that opened the window with ShowDialog receives true.
            this.DialogResult = true;
            this.Close();
        }
     
    }
}
