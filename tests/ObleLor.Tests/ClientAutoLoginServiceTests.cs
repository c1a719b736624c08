using System.IO;
using ObleLor.Launcher.Models;
using ObleLor.Launcher.Services;

namespace ObleLor.Tests;

public class ClientAutoLoginServiceTests
{
    /// <summary>
    /// The spaces are deliberate: the login comes back trimmed to "player", while the password
    /// keeps its leading space.
    /// </summary>
    private static readonly LauncherAccount Account = new() { Id = "a", Login = " player ", Password = " secret" };

    /// <summary>
    /// A game folder with the Wow.exe stand-in and an empty Login.dll beside it.
    /// </summary>
    private static string GameFolder()
    {
        var game = Directory.CreateTempSubdirectory().FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Wow.exe"), Path.Combine(game, "Wow.exe"));
        File.WriteAllBytes(Path.Combine(game, "Login.dll"), []);
        return game;
    }

    [Fact]
    public async Task StartInfoLogsInToTheRealm()
    {
        var game = GameFolder();

        var info = await new ClientAutoLoginService().CreateStartInfoAsync(game, Account, " logon.test ");

        Assert.Equal(Path.Combine(game, "Wow.exe"), info.FileName);
        Assert.Equal(game, info.WorkingDirectory);
        // Login and realmlist are trimmed, and the password is passed untouched.
        Assert.Equal(["-login", "player", "-password", " secret", "-realmlist", "logon.test"], info.ArgumentList);
        // A realmlist of only whitespace leaves out both -realmlist and its value.
        Assert.DoesNotContain("-realmlist", (await new ClientAutoLoginService().CreateStartInfoAsync(game, Account, " ")).ArgumentList);
    }

    [Fact]
    public async Task UnfitAccountsAndClientsAreRefused()
    {
        var service = new ClientAutoLoginService();
        var game = GameFolder();
        // An empty password and a login containing a line break are each refused with
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            service.CreateStartInfoAsync(game, new LauncherAccount { Login = "player", Password = "" }, ""));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            service.CreateStartInfoAsync(game, new LauncherAccount { Login = "play\ner", Password = "secret" }, ""));

        var unpatched = GameFolder();
        var executable = File.ReadAllBytes(Path.Combine(unpatched, "Wow.exe"));
        var patch = executable.AsSpan().IndexOf(new byte[] { 0xE9, 0xDB, 0xA4, 0x0D, 0x00, 0x90, 0x90, 0x90 });
        executable.AsSpan(patch, 8).Clear();
        File.WriteAllBytes(Path.Combine(unpatched, "Wow.exe"), executable);
        // Once those eight bytes are zeroed, the service refuses the client.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.CreateStartInfoAsync(unpatched, Account, ""));

        // This is the folder that passed above, with only Login.dll removed, so the
        // FileNotFoundException can come from that file alone.
        File.Delete(Path.Combine(game, "Login.dll"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.CreateStartInfoAsync(game, Account, ""));
    }
}
