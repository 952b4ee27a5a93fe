using System.Windows.Controls;

namespace VALVABEX.Interface
{
    // A TextBox that keeps its last line in view as text is added.
    public class AutoscrollTextBox : TextBox
    {
        public void AddText(string text)
        {
            AppendText(text);
            ScrollToEnd();
        }
    }
}
