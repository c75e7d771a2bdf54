/*
 * Fixed-size settings window that shows the game folder and lets the user change it, verify files,
 * reinstall or open the folder in Explorer. The window does none of this work itself: the
 * constructor stores caller-supplied callbacks that each button invokes. A successful folder
 * change makes it reread the path from the shared settings object. Verify and reinstall run
 * through one helper that shows status text.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;

namespace BeldeTo.Launcher;

public sealed partial class SettingsWindow : Window
{
    private readonly LauncherSettings _settings;
    /// <summary>
    /// Returns true when the folder changed; the path is then reread from _settings, so this
    /// callback must update that object.
    /// </summary>
    private readonly Func<Task<bool>> _changeFolder;
    private readonly Func<Task> _verify;
    private readonly Func<Task> _reinstall;

    public SettingsWindow(
        LauncherSettings settings,
        Func<Task<bool>> changeFolder,
        Func<Task> verify,
        Func<Task> reinstall)
    {
        _settings = settings;
        _changeFolder = changeFolder;
        _verify = verify;
        _reinstall = reinstall;

        InitializeComponent();
        Title = "BeldeTo Settings";
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));
        AppWindow.Resize(new SizeInt32(620, 510));
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsMaximizable = false;
            presenter.IsResizable = false;
        }
        GamePathText.Text = _settings.GamePath;
    }

    private async void ChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        if (await _changeFolder())
        {
            GamePathText.Text = _settings.GamePath;
        }
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Verifying local files...", _verify);
    }

    private async void Reinstall_Click(object sender, RoutedEventArgs e)
    {
        // Enter selects Cancel, so a reinstall needs an explicit click on the primary button;
        // XamlRoot ties the dialog to this window.
        var dialog = new ContentDialog
        {
            Title = "Reinstall game?",
            Content = $"This removes the current game files and installs a fresh copy into:\n\n{_settings.GamePath}",
            PrimaryButtonText = "Reinstall",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Root.XamlRoot
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            await RunAsync("Reinstalling game files...", _reinstall);
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Creating the folder first lets Explorer open it before any install; an existing folder
        // is left unchanged.
        Directory.CreateDirectory(_settings.GamePath);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"\"{_settings.GamePath}\"",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Exceptions are caught and shown here, so they never escape the async void click handlers.
    /// </summary>
    private async Task RunAsync(string message, Func<Task> operation)
    {
        OperationText.Text = message;
        try
        {
            await operation();
            OperationText.Text = "Done";
        }
        catch (Exception ex)
        {
            OperationText.Text = ex.Message;
        }
    }
}
