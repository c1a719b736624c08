/*
 * Runs the launcher's main window. On load it reads the settings file and the account vault,
 * checks for a launcher self-update, then loads news and realm status at the same time and brings
 * the game client up to date. The one `_settings` object is shared by every handler and written
 * back through SaveSettings after each change. `_update` is set only while a client update runs:
 * it blocks a second update and lets closing the window cancel the current one. Play starts the
 * client for the selected account, closing can hide the window to a tray icon instead (with
 * `_exiting` marking a real exit), and on close the services and the tray icon are disposed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using ObleLor.Launcher.Models;
using ObleLor.Launcher.Services;
using Forms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace ObleLor.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Resolved against the launcher's own folder, so each install folder keeps its own settings
    /// file.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "ObleLor.settings.json");
    /// <summary>
    /// Web defaults write camelCase names and read them back case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly LauncherApiClient _api = new();
    private readonly TorrentUpdateService _torrent;
    private readonly LauncherSelfUpdateService _selfUpdate;
    private readonly ClientAutoLoginService _autoLogin = new();
    private readonly AccountVaultService _vaultService = new();
    private LauncherSettings _settings = new();
    private AccountVault _vault = new();
    /// <summary>
    /// Non-null only while UpdateClientAsync runs. It guards against a second update and is the
    /// handle that Window_Closing cancels.
    /// </summary>
    private CancellationTokenSource? _update;
    private Forms.NotifyIcon? _trayIcon;
    /// <summary>
    /// Set just before a real shutdown, so that Window_Closing lets the window close instead of
    /// hiding it to the tray.
    /// </summary>
    private bool _exiting;

    public MainWindow()
    {
        InitializeComponent();
        // Both services share one API client, and with it one HttpClient.
        _torrent = new TorrentUpdateService(_api);
        _selfUpdate = new LauncherSelfUpdateService(_api);
        VersionText.Text = "v" + LauncherSelfUpdateService.DisplayVersion;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // A missing file gives default settings. A file that holds JSON null also falls back to
        // the defaults through the ?? operator.
        _settings = File.Exists(SettingsPath)
            ? JsonSerializer.Deserialize<LauncherSettings>(await File.ReadAllTextAsync(SettingsPath), JsonOptions) ?? new LauncherSettings()
            : new LauncherSettings();
        try
        {
            _vault = await _vaultService.LoadAsync();
        }
        catch (Exception ex)
        {
            // The launcher goes on with an empty vault; saving one overwrites the damaged file.
            MessageBox.Show(ex.Message, "Не удалось загрузить аккаунты", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // A prepared self-update ends this launcher: the updater waits for it to exit.
        if (await TryStartSelfUpdateAsync())
            return;
        // Each loader catches its own errors, so a failure in either one still lets the client
        // update below run.
        await Task.WhenAll(LoadNewsAsync(), LoadRealmStatusAsync());
        // The start-up pass only compares releases. A full rehash runs only from the Check button.
        await UpdateClientAsync(fullVerify: false);
    }

    private async Task<bool> TryStartSelfUpdateAsync()
    {
        StatusText.Text = "Проверка обновлений лаунчера...";
        try
        {
            // Progress<T> captures the window's synchronization context here, so the lambda runs
            // on the UI thread and may touch the controls.
            var update = await _selfUpdate.PrepareUpdateAsync(_settings.LauncherUpdateUrl,
                new Progress<LauncherUpdateProgress>(progress =>
                {
                    StatusText.Text = "Загрузка обновления лаунчера...";
                    UpdateProgressBar.Value = progress.Percent;
                }),
                CancellationToken.None);
            // A null result lets start-up go on to news, realm status and the client update.
            if (update is null)
                return false;
            LauncherSelfUpdateService.StartUpdater(update);
            // Set before Shutdown so that Window_Closing does not turn this close into a hide to
            // the tray.
            _exiting = true;
            System.Windows.Application.Current.Shutdown();
            return true;
        }
        catch (Exception ex)
        {
            // A failed check never keeps the player from the game.
            StatusText.Text = "Не удалось проверить обновления лаунчера: " + ex.Message;
            return false;
        }
    }

    private async Task LoadNewsAsync()
    {
        try
        {
            var news = await _api.GetNewsAsync(_settings.NewsUrl, CancellationToken.None);
            NewsList.ItemsSource = news?.Items;
            // The pattern is false for a null response, a null list and an empty list alike, so
            // all three show the same note.
            NewsStatusText.Text = news is { Items.Count: > 0 } ? "" : "Новостей пока нет.";
        }
        catch (Exception)
        {
            NewsList.ItemsSource = null;
            NewsStatusText.Text = "Не удалось загрузить новости.";
        }
    }

    private async Task LoadRealmStatusAsync()
    {
        try
        {
            var status = await _api.GetRealmStatusAsync(_settings.RealmStatusUrl, CancellationToken.None);
            RealmList.ItemsSource = status?.Realms;
            RealmStatusText.Text = status is { Realms.Count: > 0 } ? "" : "Нет данных о мирах.";
            // The weekly figure shows whenever a response arrived, even one with no realms.
            WeeklyText.Text = status is null ? "" : $"За неделю: {status.Weekly}";
        }
        catch (Exception)
        {
            RealmList.ItemsSource = null;
            RealmStatusText.Text = "Не удалось загрузить состояние миров.";
            WeeklyText.Text = "";
        }
    }

    /// <summary>
    /// Installs or updates the client when the signed release differs from the installed one or an
    /// earlier install did not finish; fullVerify («Проверить») rehashes and repairs it in any case.
    /// </summary>
    private async Task UpdateClientAsync(bool fullVerify)
    {
        // A call made while an update runs returns at once, without a message.
        if (_update is not null)
            return;
        // With no game folder yet, the user is asked for one. Cancelling returns before the token
        // or the buttons change, so nothing needs undoing.
        if (string.IsNullOrWhiteSpace(_settings.GamePath))
        {
            using var dialog = new Forms.FolderBrowserDialog { Description = "Выберите папку для установки игры", UseDescriptionForTitle = true };
            if (dialog.ShowDialog() != Forms.DialogResult.OK)
            {
                StatusText.Text = "Папка игры не выбрана.";
                return;
            }
            _settings.GamePath = dialog.SelectedPath;
            // Saved at once, so the chosen folder is kept even if the update below fails.
            SaveSettings();
        }

        _update = new CancellationTokenSource();
        SetUpdating(true);
        try
        {
            StatusText.Text = "Получение конфигурации клиента...";
            var release = await _torrent.LoadReleaseAsync(_settings.ReleaseUrl, _update.Token);
            // When the server's ReleaseId equals the installed one, no install is pending and no
            // full check was asked for, nothing is downloaded and the status goes straight to
            // ready.
            if (fullVerify || release.ReleaseId != _settings.InstalledReleaseId || _settings.InstallationPending)
            {
                // Saved before the download, so an interrupted install is resumed at the next start.
                _settings.InstallationPending = true;
                SaveSettings();
                await _torrent.UpdateAsync(_settings.GamePath, release, fullVerify, _settings.SeedingEnabled,
                    new Progress<UpdateProgress>(ShowProgress), _update.Token);
                // These lines run only after UpdateAsync returns without throwing. A failure or a
                // cancel leaves InstallationPending true, so the next start retries.
                _settings.InstalledReleaseId = release.ReleaseId;
                _settings.InstalledReleasePublishedAt = release.PublishedAt;
                _settings.InstallationPending = false;
                SaveSettings();
            }
            StatusText.Text = "Клиент готов к игре";
            UpdateProgressBar.Value = 100;
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Обновление отменено.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Ошибка обновления клиента: " + ex.Message;
        }
        finally
        {
            // In finally, so every exit path, cancel included, frees the guard and enables the
            // buttons again.
            _update.Dispose();
            _update = null;
            SetUpdating(false);
        }
    }

    private void ShowProgress(UpdateProgress progress)
    {
        // The speed shows only while bytes are flowing. The division turns bytes into mebibytes:
        // for example, 5242880 B/s shows as 5.0 МБ/с.
        StatusText.Text = progress.BytesPerSecond > 0
            ? $"{progress.Stage} {progress.Percent:0}% · {progress.BytesPerSecond / 1048576:0.0} МБ/с · пиров: {progress.Peers}"
            : $"{progress.Stage} {progress.Percent:0}%";
        UpdateProgressBar.Value = progress.Percent;
    }

    private void SetUpdating(bool updating)
    {
        // Play and Check are both disabled while an update writes files, so neither can run until
        // it ends.
        PlayButton.IsEnabled = !updating;
        CheckButton.IsEnabled = !updating;
    }

    /// <summary>
    /// Writes synchronously on the calling thread. Every handler that changes _settings calls this
    /// at once.
    /// </summary>
    private void SaveSettings() => File.WriteAllText(SettingsPath, JsonSerializer.Serialize(_settings, JsonOptions));

    private async void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        // With no account chosen yet, the account manager opens first; closing it empty cancels.
        if (_vault.SelectedAccount is null)
            OpenAccountManager(this);
        // Read again after the manager closes, because the manager may have chosen an account. The
        // pattern also binds account for the rest of the method.
        if (_vault.SelectedAccount is not LauncherAccount account)
            return;

        try
        {
            // Called before every launch with the saved realmlist value and the game folder.
            TorrentUpdateService.WriteRealmlist(_settings.GamePath, _settings.Realmlist);
            var info = await _autoLogin.CreateStartInfoAsync(_settings.GamePath, account, _settings.Realmlist);
            // Process.Start does not wait, so the launcher stays open while the game runs.
            Process.Start(info);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Не удалось запустить игру", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void CheckButton_Click(object sender, RoutedEventArgs e) => await UpdateClientAsync(fullVerify: true);

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Declared before it is assigned, so that the account callback below can name the settings
        // window as the manager's owner.
        SettingsWindow? settingsWindow = null;
        settingsWindow = new SettingsWindow(
            _settings.SeedingEnabled,
            async enabled =>
            {
                // Applied first, so a failure leaves the saved setting as it was.
                await _torrent.SetSeedingEnabledAsync(enabled);
                _settings.SeedingEnabled = enabled;
                SaveSettings();
            },
            _settings.GraphicsModsEnabled,
            enabled =>
            {
                _settings.GraphicsModsEnabled = enabled;
                SaveSettings();
                return Task.CompletedTask;
            },
            _settings.MinimizeToTrayOnClose,
            enabled =>
            {
                _settings.MinimizeToTrayOnClose = enabled;
                SaveSettings();
                return Task.CompletedTask;
            },
            _vault.SelectedAccount?.DisplayName ?? "",
            () =>
            {
                // The manager is owned by the settings dialog. The name returned once it closes
                // reflects any change of account.
                OpenAccountManager(settingsWindow!);
                return Task.FromResult(_vault.SelectedAccount?.DisplayName ?? "");
            })
        { Owner = this };
        settingsWindow.ShowDialog();
    }

    /// <summary>
    /// ShowDialog is modal: it returns only after the manager closes, which is why callers read
    /// _vault.SelectedAccount straight afterwards.
    /// </summary>
    private void OpenAccountManager(Window owner) =>
        new AccountManagerWindow(_vault, _vaultService) { Owner = owner }.ShowDialog();

    private void WebsiteButton_Click(object sender, RoutedEventArgs e) => OpenLink(_settings.WebsiteUrl);

    private void NewsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The item under the pointer is read from its data context, so a click opens it even when
        // it is already selected.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is LauncherNewsItem { Url.Length: > 0 } item)
            OpenLink(item.Url);
    }

    private static void OpenLink(string url)
    {
        // UseShellExecute hands the URL to the system's default handler. A URL that cannot be
        // opened is reported in a message box instead of throwing.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Не удалось открыть ссылку", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // The tray applies only to a user's close. After Exit in the tray menu or a self-update,
        // _exiting lets the window really close.
        if (!_exiting && _settings.MinimizeToTrayOnClose)
        {
            // The window only hides, so downloads and seeding go on from the tray.
            e.Cancel = true;
            Hide();
            ShowTrayIcon();
            return;
        }
        // Cancels a running update, which UpdateClientAsync then reports as cancelled and cleans
        // up in its finally block.
        _update?.Cancel();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Stopped on the thread pool: the engine's stop must not wait for the closing dispatcher.
        Task.Run(async () => await _torrent.DisposeAsync()).Wait(TimeSpan.FromSeconds(15));
        // Disposed after the torrent service, which downloads through the API client's HttpClient.
        _selfUpdate.Dispose();
        _api.Dispose();
        _trayIcon?.Dispose();
    }

    private void ShowTrayIcon()
    {
        if (_trayIcon is null)
        {
            // Created on the first hide and reused on later ones.
            _trayIcon = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "ObleLor Launcher" };
            _trayIcon.DoubleClick += (_, _) =>
            {
                // The icon is hidden once the window is back, so only one of the two shows at a
                // time.
                _trayIcon.Visible = false;
                Show();
                WindowState = WindowState.Normal;
                Activate();
            };
            _trayIcon.ContextMenuStrip = new Forms.ContextMenuStrip();
            _trayIcon.ContextMenuStrip.Items.Add("Выход", null, (_, _) =>
            {
                // Set before Close, so Window_Closing lets this close through instead of hiding
                // the window again.
                _exiting = true;
                Close();
            });
        }
        _trayIcon.Visible = true;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the check. The check lets the
        // window be dragged from any free area of it.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
