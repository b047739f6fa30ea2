using System.Windows;

namespace SwyftBrowser
{
    public partial class App : Application
    {
    }
}
