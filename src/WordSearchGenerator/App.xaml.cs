using System.Windows;

namespace WordSearchGenerator
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static string[] CommandLineArgs;

        /// <summary>
        /// Kept in a static field so code outside this handler can read the arguments after
        /// startup.
        /// </summary>
        private void OnApplicationStartup(object sender, StartupEventArgs e)
        {
            // Process command line args
            CommandLineArgs = e.Args;
        }
    }
}
