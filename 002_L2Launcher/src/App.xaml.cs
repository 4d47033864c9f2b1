using System.Windows;

namespace L2_Launcher
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // "/pro" abre la ventana Pro; sin argumentos, la ventana Free Trial
            Window ventana = e.Args.Length > 0 && e.Args[0] == "/pro" ? (Window)new ProWindow() : new MainWindow();
            ventana.Show();
        }
    }
}
