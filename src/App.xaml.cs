using System.Windows;

namespace RENDANOR.LTT.DB.Tool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
