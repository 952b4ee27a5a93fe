/*
 * Lets the user start a firmware upload from a .bin file or a language text upload, and shows
 * their progress and result. Neither handler sends data itself. Each one validates and loads its
 * file, sizes the progress bar to the file's block count, disables the buttons and sets UpdateFW
 * or UpdateFWText on the main window. The public UpdateProgress moves the bar, and the buttons
 * stay disabled until Done or DoneText runs.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using VALVABEX.Utility;

namespace VALVABEX.TRS5000EvoM8
{
    public partial class UpdateWnd : Window
    {
        FWFile fwFile;
        FWTextFile fwText;
        global::TRS5000EvoM8.MainWindow MainWnd;
        public UpdateCheck updateCheck;

        public UpdateWnd(global::TRS5000EvoM8.MainWindow Mwnd, FWFile fwFileData, FWTextFile fwTextFile)
        {
            InitializeComponent();

            Global.SetLanguageDictionary(this);

            MainWnd = Mwnd;
            fwFile = fwFileData;
            fwText = fwTextFile;
            txtFilePath.Text = fwFile.FWFilePath;

            // The language list shows Global.langVal's keys in sorted order; btnSendText_Click
            // uses the selected text as the key back into it.
            foreach (string key in Global.langVal.Keys.OrderBy(key => key))
                cbTextLang.Items.Add(key);
        }

        private void btnFile_Click(object sender, RoutedEventArgs e)    // Select FileName button Clicked
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "Binary Files (*.bin)|*.bin|All Files (*.*)|*.*";
            dlg.InitialDirectory = fwFile.ProgramDataPath;

            Nullable<bool> result = dlg.ShowDialog();
            // ShowDialog returns a nullable bool; only an explicit OK replaces the path, and
            // Cancel leaves it as it was.
            if (result == true)
            {
                txtFilePath.Text = dlg.FileName;
            }
        }

        private void btnUpload_Click(object sender, RoutedEventArgs e)         // Send Firmware File
        {
            // An empty box keeps whatever path fwFile already holds.
            if (txtFilePath.Text.Length > 0)                            // If Filename Str it's changed loat to fwFile...
                fwFile.SetFile(txtFilePath.Text);

            if (fwFile.ValidFile() == false)                              // Check if Valid File
            {
                MessageBox.Show(this.Resources["strInvalidPath"].ToString() + Environment.NewLine + this.Resources["strErrValidPath"].ToString(),
                                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (fwFile.LoadFile() == false)                               // try to open the file
            {
                MessageBox.Show(this.Resources["strErrOpenFileFW"].ToString(),
                                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Upload opens the connection when it is not open; text sending below does not.
            if (MainWnd.isConnected() == false)
            {
                MainWnd.StartStopCom();
            }

            progressBar.Maximum = fwFile.NumBlocks;
            progressBar.Value = 0;

            // Exit is locked with the others, so the flag cannot be cleared through Exit_Click
            // until Done or DoneText re-enables it.
            btnFile.IsEnabled = false;
            btnUpload.IsEnabled = false;
            btnExit.IsEnabled = false;
            btnSendText.IsEnabled = false;
            MainWnd.UpdateFW = true;
        }
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // Clears the upload flag and releases the loaded file before closing; UpdateFWText is
            // not cleared here.
            MainWnd.UpdateFW = false;
            fwFile.UnloadFile();
            Close();
        }
        /// <summary>
        /// sError must not be null. An empty string means success and shows the done message;
        /// anything else is shown as the error.
        /// </summary>
        public void Done(string sError)
        {
            btnFile.IsEnabled = true;
            btnUpload.IsEnabled = true;
            btnExit.IsEnabled = true;
            btnSendText.IsEnabled = true;
            progressBar.Value = 0;
            if (sError.Length > 0)
            {
                MessageBox.Show(sError, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            MessageBox.Show(this.Resources["strUpdateDone"].ToString(), "Update", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Same as Done, but with the text-upload success message.
        /// </summary>
        public void DoneText(string sError)
        {
            btnFile.IsEnabled = true;
            btnUpload.IsEnabled = true;
            btnExit.IsEnabled = true;
            btnSendText.IsEnabled = true;
            progressBar.Value = 0;
            if (sError.Length > 0)
            {
                MessageBox.Show(sError, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            MessageBox.Show(this.Resources["strTextUpdateDone"].ToString(), "Update", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// value is a zero-based block index raised by one to a count, and the percentage is
        /// truncated. With a maximum of 200 and value 49, the bar shows 50 and the label reads
        /// Progress : 25% - 50 / 200. bText picks whether the total comes from the text file or the
        /// firmware file.
        /// </summary>
        public void UpdateProgress(int value, bool bText)
        {
            value++;
            progressBar.Value = value;
            int prog = (int)((100.0 / progressBar.Maximum) * value);
            if (!bText)
                lblBlocksNum.Text = "Progress : " + prog.ToString() + "% - " + value.ToString() + " / " + fwFile.NumBlocks.ToString();
            else
                lblBlocksNum.Text = "Progress : " + prog.ToString() + "% - " + value.ToString() + " / " + fwText.NumBlocks.ToString();
        }

        private void btnSendText_Click(object sender, RoutedEventArgs e)
        {
            // SelectedIndex -1 means no language is chosen; otherwise cbTextLang.Text is the
            // lookup key into Global.langVal.
            if (cbTextLang.SelectedIndex == -1)
            {
                MessageBox.Show(this.Resources["strSelLang"].ToString(), "FW Update", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The text file is chosen from the language entry and Global.sFWVersion, not from the
            // path box.
            fwText.SetFile(Global.langVal[cbTextLang.Text], Global.sFWVersion);
            if (fwText.ValidFile() == false)                              // Check if Valid File
            {
                MessageBox.Show(this.Resources["strInvalidPath"].ToString() + Environment.NewLine + "Insert a valid File Path to Continue",
                                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (fwText.LoadFile() == false)                               // try to open the file
            {
                MessageBox.Show(this.Resources["strErrOpenFileText"].ToString(),
                                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }


            progressBar.Maximum = fwText.NumBlocks;
            progressBar.Value = 0;

            btnFile.IsEnabled = false;
            btnUpload.IsEnabled = false;
            btnExit.IsEnabled = false;
            btnSendText.IsEnabled = false;
            MainWnd.UpdateFWText = true;
        }
    }
}
