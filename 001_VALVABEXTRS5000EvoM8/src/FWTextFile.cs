using System.IO;

namespace VALVABEX.TRS5000EvoM8
{
    // The language text file for one language and firmware version, kept in ProgramDataPath
    // as Text_<firmware version>_<language code>.bin.
    public class FWTextFile : FWFile
    {
        public void SetFile(string langCode, string fwVersion)
        {
            FWFilePath = Path.Combine(ProgramDataPath, "Text_" + fwVersion + "_" + langCode + ".bin");
        }
    }
}
