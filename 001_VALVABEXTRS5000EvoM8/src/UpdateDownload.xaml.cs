/*
 * Downloads the available software, firmware and cloner updates one after another into the update
 * folder, with a per-file and an overall progress bar. The constructor fills three parallel lists
 * of URL, file name and description in that order. Each download pops the front URL and name, and
 * the front description goes once that file is finished or skipped. Each completion handler starts
 * the next download until the lists are empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Net;
using System.IO;
using VALVABEX.Utility;

namespace VALVABEX.TRS5000EvoM8
{
    /// <summary>
    /// Logica di interazione per UpdateDownload.xaml
    /// </summary>
    public partial class UpdateDownload : Window
    {
        private int NumOfFileToDW;
        private int NumFileDw;
        private bool isDW;
        private List<string> FilesToDownload = new List<string>();
        private List<string> NewFilesName = new List<string>();
        private List<string> DwDescription = new List<string>();
        private UpdateCheck checkUpdate;

        public UpdateDownload(UpdateCheck checkUpd)
        {
            InitializeComponent();

            Global.SetLanguageDictionary(this);

            checkUpdate = checkUpd;

            if (checkUpdate.isNewSoftware)
            {
                FilesToDownload.Add(checkUpdate.SoftwareUrl);
                NewFilesName.Add(checkUpdate.NewSWName);
                DwDescription.Add(this.Resources["strDwDescPCSoft"].ToString());
            }
            if (checkUpdate.isNewFirmware)
            {
                FilesToDownload.Add(checkUpdate.FirmwareUrl);
                NewFilesName.Add(checkUpdate.NewFWName);
                DwDescription.Add(this.Resources["strDwDescTRSFW"].ToString());
            }
            if (checkUpdate.isNewCloner)
            {
                FilesToDownload.Add(checkUpdate.ClonerUrl);
                NewFilesName.Add(checkUpdate.NewClName);
                DwDescription.Add(this.Resources["strDwDescCLFW"].ToString());
            }

            NumOfFileToDW = FilesToDownload.Count;

            // Each file counts for 100 units, so two updates give a maximum of 200.
            this.totalProgress.Maximum = NumOfFileToDW * 100;
            this.totalProgress.Value = 0;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // True once downloading has started and no failure has been reported since; false if
            // it never started or after a failure.
            this.DialogResult = isDW;

            Close();
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this.Resources["strConfDownloadMsg"].ToString(), "",
                                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
                return;
            }

            btnCancel.Content = this.Resources["strCloseInstall"].ToString();
            NumFileDw = 0;
            this.totalProgress.Value = 0;
            // Passing false marks this as the user's request, so an empty list shows an error
            // instead of the completed text.
            DownloadFile(false);
            isDW = true;
        }

        private void DownloadFile(bool autoDw)
        {
            if (FilesToDownload.Count == 0)
            {
                if (autoDw == false)
                {
                    MessageBox.Show(this.Resources["strMsg13"].ToString(), "",
                                   MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                lblProgressDescript.Text = this.Resources["strDwCompleted"].ToString();
                return;
            }

            progressBar.Value = 0;
            progressBar.Maximum = 100;

            WebClient Client = new WebClient();

            Client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClientDownloadProgressChanged);
            Client.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);

            // The front URL and name are taken together so the lists stay aligned. The description
            // stays until the file is finished or skipped, because the progress and failure texts
            // read DwDescription[0].
            Uri FileUri = new Uri(FilesToDownload.First());
            FilesToDownload.RemoveAt(0);

            string FileDest = string.Format(checkUpdate.FilesPath + NewFilesName.First());
            NewFilesName.RemoveAt(0);

            // A name that resolves outside FilesPath is not downloaded. Its description is dropped
            // and it counts as done, so the overall bar advances by 100 and the next file is
            // tried.
            if (!IsInFilesFolder(checkUpdate.FilesPath, FileDest))
            {
                Client.Dispose();
                DwDescription.RemoveAt(0);
                NumFileDw++;
                DownloadFile(true);
                return;
            }

            // Returns at once; the progress and completion handlers are raised later on the UI
            // thread's context.
            Client.DownloadFileAsync(FileUri, FileDest);
        }

        private static bool IsInFilesFolder(string filesPath, string fileDest)
        {
            // The appended underscore makes GetDirectoryName return the folder itself when
            // filesPath ends with a separator: C:\Upd\ becomes C:\Upd\_ and yields C:\Upd. A null
            // path is treated as empty.
            string baseDir = Path.GetDirectoryName(Path.GetFullPath((filesPath ?? string.Empty) + "_"));
            if (baseDir == null)
                return false;
            // Putting the separator back keeps C:\Upd\ from prefix-matching a sibling such as
            // C:\Updates\; case is ignored.
            baseDir = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullDest = Path.GetFullPath(fileDest);
            return fullDest.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }
        void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            if (e.Error != null || e.Cancelled)
            {
                lblProgressDescript.Text = this.Resources["strDwFailed"].ToString() + DwDescription[0];
                MessageBox.Show(lblProgressDescript.Text + (e.Error != null ? "\r\n" + e.Error.Message : ""), "",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                isDW = false;
                return;
            }
            // The next download starts before the description is removed and the count raised. Its
            // events arrive only after this handler returns, so they see both changes. With
            // nothing left, DownloadFile(true) shows the completed text.
            DownloadFile(true);
            DwDescription.RemoveAt(0);

            NumFileDw++;
        }

        void WebClientDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            progressBar.Value = e.ProgressPercentage;
            // Finished files times 100 plus the current percentage, so the second file at 40%
            // gives 140 of 200.
            totalProgress.Value = NumFileDw * 100 + e.ProgressPercentage;
            lblProgressDescript.Text = string.Format(DwDescription[0] + " : {0}%", e.ProgressPercentage);
        }
    }
}
