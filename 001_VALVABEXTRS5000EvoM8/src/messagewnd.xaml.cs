/*
 * Shows a message window that can close itself after a delay and, once it closes, open a single
 * follow-up window. The constructor sets the texts and, only for a positive delay, attaches and
 * starts the timer and stores the end texts. The timer tick closes the window, and unloading then
 * shows the follow-up.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace VALVABEX.TRS5000EvoM8
{
    /// <summary>
    /// Interaction logic for MessageWnd.xaml
    /// </summary>
    public partial class MessageWnd : Window
    {
        DispatcherTimer DelayTimer = new DispatcherTimer();
        int MsgDelay = -1;
        String sEndMessage = "";
        String sSubMessage = "";
        String sSubMessageEnd = "";
        bool DisplayEndMessage;


        public MessageWnd(String Message, String EndMessage, int Delay, String SubMessage, String SubMessageEnd)
        {
            InitializeComponent();

            lblMessage.Text = Message;
            lblSubMessage.Text = SubMessage;

            if (SubMessage.Length > 0)
                sSubMessage = SubMessage;

            // With Delay 0 or less, no Tick handler is attached, so the window stays open until
            // something else closes it and no follow-up is armed.
            if (Delay > 0)
            {
                DelayTimer.Tick += new EventHandler(DelayTimer_Tick);
                DelayTimer.Interval = new TimeSpan(0,0,Delay);
                DelayTimer.Start();

                if (EndMessage.Length > 0)
                {
                    DisplayEndMessage = true;
                    sEndMessage = EndMessage;
                }

                if (SubMessageEnd.Length > 0)
                    sSubMessageEnd = SubMessageEnd;

            }
        }

        private void DelayTimer_Tick(object sender, EventArgs e)
        {
            DelayTimer.Stop();
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DelayTimer.Start();
        }

        /// <summary>
        /// The follow-up gets an empty end message and an 8-second delay, so it closes itself
        /// without opening another window. The flag is cleared first so that this runs only once.
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if (DisplayEndMessage)
            {
                DisplayEndMessage = false;
                MessageWnd end = new MessageWnd(sEndMessage, "", 8, sSubMessageEnd, "");
                end.Show();
            }
        }
    }

}
