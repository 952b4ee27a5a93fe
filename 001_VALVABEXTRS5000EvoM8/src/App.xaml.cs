using System.Windows;

namespace TRS5000EvoM8
{
    public partial class App : Application
    {
    }
}
