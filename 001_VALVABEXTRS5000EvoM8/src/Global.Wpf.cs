/*
 * Loads the application's string resources into a window, so that window's code can look up its
 * texts by key.
 */
using System;
using System.Windows;

namespace VALVABEX.TRS5000EvoM8
{
    public static partial class Global
    {
        // Merges the application's string dictionary into the window's resources.
        public static void SetLanguageDictionary(Window wnd)
        {
            ResourceDictionary dict = new ResourceDictionary();
            // The relative pack path names the assembly TRS5000EvoM8 and resolves inside its
            // compiled resources.
            dict.Source = new Uri("/TRS5000EvoM8;component/Lang/StringResources.xaml", UriKind.Relative);
            wnd.Resources.MergedDictionaries.Add(dict);
        }
    }
}
