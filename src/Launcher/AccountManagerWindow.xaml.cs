/*
 * Dialog for adding, editing, deleting and choosing launcher accounts held in an AccountVault that
 * the caller passes in and that this window changes in place. The list is bound straight to the
 * vault's account collection, and picking an entry copies its login and password into the two
 * input fields. Save, Select and Delete change the vault in memory first and then all go through
 * SaveVaultAsync, which persists the whole vault, refreshes the list and restores the chosen
 * selection. Select closes the window with DialogResult true, but only after that save succeeds.
 */
using ObleLor.Launcher.Models;
using ObleLor.Launcher.Services;
using System.Windows;

namespace ObleLor.Launcher;

public partial class AccountManagerWindow : Window
{
    private readonly AccountVault _vault;
    private readonly AccountVaultService _service;

    public AccountManagerWindow(AccountVault vault, AccountVaultService service)
    {
        InitializeComponent();
        _vault = vault;
        _service = service;
        // Binding to the vault's own collection means later Add and Remove calls change what the
        // list shows.
        AccountsList.ItemsSource = _vault.Accounts;
        // Falls back to the first account when the vault has no current selection; with an empty
        // vault the form opens blank, ready for a new entry.
        AccountsList.SelectedItem = _vault.SelectedAccount ?? _vault.Accounts.FirstOrDefault();
        if (AccountsList.SelectedItem is null)
            BeginNewAccount();
    }

    private void AccountsList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Also runs when the selection is cleared (as in BeginNewAccount), and in that case the
        // fields are left as they are.
        if (AccountsList.SelectedItem is not LauncherAccount account)
            return;
        LoginBox.Text = account.Login;
        PasswordBox.Password = account.Password;
    }

    private void NewButton_Click(object sender, RoutedEventArgs e)
    {
        BeginNewAccount();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, as after "Новый", saving creates a new account with an Id of its
        // own, so that selecting it does not select another.
        var account = AccountsList.SelectedItem as LauncherAccount ?? new LauncherAccount { Id = Guid.NewGuid().ToString("N") };
        if (!TryReadFields(account))
            return;

        // An edited existing account is already in the collection, so it is not added a second
        // time.
        if (!_vault.Accounts.Contains(account))
            _vault.Accounts.Add(account);
        // A saved account also becomes the vault's current one.
        _vault.SelectedAccountId = account.Id;
        _ = await SaveVaultAsync(account);
    }

    private async void SelectButton_Click(object sender, RoutedEventArgs e)
    {
        if (AccountsList.SelectedItem is not LauncherAccount account)
        {
            System.Windows.MessageBox.Show("Выберите аккаунт из списка.", "ObleLor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _vault.SelectedAccountId = account.Id;
        // On a failed save the window stays open, and the user has already seen the error.
        if (await SaveVaultAsync(account))
        {
            DialogResult = true;
            Close();
        }
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (AccountsList.SelectedItem is not LauncherAccount account)
            return;

        var confirm = System.Windows.MessageBox.Show(
            $"Удалить аккаунт «{account.DisplayName}»?",
            "ObleLor",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
            return;

        _vault.Accounts.Remove(account);
        // When the deleted account was the current one, the first remaining account takes its
        // place, or an empty Id when none remain.
        if (_vault.SelectedAccountId == account.Id)
            _vault.SelectedAccountId = _vault.Accounts.FirstOrDefault()?.Id ?? "";
        _ = await SaveVaultAsync(_vault.SelectedAccount);
        AccountsList.SelectedItem = _vault.SelectedAccount ?? _vault.Accounts.FirstOrDefault();
        if (AccountsList.SelectedItem is null)
            BeginNewAccount();
    }

    /// <summary>
    /// A double-click behaves like the Select button, including the save and the close.
    /// </summary>
    private void AccountsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (AccountsList.SelectedItem is not null)
            SelectButton_Click(sender, e);
    }

    /// <summary>
    /// Validates the form and copies it into the account only when every check passes, so a
    /// rejected save leaves the account unchanged.
    /// </summary>
    private bool TryReadFields(LauncherAccount account)
    {
        // Only the login is trimmed; the password is kept exactly as typed.
        var login = LoginBox.Text.Trim();
        var password = PasswordBox.Password;
        if (login.Length == 0 || password.Length == 0)
        {
            System.Windows.MessageBox.Show("Введите логин и пароль.", "ObleLor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // Carriage returns, line feeds and double quotes are rejected in both fields.
        if (login.IndexOfAny(['\r', '\n', '"']) >= 0 || password.IndexOfAny(['\r', '\n', '"']) >= 0)
        {
            System.Windows.MessageBox.Show("Логин и пароль не должны содержать кавычки или переносы строк.", "ObleLor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        account.Login = login;
        account.Password = password;
        return true;
    }

    /// <summary>
    /// Returns false and shows the exception message instead of throwing, so the async void
    /// handlers that call it never raise.
    /// </summary>
    private async Task<bool> SaveVaultAsync(LauncherAccount? selection)
    {
        try
        {
            await _service.SaveAsync(_vault);
            // Makes the list re-read its items so that edited logins show, then applies the
            // selection that was passed in.
            AccountsList.Items.Refresh();
            AccountsList.SelectedItem = selection;
            return true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Не удалось сохранить аккаунты", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private void BeginNewAccount()
    {
        AccountsList.SelectedItem = null;
        LoginBox.Clear();
        PasswordBox.Clear();
        LoginBox.Focus();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Lets the user drag the window from any point except a TextBox, where pressing should place
    /// the caret.
    /// </summary>
    private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed &&
            e.OriginalSource is not System.Windows.Controls.TextBox)
            DragMove();
    }
}
