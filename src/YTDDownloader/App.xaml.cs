using System.Windows;

namespace YTDDownloader
{
    public partial class App : Application
    {
    }
}
