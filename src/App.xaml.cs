/*
 * Runs the login dialog first and opens the main window only when login succeeds, passing along
 * the role the dialog found. If the dialog is cancelled or the main window fails to build, an
 * error is shown where needed and the application shuts down explicitly.
 */
using System;
using System.Windows;

namespace ych
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var loginWindow = new LoginWindow();
            // Explicit shutdown stops the closing login dialog from ending the process before the
            // main window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            bool? result = loginWindow.ShowDialog();
            if (result == true)
            {
                try
                {
                    var mainWindow = new MainWindow(loginWindow.UserRole);
                    // From here on, closing the application's main window ends the program.
                    ShutdownMode = ShutdownMode.OnMainWindowClose;
                    mainWindow.Show();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка в MainWindow: " + ex.Message);
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    Shutdown();
                }
            }
            else
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Shutdown();
            }
        }
    }
}
