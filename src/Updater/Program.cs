using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace ObleLor.Updater;

/// <summary>
/// Replaces the launcher with its downloaded update once the launcher has exited, then starts it
/// again. Started by LauncherSelfUpdateService.StartUpdater with --pid, --source, --target and
/// --sha256.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 0; index + 1 < args.Length; index += 2)
            options[args[index]] = args[index + 1];
        if (!options.TryGetValue("--pid", out var pidText) || !int.TryParse(pidText, out var pid) ||
            !options.TryGetValue("--source", out var source) || !options.TryGetValue("--target", out var target) ||
            !options.TryGetValue("--sha256", out var sha256))
        {
            Console.Error.WriteLine("Использование: ObleLor.Updater --pid P --source S --target T --sha256 H");
            return 2;
        }

        // A pid that no longer exists throws ArgumentException: the launcher has already exited.
        try
        {
            using var launcher = Process.GetProcessById(pid);
            launcher.WaitForExit();
        }
        catch (ArgumentException) { }

        string actual;
        using (var stream = File.OpenRead(source))
        using (var hash = SHA256.Create())
            actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
        if (!actual.Equals(sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The launcher is left untouched when the update is not the one that was verified.
            Console.Error.WriteLine("Контрольный хэш обновления лаунчера не совпадает.");
            return 1;
        }

        // Up to 40 tries 250 ms apart, about 10 seconds, while the launcher's file is still locked.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                File.Copy(source, target, overwrite: true);
                break;
            }
            catch (Exception exception) when (attempt < 40 && exception is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(250);
            }
        }
        File.Delete(source);

        target = Path.GetFullPath(target);
        Process.Start(new ProcessStartInfo(target)
        {
            WorkingDirectory = Path.GetDirectoryName(target),
            UseShellExecute = false,
        });
        return 0;
    }
}
