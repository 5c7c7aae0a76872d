/*
 * Shows an update window that, once loaded, runs the whole update on a background thread and
 * reports status text and progress through the window's dispatcher. If an awm process is already
 * running, the update is skipped and awm.exe is started. Otherwise the installed file version is
 * read, the web service class downloads and unpacks an update into the launcher's own directory,
 * and awm.exe is started only when App.AutoStartAwm is set. Any exception ends in a prompt
 * offering to save the collected log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;

namespace zalnetec.awm.launcher
{
    /// <summary>
    /// Interaction logic for UpdateXUI.xaml
    /// </summary>
    public partial class UpdateXUI : Window
    {
        public UpdateXUI()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Formats the text with string.Format and sets the label through Dispatcher.Invoke, so the
        /// worker thread can call it; the call blocks until the UI thread has run it.
        /// </summary>
        private void DisplayMessage(string format, params object[] parameters)
        {
            this.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        lblMessage.Content = string.Format(format, parameters);
                    }
                    ),
                    System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// Steps the bar through 0, 10, ..., 90 and sleeps milliseconds/10 after each step, so 1000
        /// gives ten 100 ms pauses; it never sets 100 itself and blocks the calling thread.
        /// </summary>
        private void AnimateProgress(int milliseconds)
        {
            for (int progress = 0; progress < 100; progress += 10)
            {
                DisplayProgress(progress);
                Thread.Sleep(milliseconds / 10);
            }
        }

        /// <summary>
        /// Values outside the progress bar's Minimum..Maximum range are ignored rather than
        /// clamped.
        /// </summary>
        private void DisplayProgress(int percentage)
        {
            this.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        if (progressbar.Minimum <= percentage && progressbar.Maximum >= percentage)
                        {
                            progressbar.Value = percentage;
                        }
                    }
                    ),
                    System.Windows.Threading.DispatcherPriority.Render);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var thread = new Thread(() =>
            {
                var log = new StringBuilder("Starte awm launcher...");
                try
                {
                    string exeFilename = Assembly.GetExecutingAssembly().Location;
                    // The update target is the directory holding the launcher assembly, and
                    // awm.exe is expected in that same directory.
                    string updatePath = Path.GetDirectoryName(exeFilename);

                    string awmExe = Path.Combine(updatePath, "awm.exe");
                    // With any process named awm running, no update is attempted; after the
                    // message has been visible for two seconds, awm.exe is started anyway.
                    if (Process.GetProcessesByName("awm").Count() > 0)
                    {
                        DisplayMessage("Es läuft bereits eine Instanz von awm. Update nicht möglich...");
                        Thread.Sleep(2000);
                        Process.Start(awmExe);
                    }
                    else
                    {
                        // INVALID_VERSION stays in place when awm.exe is missing, and its string
                        // form is sent to the server as the current version on a first install.
                        var installedVersion = SoftwareVersion.INVALID_VERSION;
                        if (File.Exists(awmExe))
                        {
                            installedVersion = SoftwareVersion.FromString(FileVersionInfo.GetVersionInfo(awmExe).FileVersion);
                            DisplayMessage("Installierte Version ist {0}", installedVersion.ToString());
                            log.AppendLine("Installierte Version ist " + installedVersion.ToString());
                        }
                        else
                        {
                            DisplayMessage("awm wird zum ersten Mal installiert!");
                        }

                        DisplayProgress(50);
                        ZalnetecAdminWebService webService = new ZalnetecAdminWebService();

                        DisplayMessage("Prüfe via {0} auf Updates", webService.UpdateHost);

                        // An empty string means success; any other text is shown, logged and
                        // rethrown so it reaches the catch block below.
                        string updateError = webService.GetUpdate("awm-client", installedVersion, updatePath);
                        if (!string.IsNullOrEmpty(updateError))
                        {
                            DisplayMessage("Fehler: {0}", updateError);
                            DisplayProgress(100);
                            log.AppendLine(updateError);
                            throw new Exception(updateError);
                        }

                        DisplayProgress(100);

                        // In update-only mode the update still runs, but awm is not launched.
                        if (App.AutoStartAwm)
                        {
                            Process.Start(awmExe);
                        }
                    }
                    // Close and Shutdown touch WPF objects, so they are marshalled to the UI
                    // thread.
                    this.Dispatcher.Invoke(
                        new Action(() =>
                        {
                            Close();
                            if (Application.Current != null)
                            {
                                Application.Current.Shutdown();
                            }
                        }));
                }
                catch (Exception ex)
                {
                    log.AppendLine(ex.Message);
                    log.AppendLine(ex.StackTrace);
                    if (MessageBox.Show("Fehler beim Starten von awm. Wollen Sie die Logdatei sehen?", "Fehler", MessageBoxButton.YesNo, MessageBoxImage.Hand)==MessageBoxResult.Yes)
                    {
                        var logDialog = new Microsoft.Win32.SaveFileDialog();
                        logDialog.FileName = "awm-launcher.log";
                        logDialog.Filter = "log-Datei|*.log";
                        // ShowDialog returns a nullable bool, so only an explicit true writes the
                        // log, opens it with its associated program and shuts the application
                        // down.
                        if (logDialog.ShowDialog() == true)
                        {
                            File.WriteAllText(logDialog.FileName, log.ToString());
                            Process.Start(logDialog.FileName);
                            this.Dispatcher.Invoke(
                                new Action(() =>
                                {
                                    Application.Current.Shutdown();
                                }));
                        }
                    }
                }
            });
            // the SaveFileDialog shown on this thread needs STA
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
    }
}
