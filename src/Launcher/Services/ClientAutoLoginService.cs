/*
 * Builds the start info that launches the game client with login, password and an optional
 * realmlist as command-line arguments. Checks run in order: the credentials, the executable's
 * presence, its file version, the login module beside it, and two byte patterns that must each
 * occur exactly once in the executable. Any failed check throws before a start info is created.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ObleLor.Launcher.Services;

public sealed class ClientAutoLoginService
{
    private const string LoginModuleName = "Login.dll";
    private static readonly byte[] LoginModuleMarker = Encoding.ASCII.GetBytes("Login.dll\0");
    private static readonly byte[] ClientEntryPatch = [0xE9, 0xDB, 0xA4, 0x0D, 0x00, 0x90, 0x90, 0x90];

    public async Task<ProcessStartInfo> CreateStartInfoAsync(string gamePath, Models.LauncherAccount account, string realmlist)
    {
        ValidateCredentials(account);
        string executablePath = Path.Combine(gamePath, "Wow.exe");
        if (!File.Exists(executablePath)) throw new FileNotFoundException("Wow.exe не найден.", executablePath);

        string version = FileVersionInfo.GetVersionInfo(executablePath).FileVersion ?? "";
        // The file version may be written either with dots or with commas and spaces, and both
        // forms are accepted; a missing version becomes an empty string and fails.
        if (!version.StartsWith("3.3.5.12340", StringComparison.OrdinalIgnoreCase) &&
            !version.StartsWith("3, 3, 5, 12340", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Автовход поддерживает только WoW 3.3.5a build 12340. Найдена версия: " + version);
        }

        string loginModulePath = Path.Combine(gamePath, LoginModuleName);
        if (!File.Exists(loginModulePath)) throw new FileNotFoundException("В клиенте отсутствует модуль автовхода. Нажмите «Проверить», чтобы загрузить актуальные файлы.", loginModulePath);

        byte[] executable = await File.ReadAllBytesAsync(executablePath);
        // FindUnique returns -1 both for no match and for more than one, so either case rejects
        // the executable.
        if (FindUnique(executable, LoginModuleMarker) < 0 ||
            FindUnique(executable, ClientEntryPatch) < 0)
        {
            throw new InvalidDataException("Wow.exe не подготовлен для безопасного автовхода. Нажмите «Проверить», чтобы загрузить актуальный клиент.");
        }

        var info = new ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = gamePath,
            UseShellExecute = false
        };
        // ArgumentList passes each value as a separate argument, so spaces inside the password
        // stay inside it; the login is trimmed, but the password is passed exactly as typed.
        info.ArgumentList.Add("-login");
        info.ArgumentList.Add(account.Login.Trim());
        info.ArgumentList.Add("-password");
        info.ArgumentList.Add(account.Password);
        if (!string.IsNullOrWhiteSpace(realmlist))
        {
            info.ArgumentList.Add("-realmlist");
            info.ArgumentList.Add(realmlist.Trim());
        }

        return info;
    }

    /// <summary>
    /// Scans every offset and returns the first match only if no second one follows. For example,
    /// matches at 10 and 50 return -1 on reaching 50. A pattern longer than the source never enters
    /// the loop and gives -1.
    /// </summary>
    private static int FindUnique(byte[] source, byte[] pattern)
    {
        int match = -1;
        for (int index = 0; index <= source.Length - pattern.Length; index++)
        {
            if (!source.AsSpan(index, pattern.Length).SequenceEqual(pattern)) continue;
            if (match >= 0) return -1;
            match = index;
        }
        return match;
    }

    private static void ValidateCredentials(Models.LauncherAccount account)
    {
        // A login made only of whitespace is rejected, but the password is only checked for being
        // empty, so a password of spaces passes.
        if (string.IsNullOrWhiteSpace(account.Login) || string.IsNullOrEmpty(account.Password))
            throw new InvalidDataException("У выбранного аккаунта не заполнены логин или пароль.");

        if (account.Login.IndexOfAny(['\r', '\n']) >= 0 || account.Password.IndexOfAny(['\r', '\n']) >= 0)
            throw new InvalidDataException("Логин и пароль не должны содержать переносы строк.");
    }
}
