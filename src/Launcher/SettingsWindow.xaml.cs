/*
 * Code-behind for a borderless settings dialog that keeps no settings itself. The caller passes in
 * the initial values and an async callback for each setting. Each checkbox click sends the new
 * state to its callback. The checkbox stays disabled while the callback runs and switches back if
 * the callback throws. The account button shows whatever name its callback returns, and the window
 * can be dragged with the left mouse button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;

namespace ObleLor.Launcher;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The caller supplies these callbacks and does the actual persisting or applying. The window
    /// only reports each change.
    /// </summary>
    private readonly Func<bool, Task> _applySeedingAsync;
    private readonly Func<bool, Task> _applyGraphicsModsAsync;
    private readonly Func<bool, Task> _applyMinimizeToTrayAsync;
    private readonly Func<Task<string>> _manageAccountsAsync;

    public SettingsWindow(
        bool seedingEnabled,
        Func<bool, Task> applySeedingAsync,
        bool graphicsModsEnabled,
        Func<bool, Task> applyGraphicsModsAsync,
        bool minimizeToTrayOnClose,
        Func<bool, Task> applyMinimizeToTrayAsync,
        string selectedAccount,
        Func<Task<string>> manageAccountsAsync)
    {
        // This must run first, because the named controls used below are created by it.
        InitializeComponent();
        _applySeedingAsync = applySeedingAsync;
        _applyGraphicsModsAsync = applyGraphicsModsAsync;
        _applyMinimizeToTrayAsync = applyMinimizeToTrayAsync;
        _manageAccountsAsync = manageAccountsAsync;
        // Setting IsChecked from code does not raise Click, so the initial values never call back
        // into the apply callbacks.
        SeedingCheckBox.IsChecked = seedingEnabled;
        GraphicsModsCheckBox.IsChecked = graphicsModsEnabled;
        MinimizeToTrayCheckBox.IsChecked = minimizeToTrayOnClose;
        SelectedAccountText.Text = selectedAccount;
    }

    private async void GraphicsModsCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // Click fires after the toggle, so IsChecked already holds the new state. A null
        // (indeterminate) state counts as false.
        var enabled = GraphicsModsCheckBox.IsChecked == true;
        // Disabling the checkbox blocks a second click while the first change is still being
        // applied.
        GraphicsModsCheckBox.IsEnabled = false;
        try
        {
            await _applyGraphicsModsAsync(enabled);
        }
        catch (Exception exception)
        {
            // Restores the state from before the click. For example, a failed attempt to enable
            // the option leaves the box unchecked.
            GraphicsModsCheckBox.IsChecked = !enabled;
            MessageBox.Show(exception.Message, "Не удалось изменить настройку", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            GraphicsModsCheckBox.IsEnabled = true;
        }
    }

    /// <summary>
    /// The label changes only after the callback completes, and it takes whatever string the
    /// callback returns.
    /// </summary>
    private async void AccountButton_Click(object sender, RoutedEventArgs e)
        => SelectedAccountText.Text = await _manageAccountsAsync();

    private async void SeedingCheckBox_Click(object sender, RoutedEventArgs e)
    {
        var enabled = SeedingCheckBox.IsChecked == true;
        SeedingCheckBox.IsEnabled = false;
        // This follows the same disable, revert-on-error and re-enable pattern as the graphics
        // mods checkbox.
        try { await _applySeedingAsync(enabled); }
        catch (Exception exception) { SeedingCheckBox.IsChecked = !enabled; MessageBox.Show(exception.Message, "Не удалось изменить настройку", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { SeedingCheckBox.IsEnabled = true; }
    }

    private async void MinimizeToTrayCheckBox_Click(object sender, RoutedEventArgs e)
    {
        var enabled = MinimizeToTrayCheckBox.IsChecked == true;
        MinimizeToTrayCheckBox.IsEnabled = false;
        try { await _applyMinimizeToTrayAsync(enabled); }
        catch (Exception exception) { MinimizeToTrayCheckBox.IsChecked = !enabled; MessageBox.Show(exception.Message, "Не удалось изменить настройку", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { MinimizeToTrayCheckBox.IsEnabled = true; }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button to be held down, so the call happens only while it is
        // pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
