/*
 * Starts the WPF application: before the main window is created, it makes a Swift runtime folder
 * findable by putting its usr\bin at the front of the process PATH, unless swiftCore.dll is
 * already in the application folder.
 */
using System;
using System.Windows;
using System.IO;

namespace AssWin;

public partial class App : Application
{
    // verhindert den .NET-Runtime-Dialog, wenn swiftCore.dll fehlt: die Swift-Laufzeit
    // liegt in %LOCALAPPDATA%\Programs\Swift\Runtimes\… ; deren usr\bin wird vorn an PATH gehängt
    protected override void OnStartup(StartupEventArgs e)
    {
        // Any exception in the lookup, such as an unreadable folder, is swallowed, so startup
        // always continues to the window.
        try
        {
            string baseD = AppContext.BaseDirectory;
            // A bundled swiftCore.dll next to the executable leaves PATH untouched.
            if (!File.Exists(Path.Combine(baseD, "swiftCore.dll")))
            {
                string rtRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "Swift", "Runtimes");
                if (Directory.Exists(rtRoot))
                    foreach (string sub in Directory.GetDirectories(rtRoot))
                    {
                        string bin = Path.Combine(sub, "usr", "bin");
                        if (Directory.Exists(bin))
                        {
                            // Only this process's environment changes, and the new folder is
                            // searched before the existing entries.
                            Environment.SetEnvironmentVariable("PATH",
                                bin + ";" + Environment.GetEnvironmentVariable("PATH"));
                            // Only the first subfolder that has usr\bin is used, and
                            // GetDirectories gives no guaranteed order.
                            break;
                        }
                    }
            }
        }
        catch { }
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
