/*
 * Downloads the update list on every Check call and parses each "Name=Value" line into a
 * dictionary. Then, for each of software, firmware and cloner, IsNewer compares the listed version
 * with the one in use, using System.Version. It fills in the flag, the URL and the file name for
 * that item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace VALVABEX.TRS5000EvoM8
{
    // Reads the update list (lines "Name=Value": SoftwareVersion, SoftwareUrl, FirmwareVersion,
    // FirmwareUrl, ClonerVersion, ClonerUrl) and tells which files are newer than those in use.
    public class UpdateCheck
    {
        public bool isNewSoftware { get; private set; }
        public bool isNewFirmware { get; private set; }
        public bool isNewCloner { get; private set; }
        public string SoftwareUrl { get; private set; }
        public string FirmwareUrl { get; private set; }
        public string ClonerUrl { get; private set; }
        public string NewSWName { get; private set; }
        public string NewFWName { get; private set; }
        public string NewClName { get; private set; }
        // Folder the downloads go to, ending with a separator.
        public string FilesPath { get; private set; }

        private string listUrl;

        public UpdateCheck(string updateListUrl, string filesPath)
        {
            listUrl = updateListUrl;
            // Ensures exactly one trailing separator: "C:\data" and "C:\data\" both become
            // "C:\data\".
            FilesPath = filesPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        // False when the list can't be read.
        public bool Check(string softwareVersion, string clonerVersion)
        {
            Dictionary<string, string> list = new Dictionary<string, string>();
            try
            {
                using (WebClient client = new WebClient())
                {
                    // Lines are split on '\n'; the later Trim removes the '\r' left by CRLF line
                    // ends.
                    foreach (string line in client.DownloadString(listUrl).Split('\n'))
                    {
                        int eq = line.IndexOf('=');
                        // Lines with no '=', or starting with it, are skipped. A repeated name
                        // keeps its last value.
                        if (eq > 0)
                            list[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            string url, name;
            isNewSoftware = IsNewer(list, "Software", softwareVersion, out url, out name);
            SoftwareUrl = url; NewSWName = name;
            isNewFirmware = IsNewer(list, "Firmware", Global.sFWVersion, out url, out name);
            FirmwareUrl = url; NewFWName = name;
            isNewCloner = IsNewer(list, "Cloner", clonerVersion, out url, out name);
            ClonerUrl = url; NewClName = name;
            return true;
        }

        private static bool IsNewer(Dictionary<string, string> list, string item, string current, out string url, out string name)
        {
            Version latest, inUse;
            url = name = "";
            // Both the Version and the Url entries must be present, and the version must parse;
            // otherwise the item is not new.
            if (!list.TryGetValue(item + "Version", out string latestText) || !list.TryGetValue(item + "Url", out url)
                || !Version.TryParse(latestText, out latest))
                return false;
            name = Path.GetFileName(new Uri(url).LocalPath);
            // A current version that doesn't parse, such as an empty firmware version before the
            // config reply, counts as older. An equal version is not new.
            return !Version.TryParse(current, out inUse) || latest > inUse;
        }
    }
}
