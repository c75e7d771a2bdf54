/*
 * Drives the launcher's main window. On first activation it asks for a game folder if no settings
 * file existed, runs one update check, and then starts a loop that repeats the check on the
 * configured interval. Every check, verify or reinstall goes through UpdateEngine. The engine's
 * progress events are marshalled onto the UI thread and drawn into the status, progress and server
 * indicators. All run paths share the _activeUpdates set and the _closing flag, so only one engine
 * run is awaited at a time and no control is touched once ShutdownAsync has cancelled the shared
 * token.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Interop;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace BeldeTo.Launcher;

public sealed partial class MainWindow : Window
{
	/// <summary>
	/// Owned by this window and disposed at the end of ShutdownAsync.
	/// </summary>
	private readonly SingleInstanceGuard _guard;
	private readonly SettingsStore _settingsStore = new();
	/// <summary>
	/// This one client serves every engine that CreateEngine builds. The 30-minute timeout bounds a
	/// whole request, so long downloads fit, while opening a connection gives up after 15 seconds.
	/// </summary>
	private readonly HttpClient _http = new(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All, ConnectTimeout = TimeSpan.FromSeconds(15), PooledConnectionLifetime = TimeSpan.FromMinutes(5) }) { Timeout = TimeSpan.FromMinutes(30) };
	/// <summary>
	/// Cancelled once, by ShutdownAsync; its token reaches every engine run, the monitor loop and
	/// the wait on the game process.
	/// </summary>
	private readonly CancellationTokenSource _lifetime = new();
	/// <summary>
	/// Holds the engine task being awaited; a non-empty set blocks new runs, and ShutdownAsync
	/// waits on whatever is left.
	/// </summary>
	private readonly HashSet<Task> _activeUpdates = [];
	private bool _closing;
	private LauncherSettings _settings;
	private UpdateEngine _engine;
	/// <summary>
	/// Taken from the last run's result; while true, Play stays disabled.
	/// </summary>
	private bool _updatePending;
	private bool _hasChosenInstallFolder;
	private SettingsWindow? _settingsWindow;
	private bool _started;

	public MainWindow(SingleInstanceGuard guard)
	{
		_guard = guard;
		// The folder counts as chosen only when a settings file already exists on disk; otherwise
		// the first activation prompts for one.
		_hasChosenInstallFolder = File.Exists(AppPaths.SettingsFile);
		_settings = _settingsStore.Load();
		_engine = CreateEngine();

		InitializeComponent();
		var version = typeof(MainWindow).Assembly.GetName().Version;
		// A missing assembly version falls back to 1.0 in the label.
		LauncherVersionText.Text = $"launcher {version?.Major ?? 1}.{version?.Minor ?? 0}";
		Title = "BeldeTo Launcher";
		AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "ALNERIA.ico"));
		AppWindow.Resize(new Windows.Graphics.SizeInt32(940, 620));
		CenterOnScreen();
		if (AppWindow.Presenter is OverlappedPresenter presenter)
		{
			presenter.IsMaximizable = false;
			presenter.IsResizable = true;
		}

		InstallPathText.Text = _hasChosenInstallFolder ? _settings.GamePath : "Choose an install folder to begin";
		Activated += MainWindow_Activated;
	}

	private void CenterOnScreen()
	{
		var displayArea = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
		if (displayArea is null)
		{
			return;
		}

		var workArea = displayArea.WorkArea;
		var size = AppWindow.Size;
		// The offset is clamped at zero, so a window wider than the work area is pinned to its
		// left edge; a 1920-wide area and a 940-wide window give x = X + 490.
		var x = workArea.X + Math.Max(0, (workArea.Width - size.Width) / 2);
		var y = workArea.Y + Math.Max(0, (workArea.Height - size.Height) / 2);
		AppWindow.Move(new Windows.Graphics.PointInt32(x, y));
	}

	private async void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
	{
		// Activated fires on every focus change, so this flag keeps the startup sequence to the
		// first activation.
		if (_started)
		{
			return;
		}

		_started = true;
		if (!_hasChosenInstallFolder)
		{
			StatusText.Text = "Choose the game folder that contains client.exe";
			VerifyButton.IsEnabled = false;
			if (!await PickInstallFolderAsync())
			{
				// The monitor still starts, so a folder chosen later from Settings is checked too.
				_ = MonitorForUpdatesAsync(_lifetime.Token);
				return;
			}
		}

		await RunUpdateAsync(false);
		// If shutdown began during the first run, the monitor is never started.
		if (!_closing)
		{
			_ = MonitorForUpdatesAsync(_lifetime.Token);
		}
	}

	private UpdateEngine CreateEngine()
	{
		// The engine captures the current settings object, which is why PickInstallFolderAsync
		// builds a new one after GamePath changes.
		var engine = new UpdateEngine(_http, _settings);
		engine.ProgressChanged += (_, progress) =>
		{
			// Closing is checked before queueing and again on the UI thread, since shutdown can
			// begin between the two.
			if (!_closing)
			{
				DispatcherQueue.TryEnqueue(() =>
				{
					if (!_closing)
					{
						Render(progress);
					}
				});
			}
		};
		return engine;
	}

	private async Task RunUpdateAsync(bool verify)
	{
		// A run already in flight (check, verify or reinstall) is not joined by a second one.
		if (_closing || _activeUpdates.Count > 0)
		{
			return;
		}

		SetBusy(true);
		var task = _engine.CheckAndUpdateAsync(verify, _lifetime.Token);
		// The task is registered before it is awaited so ShutdownAsync can wait on it after
		// cancelling.
		_activeUpdates.Add(task);
		UpdateResult result;
		// Only cancellation that comes from shutdown ends quietly; any other exception reaches the
		// caller.
		try
		{
			result = await task;
		}
		catch (OperationCanceledException) when (_closing)
		{
			return;
		}
		finally
		{
			_activeUpdates.Remove(task);
		}

		if (_closing)
		{
			return;
		}

		_updatePending = result.UpdatePending;
		SetBusy(false);
		// Play needs a successful run, an installed game and no pending update.
		PlayButton.IsEnabled = result.Success && _engine.IsInstalled && !_updatePending;
		// A failed check on an installed game overrides the line above and still allows play.
		if (!result.Success && _engine.IsInstalled)
		{
			StatusText.Text = "Background update check failed. You can still play.";
			PlayButton.IsEnabled = true;
		}
	}

	private async Task MonitorForUpdatesAsync(CancellationToken cancellationToken)
	{
		try
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				// The interval is floored at two minutes and 0 to 89 seconds of jitter are added;
				// a setting of 1 waits 2 minutes plus jitter, a setting of 10 waits 10 minutes
				// plus jitter.
				var jitterSeconds = Random.Shared.Next(0, 90);
				await Task.Delay(TimeSpan.FromMinutes(Math.Max(2, _settings.CheckIntervalMinutes)) + TimeSpan.FromSeconds(jitterSeconds), cancellationToken);
				// Runs on the UI thread because RunUpdateAsync updates controls and the
				// non-thread-safe _activeUpdates set. Nothing is checked until a folder is chosen.
				if (_hasChosenInstallFolder)
				{
					await DispatcherQueue.EnqueueAsync(async () => await RunUpdateAsync(false));
				}
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
	}

	private async void Play_Click(object sender, RoutedEventArgs e)
	{
		var executable = Path.Combine(_settings.GamePath, "ClassicUO", "ClassicUO.exe");
		if (!File.Exists(executable))
		{
			await ShowMessageAsync("Game client not found", LauncherStrings.ClientMissing);
			return;
		}

		try
		{
			// The client's settings file is pointed at the current game folder before each launch.
			UpdateClassicUOPath();
			var startInfo = new ProcessStartInfo(executable)
			{
				WorkingDirectory = Path.GetDirectoryName(executable)!,
				UseShellExecute = true
			};
			// A null from Process.Start becomes an exception so it reaches the error dialog below.
			using (var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Windows did not start ClassicUO."))
			{
				PlayButton.IsEnabled = false;
				StatusText.Text = "Adventurer is exploring BeldeTo";
				// Waiting on the lifetime token lets closing the launcher end this wait, and that
				// cancellation is swallowed below.
				await process.WaitForExitAsync(_lifetime.Token);
			}

			// Once the game exits, an update check runs again.
			await RunUpdateAsync(false);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception exception)
		{
			AppLog.Error("Could not start ClassicUO", exception);
			await ShowMessageAsync("Could not open the game", exception.Message);
			PlayButton.IsEnabled = _engine.IsInstalled;
		}
	}

	private async void Verify_Click(object sender, RoutedEventArgs e)
	{
		// Verify needs a folder; if the picker is cancelled, the picker has already reset the UI.
		if (!_hasChosenInstallFolder && !await PickInstallFolderAsync())
		{
			return;
		}

		await RunUpdateAsync(true);
	}

	private void Settings_Click(object sender, RoutedEventArgs e)
	{
		// Only one settings window exists at a time; a second click focuses it.
		if (_settingsWindow is not null)
		{
			_settingsWindow.Activate();
			return;
		}

		// The callbacks pick a folder and then check, verify, or reinstall; picked tells the
		// settings window whether a folder was chosen.
		_settingsWindow = new SettingsWindow(_settings, async () =>
		{
			var picked = await PickInstallFolderAsync();
			if (picked)
			{
				await RunUpdateAsync(false);
			}

			return picked;
		}, () => RunUpdateAsync(true), () => RunReinstallAsync());
		// Clearing the reference on close lets the next click build a fresh window.
		_settingsWindow.Closed += (_, _) => _settingsWindow = null;
		_settingsWindow.Activate();
	}

	private async Task RunReinstallAsync()
	{
		// This shares the RunUpdateAsync guard, so a reinstall never overlaps a check or verify.
		if (_closing || _activeUpdates.Count > 0)
		{
			return;
		}

		SetBusy(true);
		var task = _engine.ReinstallAsync(_lifetime.Token);
		_activeUpdates.Add(task);
		UpdateResult result;
		try
		{
			result = await task;
		}
		catch (OperationCanceledException) when (_closing)
		{
			return;
		}
		finally
		{
			_activeUpdates.Remove(task);
		}
		if (_closing)
		{
			return;
		}

		_updatePending = result.UpdatePending;
		SetBusy(false);
		// Unlike RunUpdateAsync, a failed reinstall leaves Play disabled.
		PlayButton.IsEnabled = result.Success && _engine.IsInstalled && !_updatePending;
	}

	private async Task<bool> PickInstallFolderAsync()
	{
		var picker = new Windows.Storage.Pickers.FolderPicker
		{
			SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder,
			FileTypeFilter = { "*" }
		};
		// In a desktop WinUI app the picker must be tied to the window handle before it can be
		// shown.
		InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
		var folder = await picker.PickSingleFolderAsync();
		// Cancelling resets the window to its waiting state and disables both buttons.
		if (folder is null)
		{
			StatusText.Text = "BeldeTo is waiting for an install folder";
			InstallPathText.Text = "Choose an install folder to begin";
			VerifyButton.IsEnabled = false;
			PlayButton.IsEnabled = false;
			return false;
		}

		_settings.GamePath = folder.Path;
		_settingsStore.Save(_settings);
		_hasChosenInstallFolder = true;
		// A new engine is built so later runs see the changed GamePath.
		_engine = CreateEngine();
		InstallPathText.Text = _settings.GamePath;
		VerifyButton.IsEnabled = true;
		return true;
	}

	private void Render(UpdateProgress progress)
	{
		StatusText.Text = progress.Message;
		UpdateProgress.Value = progress.Percent;
		// Without a known total, this shows the percentage or Idle. Otherwise it shows downloaded,
		// total and speed; 1536 of 1048576 bytes reads 1.5 KB / 1.0 MB.
		DetailText.Text = progress.TotalBytes <= 0
			? progress.Percent > 0 ? $"{progress.Percent.ToString("0", CultureInfo.CurrentCulture)}% complete" : "Idle"
			: $"{FormatBytes(progress.DownloadedBytes)} / {FormatBytes(progress.TotalBytes)} - {FormatBytes((long)progress.BytesPerSecond)}/s";
		ServerDot.Fill = progress.State == LauncherState.ServiceUnavailable ? new SolidColorBrush(Colors.IndianRed) : new SolidColorBrush(Colors.MediumSeaGreen);
		ServerStatusText.Text = progress.State == LauncherState.ServiceUnavailable ? "Server check unavailable" : "Server online";
	}

	private void SetBusy(bool busy)
	{
		VerifyButton.IsEnabled = !busy;
		if (busy)
		{
			PlayButton.IsEnabled = false;
		}
	}

	private void UpdateClassicUOPath()
	{
		var filePath = Path.Combine(_settings.GamePath, "ClassicUO", "settings.json");
		if (!File.Exists(filePath))
		{
			return;
		}

		try
		{
			var json = JsonNode.Parse(File.ReadAllText(filePath))?.AsObject();
			if (json is null)
			{
				return;
			}

			json["ultimaonlinedirectory"] = _settings.GamePath;
			// Writing to a side file and then moving it over the original keeps a failed write
			// from leaving a half-written settings file.
			var temporaryPath = filePath + ".updating";
			File.WriteAllText(temporaryPath, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
			File.Move(temporaryPath, filePath, true);
		}
		catch (Exception exception)
		{
			// Failures are only logged, so the game still launches with the old settings.
			AppLog.Error("Could not update ClassicUO settings", exception);
		}
	}

	private async Task ShowMessageAsync(string title, string message)
	{
		var dialog = new ContentDialog
		{
			Title = title,
			Content = message,
			CloseButtonText = "OK",
			XamlRoot = Content.XamlRoot
		};
		await dialog.ShowAsync();
	}

	private static string FormatBytes(long bytes)
	{
		string[] suffixes = ["B", "KB", "MB", "GB"];
		double value = Math.Max(0, bytes);
		var suffix = 0;
		// Divides by 1024 until the value is below 1024 or the suffix reaches GB; 5368709120 bytes
		// gives 5.0 GB, larger values stay in GB, and negative input shows 0.0 B.
		while (value >= 1024 && suffix < suffixes.Length - 1)
		{
			value /= 1024;
			suffix++;
		}

		return $"{value.ToString("0.0", CultureInfo.CurrentCulture)} {suffixes[suffix]}";
	}

	private void Website_Click(object sender, RoutedEventArgs e)
	{
		OpenUrl("https://www.game-site.example/");
	}

	private void Discord_Click(object sender, RoutedEventArgs e)
	{
		OpenUrl("https://discord.gg/INVITE_CODE");
	}

	private void Wiki_Click(object sender, RoutedEventArgs e)
	{
		OpenUrl("https://wiki.game-site.example/");
	}

	private static void OpenUrl(string url)
	{
		// Shell execution hands the address to the system's default handler.
		Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
	}

	public async Task ShutdownAsync()
	{
		// Repeated calls return at once.
		if (_closing)
		{
			return;
		}

		_closing = true;
		_lifetime.Cancel();
		try
		{
			// ToArray takes a snapshot, because finishing runs remove themselves from the set.
			await Task.WhenAll(_activeUpdates.ToArray());
		}
		catch (Exception exception)
		{
			AppLog.Error("Background work did not stop cleanly", exception);
		}
		finally
		{
			// Disposal waits until in-flight runs have ended, so none of them uses the client
			// after it is disposed.
			_http.Dispose();
			_guard.Dispose();
			_lifetime.Dispose();
		}
	}
}
