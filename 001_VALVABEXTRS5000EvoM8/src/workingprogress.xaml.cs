/*
 * Shows the given message in a window; nothing else is set from code.
 */
using System.Windows;
using System.Windows.Controls;

namespace VALVABEX.TRS5000EvoM8
{
    /// <summary>
    /// Interaction logic for workingprogress.xaml
    /// </summary>
    public partial class workingProgress : Window
    {
        public workingProgress(string Message)
        {
            InitializeComponent();
            // InitializeComponent must run first so that lblMessage exists.
            lblMessage.Text = Message;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
