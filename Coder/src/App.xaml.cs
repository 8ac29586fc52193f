using System.Windows;
using Coder.Core.Ai;
using Coder.Views;

namespace Coder
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The policy comes first: it caps the AI assistant before any window reads it.
            AiSettings.LoadPolicy(e.Args);
            MainWindow = new MainWindow();
            MainWindow.Show();
        }
    }
}
