using System.Collections.Generic;

namespace VALVABEX.TRS5000EvoM8
{
    public static partial class Global
    {
        // Languages offered for the text upload: display name -> language code.
        public static Dictionary<string, string> langVal = new Dictionary<string, string>
        {
            { "English", "EN" },
            { "Italiano", "IT" },
            { "Español", "ES" },
            { "Français", "FR" },
            { "Deutsch", "DE" },
        };

        // Device firmware version, learnt by the main window from the config reply.
        public static string sFWVersion = "";
    }
}
