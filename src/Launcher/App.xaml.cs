/*
 * Keeps the launcher to one instance per session with a named mutex, and in the background removes
 * leftover updater executables and temporary files. Updater executables that cannot be deleted are
 * retried, and the folder is removed once empty. Unhandled UI-thread exceptions are shown in a
 * message box and marked handled, so they do not end the process.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ObleLor.Launcher;

public partial class App : System.Windows.Application
{
    private Mutex? _singleInstance;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        // The first instance creates and owns the mutex and keeps it until OnExit; the Local\
        // prefix limits the name to the current session.
        _singleInstance = new Mutex(true, @"Local\ObleLor.Launcher", out var createdNew);
        if (!createdNew)
        {
            System.Windows.MessageBox.Show("Лаунчер ObleLor уже запущен.", "ObleLor Launcher", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Runs off the UI thread without being awaited, so startup does not wait for the cleanup.
        _ = Task.Run(CleanupUpdaterCacheAsync);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        System.Windows.MessageBox.Show(e.Exception.Message, "ObleLor Launcher", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        e.Handled = true;
    }

    private static async Task CleanupUpdaterCacheAsync()
    {
        var updaterDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObleLor",
            "Launcher",
            "Updater");
        if (!Directory.Exists(updaterDirectory))
            return;

        // Up to 60 passes with a 250 ms pause between them, which allows about 15 seconds for a
        // running updater to release its file.
        for (var attempt = 0; attempt < 60; attempt++)
        {
            var locked = false;
            foreach (var file in Directory.EnumerateFiles(updaterDirectory, "ObleLor.Updater-*.exe"))
            {
                try { File.Delete(file); }
                catch (IOException) { locked = true; }
                catch (UnauthorizedAccessException) { locked = true; }
            }

            // Temporary files are removed on a best-effort basis and do not count as locked, so
            // they never cause a retry.
            foreach (var temp in Directory.EnumerateFiles(updaterDirectory, "*.tmp"))
            {
                try { File.Delete(temp); } catch { }
            }

            if (!locked)
                break;
            await Task.Delay(250);
        }

        try
        {
            // Deletes the folder only when it is empty, and any error here is ignored.
            if (!Directory.EnumerateFileSystemEntries(updaterDirectory).Any())
                Directory.Delete(updaterDirectory);
        }
        catch { }
    }
}
