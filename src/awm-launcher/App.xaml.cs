/*
 * Records at startup whether the launcher should start awm after updating: yes by default, no when
 * the first command-line argument is exactly "update-only".
 */
using System.Windows;

namespace zalnetec.awm.launcher
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static bool AutoStartAwm { get; set; } 
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AutoStartAwm = true;
            if (e.Args.Length > 0 && e.Args[0] == "update-only")
            {
                AutoStartAwm = false;
            }
        }
    }
}
