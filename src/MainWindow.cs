/*
 * Code-behind for the main window of a streaming client. It signs the user in against every server
 * the panel service returns, moves between the home, channel, movie and series views, and loads
 * each section's categories and media into the browser lists and card grid. Loaded sections are
 * cached per section until the next login. The last chosen category per section and the last live
 * channel are kept in a small JSON file, so a section reopens where it was left. Playback
 * callbacks from the player service are marshalled to the dispatcher and filtered by playback
 * generation. A background update check can download and launch an installer, then shut the app
 * down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using LibVLCSharp.Shared;
using MeltaLin.Models;
using MeltaLin.Services;
using MediaImage = System.Windows.Controls.Image;

namespace MeltaLin;

public partial class MainWindow : Window, IComponentConnector, IStyleConnector
{
	private const int CardsPerPage = 12;

	/// <summary>
	/// Per-user JSON file holding player UI state such as the last category per section and the
	/// last live stream id. The constructor reads it and SavePlayerUiState writes it.
	/// </summary>
	private static readonly string PlayerUiStatePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeltaLin", "player-ui-state.json");

	private readonly SettingsService _settingsService = new SettingsService();
	private readonly UserPreferencesService _userPreferencesService = new UserPreferencesService();
	private readonly PanelService _panelService = new PanelService();
	private readonly XtreamService _xtreamService = new XtreamService();
	private readonly WatchHistoryService _historyService = new WatchHistoryService();
	private readonly FavoritesService _favoritesService = new FavoritesService();
	private readonly UpdateService _updateService = new UpdateService();
	/// <summary>
	/// Created in the constructor rather than inline, because it needs the settings loaded there.
	/// </summary>
	private readonly PlayerService _player;
	private readonly System.Windows.Threading.DispatcherTimer _timer;
	private AppSettings _settings;
	private UserPreferences _userPreferences;
	private PlayerUiState _playerUiState;
	/// <summary>
	/// Tail of a chain of background file writes. Each save continues from the previous one so
	/// writes land in order, and Closing waits on it before exit.
	/// </summary>
	private Task _playerUiTask = Task.CompletedTask;
	private UserSession? _session;
	/// <summary>
	/// The first entry is the account typed at login. Any further entries are other saved logins
	/// that also authenticated against the same servers.
	/// </summary>
	private readonly List<LoginAccessProfile> _loginAccesses = new List<LoginAccessProfile>();
	private LoginAccessProfile? _currentLoginAccess;
	private readonly List<UserSession> _availableSessions = new List<UserSession>();
	private string _section = "home";
	private List<CategoryItem> _categories = new List<CategoryItem>();
	private List<MediaItem> _allMedia = new List<MediaItem>();
	private List<MediaItem> _filteredMedia = new List<MediaItem>();
	private readonly List<EpisodeItem> _seriesEpisodes = new List<EpisodeItem>();
	private MediaItem? _selectedMedia;
	private EpisodeItem? _selectedEpisode;
	/// <summary>
	/// Both caches are keyed by section name and cleared on every login. OpenSectionAsync uses them
	/// only when both hold the section. They store their own list copies, so the special categories
	/// inserted into _categories never end up in the cache.
	/// </summary>
	private readonly Dictionary<string, List<CategoryItem>> _sectionCategoriesCache = new Dictionary<string, List<CategoryItem>>();
	private readonly Dictionary<string, List<MediaItem>> _sectionMediaCache = new Dictionary<string, List<MediaItem>>();
	/// <summary>
	/// One-based page of the card grid. It is reset to 1 whenever the section, category or search
	/// text changes.
	/// </summary>
	private int _currentCardPage = 1;
	/// <summary>
	/// Incremented by every navigation that leaves playback: home, back to the browser, and opening
	/// a section.
	/// </summary>
	private int _playRequestNumber;
	private int _detailsRequestNumber;
	/// <summary>
	/// Category index restored when access to an adult category is refused.
	/// </summary>
	private int _lastAllowedCategoryIndex;
	private DateTime _lastProgressSave;
	private string? _lastUpdateNotificationVersion;
	private bool _syncingPasswordVisibility;
	private bool _passwordVisible;
	private bool _automaticUpdateRunning;
	private bool _catalogRefreshRunning;
	private bool _changingCategorySelection;
	private bool _suppressLiveAutoPlayOnSelection;
	private bool _startingVodPlayback;
	private bool _serverSwitchTransitionPending;
	private bool _switchingServer;
	private bool _updatingSlider;
	private bool _updatingVolume;
	private bool _returnToDetailsAfterFullscreen;
	private bool _returnToHomeAfterFullscreen;
	private bool _isPipMode;
	private bool _pipWasFullscreen;
	/// <summary>
	/// Window geometry and layout captured before picture-in-picture mode, so the previous
	/// appearance can be put back.
	/// </summary>
	private WindowStyle _pipOldWindowStyle;
	private WindowState _pipOldWindowState;
	private ResizeMode _pipOldResizeMode;
	private bool _pipOldTopmost;
	private double _pipOldLeft;
	private double _pipOldTop;
	private double _pipOldWidth;
	private double _pipOldHeight;
	private double _pipOldMinWidth;
	private double _pipOldMinHeight;
	private Thickness _pipOldBrowserMargin;
	private Thickness _pipOldBrowserContentMargin;
	private GridLength _pipOldAppTopRowHeight;
	private GridLength _pipOldBrowserHeaderRowHeight;

	public MainWindow()
	{
		// InitializeComponent must come first, because every following step touches named
		// controls.
		InitializeComponent();
		_settings = _settingsService.Load();
		_userPreferences = _userPreferencesService.Load();
		try
		{
			// A missing, unreadable or malformed state file falls back to a fresh PlayerUiState
			// instead of failing startup.
			_playerUiState = JsonSerializer.Deserialize<PlayerUiState>(System.IO.File.ReadAllText(PlayerUiStatePath)) ?? new PlayerUiState();
		}
		catch
		{
			_playerUiState = new PlayerUiState();
		}
		_player = new PlayerService(_settings);
		// Player events are marshalled onto the dispatcher. The generation check drops events from
		// a playback already replaced by a newer one. For example, a start event for generation 3
		// arriving after generation 4 began changes nothing on screen.
		_player.PlaybackStarted += generation => Dispatcher.BeginInvoke(new Action(() =>
		{
			if (generation == _player.CurrentPlaybackGeneration)
			{
				LoadingOverlay.Visibility = Visibility.Collapsed;
				HideVodTransitionCover();
				if (MainVideoView.MediaPlayer is not null) MainVideoView.Visibility = Visibility.Visible;
			}
		}));
		_player.PlaybackFailed += generation => Dispatcher.BeginInvoke(new Action(() =>
		{
			if (generation == _player.CurrentPlaybackGeneration)
			{
				HideVodTransitionCover();
				ShowIdle(Tr(_player.CurrentItem?.Type == MediaType.Live ? "ChannelUnavailable" : "ContentUnavailable"));
			}
		}));
		// The three timers run independently: a 500 ms general tick, a 50 ms fullscreen mouse poll
		// and a three-second fullscreen controls timer.
		_timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
		_timer.Tick += Timer_Tick;
		_timer.Start();
		_fullscreenMouseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
		_fullscreenMouseTimer.Tick += FullscreenMouseTimer_Tick;
		_fullscreenControlsTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
		_fullscreenControlsTimer.Tick += FullscreenControlsTimer_Tick;
		VolumeSlider.Value = _settings.DefaultVolume;
		ApplyLanguage();
		Loaded += MainWindow_Loaded;
		Closing += MainWindow_Closing;
	}

	/// <summary>
	/// When a last login is stored, its credentials fill the boxes and go through the same path as
	/// the Login button. The overlay is hidden in finally even if login throws. The update check
	/// runs after the login attempt either way.
	/// </summary>
	private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
	{
		(string Username, string Password)? lastLogin = _userPreferencesService.ReadLastLogin(_userPreferences);
		if (lastLogin.HasValue)
		{
			AutoLoginOverlay.Visibility = Visibility.Visible;
			UsernameBox.Text = lastLogin.Value.Username;
			PasswordBox.Password = lastLogin.Value.Password;
			try
			{
				await DoLoginAsync();
			}
			finally
			{
				AutoLoginOverlay.Visibility = Visibility.Collapsed;
			}
		}
		await NotifyUpdateIfAvailableAsync();
	}

	private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
	{
		// Progress and UI state are saved first, and the wait below blocks until every queued
		// state write has finished. Hooks and timers stop next, and the player is disposed last.
		SaveCurrentProgress();
		SavePlayerUiState();
		_playerUiTask.Wait();
		StopFullscreenMouseHook();
		UnregisterMessageHook();
		_timer.Stop();
		_fullscreenMouseTimer.Stop();
		_fullscreenControlsTimer.Stop();
		_fullscreenControlsWindow?.Close();
		_player.Dispose();
	}

	private string Tr(string key)
	{
		return LocalizationService.T(_userPreferences.Language, key);
	}

	/// <summary>
	/// Formats the translated pattern with the current culture. The pattern's placeholders must
	/// match the number of args.
	/// </summary>
	private string Trf(string key, params object[] args)
	{
		return string.Format(CultureInfo.CurrentCulture, Tr(key), args);
	}

	/// <summary>
	/// Negative input is clamped to zero, and hours appear only from one hour up and are not
	/// zero-padded. For example, 3,725,000 ms gives 1:02:05 and 125,000 ms gives 02:05.
	/// </summary>
	private static string FormatTime(long milliseconds)
	{
		TimeSpan time = TimeSpan.FromMilliseconds(Math.Max(0L, milliseconds));
		return time.TotalHours >= 1.0 ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}" : $"{time.Minutes:00}:{time.Seconds:00}";
	}

	private void VisiblePasswordBox_TextChanged(object sender, TextChangedEventArgs e)
	{
		// The flag marks a copy in progress, so a change raised by that copy is not mirrored back
		// again.
		if (!_syncingPasswordVisibility)
		{
			_syncingPasswordVisibility = true;
			try
			{
				PasswordBox.Password = VisiblePasswordBox.Text;
			}
			finally
			{
				_syncingPasswordVisibility = false;
			}
		}
	}

	/// <summary>
	/// Toggles between the masked and plain boxes. The text is copied into the box becoming
	/// visible, so both always hold the same password when switching. The caret is placed at the
	/// end of the revealed text.
	/// </summary>
	private void PasswordVisibilityButton_Click(object sender, RoutedEventArgs e)
	{
		_passwordVisible = !_passwordVisible;
		if (_passwordVisible)
		{
			VisiblePasswordBox.Text = PasswordBox.Password;
			PasswordBox.Visibility = Visibility.Collapsed;
			VisiblePasswordBox.Visibility = Visibility.Visible;
			VisiblePasswordBox.Focus();
			VisiblePasswordBox.CaretIndex = VisiblePasswordBox.Text.Length;
		}
		else
		{
			PasswordBox.Password = VisiblePasswordBox.Text;
			VisiblePasswordBox.Visibility = Visibility.Collapsed;
			PasswordBox.Visibility = Visibility.Visible;
			PasswordBox.Focus();
		}
	}

	private async void Login_Click(object sender, RoutedEventArgs e)
	{
		await DoLoginAsync();
	}

	private async void PasswordBox_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter)
		{
			await DoLoginAsync();
		}
	}

	/// <summary>
	/// Both fields are trimmed before use. Servers come from the panel service, and the credentials
	/// are tried against all of them at once. Each failure stage stops with its own orange-red
	/// status message.
	/// </summary>
	private async Task DoLoginAsync()
	{
		string username = UsernameBox.Text.Trim();
		string password = PasswordBox.Password.Trim();
		if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
		{
			LoginStatusText.Text = Tr("EnterCredentials");
			return;
		}
		LoginStatusText.Foreground = Brushes.LightGray;
		LoginStatusText.Text = Tr("LocatingServer");
		List<ServerConfig> servers = await _panelService.GetServersAsync();
		if (servers.Count == 0)
		{
			LoginStatusText.Foreground = Brushes.OrangeRed;
			LoginStatusText.Text = Tr("NoServer");
			return;
		}
		LoginStatusText.Text = Tr("CheckingLists");
		List<UserSession> allSessions = await _xtreamService.LoginAllAsync(servers, username, password);
		if (allSessions.Count == 0)
		{
			LoginStatusText.Foreground = Brushes.OrangeRed;
			LoginStatusText.Text = Tr("InvalidCredentials");
			return;
		}
		_loginAccesses.Clear();
		LoginAccessProfile principalAccess = new LoginAccessProfile
		{
			Username = username,
			Password = password,
			Sessions = allSessions
		};
		_loginAccesses.Add(principalAccess);
		_currentLoginAccess = principalAccess;
		// After the access sessions are synced, the active session is the first session of the
		// principal access. If none remains, the login is reported as invalid.
		SyncCurrentAccessSessions(principalAccess);
		_session = principalAccess.Sessions.FirstOrDefault();
		if (_session == null)
		{
			LoginStatusText.Foreground = Brushes.OrangeRed;
			LoginStatusText.Text = Tr("InvalidCredentials");
			return;
		}
		// The principal login is stored and marked as last before the other saved logins are
		// probed. The loop then skips it through the case-insensitive username comparison.
		_userPreferencesService.UpsertSavedLogin(_userPreferences, username, password);
		_userPreferencesService.SetLastLogin(_userPreferences, username);
		foreach (var saved in _userPreferencesService.ReadSavedLogins(_userPreferences))
		{
			if (!saved.Username.Equals(username, StringComparison.OrdinalIgnoreCase))
			{
				LoginStatusText.Text = Tr("CheckingLists") + "  " + saved.Username;
				List<UserSession> sessions = await _xtreamService.LoginAllAsync(servers, saved.Username, saved.Password);
				// Saved accounts that return no session are left out silently, without failing the
				// login.
				if (sessions.Count > 0)
				{
					_loginAccesses.Add(new LoginAccessProfile
					{
						Username = saved.Username,
						Password = saved.Password,
						Sessions = sessions
					});
				}
			}
		}
		// Cached sections belong to the previous account's sessions, so they are dropped before
		// the home view shows.
		_sectionCategoriesCache.Clear();
		_sectionMediaCache.Clear();
		ResetAdultAccess();
		ServerNameText.Text = _session.ServerName;
		ExpirationText.Text = _session.ExpirationDate;
		LoginView.Visibility = Visibility.Collapsed;
		AppView.Visibility = Visibility.Visible;
		EnsureCurrentMediaScope();
		ShowHome();
	}

	private async Task NotifyUpdateIfAvailableAsync()
	{
		// Guards against overlapping checks, for example when Loaded runs while a check is still
		// pending.
		if (_automaticUpdateRunning)
		{
			return;
		}
		_automaticUpdateRunning = true;
		bool userAcceptedUpdate = false;
		try
		{
			UpdateCheckResult result = await _updateService.CheckAsync();
			if (!result.Success || !result.UpdateAvailable || result.Manifest == null)
			{
				return;
			}
			string version = result.Manifest.Version?.Trim();
			// The same version is offered at most once per run, compared case-insensitively. A
			// blank version is never offered.
			if (string.IsNullOrWhiteSpace(version) || string.Equals(_lastUpdateNotificationVersion, version, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}
			_lastUpdateNotificationVersion = version;
			string message = Tr("UpdateAvailable") + ": " + version;
			if (!string.IsNullOrWhiteSpace(result.Manifest.Notes))
			{
				message = message + "\n\n" + result.Manifest.Notes;
			}
			message = message + "\n\n" + Tr("DownloadInstall") + "?";
			// The dialog defaults to Yes. Declining returns without recording acceptance, so a
			// later failure stays silent.
			if (System.Windows.MessageBox.Show(this, message, Tr("AppUpdate"), MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.Yes) != MessageBoxResult.Yes)
			{
				return;
			}
			userAcceptedUpdate = true;
			Cursor previousCursor = Cursor;
			Cursor = Cursors.Wait;
			try
			{
				string package = await _updateService.DownloadAsync(result.Manifest);
				SaveCurrentProgress();
				// A failed launch is turned into an exception, so the catch below logs it and
				// shows the error to the user who accepted.
				if (!UpdateService.LaunchInstaller(package, true))
				{
					throw new InvalidOperationException("Nao foi possivel iniciar o instalador da atualizacao.");
				}
				System.Windows.Application.Current.Shutdown();
			}
			finally
			{
				Cursor = previousCursor;
			}
		}
		catch (Exception ex)
		{
			// Falha do check em segundo plano é silenciosa; só avisa se o
			// usuário aceitou o download e ele falhou.
			App.LogException("ATUALIZACAO AUTOMATICA", ex);
			if (userAcceptedUpdate)
			{
				System.Windows.MessageBox.Show(this, Tr("UpdateError") + "\n\n" + ex.Message, Tr("AppUpdate"), MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}
		finally
		{
			_automaticUpdateRunning = false;
		}
	}

	/// <summary>
	/// Leaves fullscreen first, saves progress and detaches the video view before stopping the
	/// player. The render yield lets the home view paint before waiting on StopSafeAsync with its
	/// limit. The continue-watching row is refreshed after the player stops.
	/// </summary>
	private async void ShowHome()
	{
		HideVodTransitionCover();
		MarkAdultSectionLeft();
		if (_isFullscreen)
		{
			await ExitFullscreenAsync(false);
		}
		SaveCurrentProgress();
		_playRequestNumber++;
		DetachMainVideoView();
		BrowserView.Visibility = Visibility.Collapsed;
		DetailsView.Visibility = Visibility.Collapsed;
		SimpleView.Visibility = Visibility.Collapsed;
		HomeView.Visibility = Visibility.Visible;
		_section = "home";
		PageTitleText.Visibility = Visibility.Collapsed;
		BackButton.Visibility = Visibility.Collapsed;
		await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
		await _player.StopSafeAsync(700);
		ShowIdle(null);
		RefreshContinueWatching();
		await ForceMainWindowRedrawAsync();
	}

	/// <summary>
	/// Yields at render priority, invalidates the WPF visuals, then asks Win32 RedrawWindow to
	/// repaint the native window once a handle exists. Any exception is ignored, so a redraw
	/// problem never interrupts navigation.
	/// </summary>
	private async Task ForceMainWindowRedrawAsync()
	{
		try
		{
			await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
			TopBar.InvalidateVisual();
			AppView.InvalidateVisual();
			InvalidateVisual();
			UpdateLayout();
			nint hWnd = new WindowInteropHelper(this).Handle;
			if (hWnd != nint.Zero)
			{
				RedrawWindow(hWnd, nint.Zero, nint.Zero, 0x0001 | 0x0080 | 0x0100 | 0x0400);
			}
		}
		catch
		{
		}
	}

	private void BackHome_Click(object sender, RoutedEventArgs e)
	{
		ShowHome();
	}

	/// <summary>
	/// Returns from details to the card browser. The player is muted here rather than stopped. The
	/// title is Movies only for the movie section and Series for any other.
	/// </summary>
	private async void BackToBrowser_Click(object sender, RoutedEventArgs e)
	{
		SaveCurrentProgress();
		_playRequestNumber++;
		DetachMainVideoView();
		DetailsView.Visibility = Visibility.Collapsed;
		HomeView.Visibility = Visibility.Collapsed;
		SimpleView.Visibility = Visibility.Collapsed;
		BrowserView.Visibility = Visibility.Visible;
		PageTitleText.Text = _section == "movie" ? Tr("Movies") : Tr("Series");
		ConfigureSectionLayout();
		await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
		_player.SetMute(true);
		ShowIdle(null);
	}

	private async void Channels_Click(object sender, RoutedEventArgs e)
	{
		await OpenSectionAsync("live");
	}

	private async void Movies_Click(object sender, RoutedEventArgs e)
	{
		await OpenSectionAsync("movie");
	}

	private async void Series_Click(object sender, RoutedEventArgs e)
	{
		await OpenSectionAsync("series");
	}

	private async void Favorites_Click(object sender, RoutedEventArgs e)
	{
		await OpenFavoritesAsync();
	}

	/// <summary>
	/// Does nothing before login. It clears the previous lists and bindings, shows the layout for
	/// the section, then fills it from the cache or the server. Categories and media are then
	/// registered for adult checks, marked with favorite state, counted, bound and filtered.
	/// </summary>
	private async Task OpenSectionAsync(string section)
	{
		if (_session == null)
		{
			return;
		}
		RefreshAdultLockState();
		SaveCurrentProgress();
		_playRequestNumber++;
		DetachMainVideoView();
		await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
		_player.SetMute(true);
		ShowIdle(null);
		_section = section;
		MarkAdultSectionEntered();
		_currentCardPage = 1;
		_selectedMedia = null;
		_selectedEpisode = null;
		_categories = new List<CategoryItem>();
		_allMedia = new List<MediaItem>();
		_filteredMedia = new List<MediaItem>();
		MediaList.ItemsSource = null;
		MediaCardsItems.ItemsSource = null;
		CategoryList.ItemsSource = null;
		HomeView.Visibility = Visibility.Collapsed;
		DetailsView.Visibility = Visibility.Collapsed;
		SimpleView.Visibility = Visibility.Collapsed;
		BrowserView.Visibility = Visibility.Visible;
		BackButton.Visibility = Visibility.Visible;
		PageTitleText.Visibility = Visibility.Visible;
		SearchBox.Text = string.Empty;
		UpdateSearchPlaceholder();
		MediaCountText.Text = Tr("Loading");
		if (section == "live")
		{
			PageTitleText.Text = Tr("Channels");
			BrowserTitleText.Text = Tr("Channels");
			MediaList.Visibility = Visibility.Visible;
			MediaCardsScroll.Visibility = Visibility.Collapsed;
			PaginationPanel.Visibility = Visibility.Collapsed;
		}
		else if (section == "movie")
		{
			PageTitleText.Text = Tr("Movies");
			BrowserTitleText.Text = Tr("Movies");
			MediaList.Visibility = Visibility.Collapsed;
			MediaCardsScroll.Visibility = Visibility.Visible;
			PaginationPanel.Visibility = Visibility.Visible;
		}
		else
		{
			PageTitleText.Text = Tr("Series");
			BrowserTitleText.Text = Tr("Series");
			MediaList.Visibility = Visibility.Collapsed;
			MediaCardsScroll.Visibility = Visibility.Visible;
			PaginationPanel.Visibility = Visibility.Visible;
		}
		ConfigureSectionLayout();
		await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
		if (_sectionCategoriesCache.TryGetValue(section, out var cachedCategories) && _sectionMediaCache.TryGetValue(section, out var cachedMedia))
		{
			_categories = cachedCategories.ToList();
			_allMedia = cachedMedia.ToList();
			MediaCountText.Text = "100%";
		}
		else
		{
			int sectionSteps = 0;
			// The progress callback adds 50 per step, clamped to 0 to 100, so the text shows 50%
			// and then 100%.
			var loaded = await LoadSectionRawAsync(section, () => MediaCountText.Text = $"{Math.Clamp(++sectionSteps * 50, 0, 100)}%");
			// Another section opened while this one was loading keeps its own lists.
			if (_section != section)
			{
				return;
			}
			if (!loaded.Success)
			{
				MediaCountText.Text = loaded.TimedOut ? Tr("ServerSlow") : Tr("LoadFolderError");
				return;
			}
			// _categories and _allMedia get their own copies, and each cache gets a separate copy.
			_categories = loaded.Categories.ToList();
			_allMedia = loaded.Media.ToList();
			_sectionCategoriesCache[section] = loaded.Categories.ToList();
			_sectionMediaCache[section] = loaded.Media.ToList();
		}
		RegisterAdultContent(section, _categories, _allMedia);
		ApplyScopedFavoriteState(_allMedia);
		AddCategoryCounts();
		BindCategories();
		FilterMedia();
		// Only the live section auto-selects and plays a channel, and only when the filter left at
		// least one.
		if (!(section == "live") || _filteredMedia.Count <= 0)
		{
			return;
		}
		// The saved stream id is compared as an invariant-culture string. If channel "1234" sits
		// at index 5 and is allowed, index 5 is chosen. Otherwise the choice is the first
		// non-adult channel while locked, or index 0 when unlocked. Index 0 is the last fallback.
		int selectedIndex = string.IsNullOrWhiteSpace(_playerUiState.LastLiveStreamId) ? (-1) : _filteredMedia.FindIndex((MediaItem x) => string.Equals(Convert.ToString(x.StreamId, CultureInfo.InvariantCulture), _playerUiState.LastLiveStreamId, StringComparison.OrdinalIgnoreCase) && (_adultUnlocked || !IsAdultMedia(x)));
		if (selectedIndex < 0)
		{
			selectedIndex = ((!_adultUnlocked) ? _filteredMedia.FindIndex((MediaItem x) => !IsAdultMedia(x)) : 0);
		}
		if (selectedIndex < 0)
		{
			selectedIndex = 0;
		}
		// The flag stops the selection change from starting playback itself. Playback starts
		// explicitly further down.
		_suppressLiveAutoPlayOnSelection = true;
		try
		{
			MediaList.SelectedIndex = selectedIndex;
		}
		finally
		{
			_suppressLiveAutoPlayOnSelection = false;
		}
		// A WPF selection event can finish after this assignment returns.
		// Give it one dispatcher turn so the suppression flag remains valid,
		// then start only the selected LIVE channel.
		await System.Threading.Tasks.Task.Delay(100);
		// Re-checked after the delay, because the index 0 fallback can land on an adult channel
		// while adult content is locked.
		if (_selectedMedia == null || (!_adultUnlocked && IsAdultMedia(_selectedMedia)))
		{
			return;
		}
		ShowLoading(Tr("OpenChannel"));
		await PlaySelectedLiveAsync();
	}

	private void ConfigureSectionLayout()
	{
		CategoriesPanel.Visibility = Visibility.Visible;
		MediaPanel.Visibility = Visibility.Visible;
		// Live and favorites use three columns, 310, 350 and star, with the player panel visible.
		// The video view is reattached only when the current item is live. Movies and series hide
		// the player and use 300, star and 0.
		if (_section == "live" || _section == "favorites")
		{
			BrowserContentGrid.ColumnDefinitions[0].Width = new GridLength(310.0);
			BrowserContentGrid.ColumnDefinitions[1].Width = new GridLength(350.0);
			BrowserContentGrid.ColumnDefinitions[2].Width = new GridLength(1.0, GridUnitType.Star);
			if (_player.CurrentItem?.Type == MediaType.Live)
			{
				PlayerPanel.Visibility = Visibility.Visible;
				AttachMainVideoView();
			}
			else
			{
				PlayerPanel.Visibility = Visibility.Visible;
			}
			return;
		}
		PlayerPanel.Visibility = Visibility.Collapsed;
		BrowserContentGrid.ColumnDefinitions[0].Width = new GridLength(300.0);
		BrowserContentGrid.ColumnDefinitions[1].Width = new GridLength(1.0, GridUnitType.Star);
		BrowserContentGrid.ColumnDefinitions[2].Width = new GridLength(0.0);
	}

	private void AddCategoryCounts()
	{
		// Media with a blank CategoryId count only toward All, and categories without media get 0.
		// For example, three items in "7", two in "9" and one blank give 3, 2 and All = 6.
		Dictionary<string, int> counts = (from x in _allMedia
			where !string.IsNullOrWhiteSpace(x.CategoryId)
			group x by x.CategoryId).ToDictionary((IGrouping<string, MediaItem> g) => g.Key, (IGrouping<string, MediaItem> g) => g.Count());
		foreach (CategoryItem category in _categories)
		{
			category.Count = (counts.TryGetValue(category.Id, out var count) ? count : 0);
		}
		CategoryItem cat = new CategoryItem();
		cat.Id = "all";
		cat.Name = Tr("All");
		cat.Count = _allMedia.Count;
		cat.IsSpecial = true;
		// All goes at index 0 and Favorites at 1, with Continue watching at 2 for movies and
		// series. Calling this twice on the same list would insert them twice.
		_categories.Insert(0, cat);
		CategoryItem cat2 = new CategoryItem();
		cat2.Id = "favorites";
		cat2.Name = "★ " + Tr("Favorites");
		cat2.Count = _allMedia.Count((MediaItem x) => x.IsFavorite);
		cat2.IsSpecial = true;
		_categories.Insert(1, cat2);
		if (_section == "movie" || _section == "series")
		{
			CategoryItem cat3 = new CategoryItem();
			cat3.Id = "continue";
			cat3.Name = "▶ " + GetContinueWatchingLabel();
			cat3.Count = GetContinueWatchingMedia(_allMedia).Count();
			cat3.IsSpecial = true;
			_categories.Insert(2, cat3);
		}
	}

	private string GetContinueWatchingLabel()
	{
		// Localized inline by language code. Any other code falls back to the last text.
		return _userPreferences.Language switch
		{
			"en-US" => "Continue watching",
			"es-ES" => "Seguir viendo",
			"fr-FR" => "Continuer a regarder",
			_ => "Continue assistindo",
		};
	}

	private IEnumerable<MediaItem> GetContinueWatchingMedia(IEnumerable<MediaItem> source)
	{
		// Scoped progress entries are filtered to those not hidden by their group key. Movies
		// match by stream id. Series match by normalized name, so any episode's progress marks the
		// whole series. Other sections return nothing.
		List<WatchProgress> entries = (from x in GetScopedContinueWatching()
			where !GetCurrentHiddenContinueKeys().Contains(BuildContinueWatchingGroupKey(x))
			select x).ToList();
		if (_section == "movie")
		{
			HashSet<int> movieIds = entries.Where((WatchProgress x) => x.Type == MediaType.Movie).Select((WatchProgress x) => x.StreamId).ToHashSet();
			return source.Where((MediaItem x) => x.Type == MediaType.Movie && movieIds.Contains(x.StreamId));
		}
		if (_section == "series")
		{
			HashSet<string> seriesNames = (from x in entries
				where x.Type == MediaType.Series
				select NormalizeContinueSeriesName(x.Name) into x
				where !string.IsNullOrWhiteSpace(x)
				select x).ToHashSet(StringComparer.OrdinalIgnoreCase);
			return source.Where((MediaItem x) => x.Type == MediaType.Series && seriesNames.Contains(NormalizeContinueSeriesName(x.Name)));
		}
		return Enumerable.Empty<MediaItem>();
	}

	private static string BuildContinueWatchingGroupKey(WatchProgress progress)
	{
		return BuildContinueWatchingGroupKey(progress.Type, progress.StreamId, progress.Name);
	}

	private static string BuildContinueWatchingGroupKey(MediaItem item)
	{
		return BuildContinueWatchingGroupKey(item.Type, item.StreamId, item.Name);
	}

	/// <summary>
	/// A series key uses the normalized lowercase name, and other types use the type and stream id.
	/// For example, "Show - S01E02" gives "series:show" and movie 42 gives "movie:42".
	/// </summary>
	private static string BuildContinueWatchingGroupKey(MediaType type, int streamId, string name)
	{
		if (type == MediaType.Series)
		{
			return "series:" + NormalizeContinueSeriesName(name).ToLowerInvariant();
		}
		return type.ToString().ToLowerInvariant() + ":" + streamId.ToString(CultureInfo.InvariantCulture);
	}

	private static string NormalizeScopePart(string? value)
	{
		// Null becomes empty. Otherwise the value is trimmed and lowercased.
		return (value ?? string.Empty).Trim().ToLowerInvariant();
	}

	/// <summary>
	/// Cuts at the first " - " only when it is not at the start. For example, "Show - S01E02"
	/// becomes "Show", while "Show" stays unchanged.
	/// </summary>
	private static string NormalizeContinueSeriesName(string value)
	{
		string normalized = value?.Trim() ?? string.Empty;
		int separator = normalized.IndexOf(" - ", StringComparison.Ordinal);
		if (separator > 0)
		{
			normalized = normalized.Substring(0, separator).Trim();
		}
		return normalized;
	}

	/// <summary>
	/// Restores the saved category id for the section, matched case-insensitively, unless it is an
	/// adult category while locked. The fallback is index 0, which is All.
	/// _lastAllowedCategoryIndex is set before SelectedIndex because the assignment raises
	/// SelectionChanged.
	/// </summary>
	private void BindCategories()
	{
		CategoryList.ItemsSource = _categories;
		if (_categories.Count > 0)
		{
			string lastCategoryId;
			int selectedCategoryIndex = 0;
			if (_playerUiState.LastCategoryBySection.TryGetValue(_section, out lastCategoryId))
			{
				int savedIndex = _categories.FindIndex(x => string.Equals(x.Id, lastCategoryId, StringComparison.OrdinalIgnoreCase));
				if (savedIndex >= 0 && (_adultUnlocked || !IsAdultCategoryName(_categories[savedIndex].Name)))
				{
					selectedCategoryIndex = savedIndex;
				}
			}
			_lastAllowedCategoryIndex = selectedCategoryIndex;
			CategoryList.SelectedIndex = selectedCategoryIndex;
		}
	}

	private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (_changingCategorySelection)
		{
			return;
		}
		RefreshAdultLockState();
		if (CategoryList.SelectedItem is CategoryItem selectedCategory)
		{
			// A refused adult category reverts to the last allowed index, clamped to the current
			// item count. The flag makes the re-entrant SelectionChanged return at once.
			if (!_adultUnlocked && IsAdultCategoryName(selectedCategory.Name) && !RequestAdultAccess())
			{
				_changingCategorySelection = true;
				try
				{
					if (CategoryList.Items.Count > 0)
					{
						CategoryList.SelectedIndex = Math.Clamp(_lastAllowedCategoryIndex, 0, CategoryList.Items.Count - 1);
					}
				}
				finally
				{
					_changingCategorySelection = false;
				}
				return;
			}
			// An accepted category is remembered by index and persisted by id under the current
			// section.
			_lastAllowedCategoryIndex = Math.Max(0, CategoryList.SelectedIndex);
			_playerUiState.LastCategoryBySection[_section] = selectedCategory.Id;
			SavePlayerUiState();
		}
		// Runs even when the selection is not a CategoryItem, such as when it is cleared.
		_currentCardPage = 1;
		FilterMedia();
	}

	private void SavePlayerUiState()
	{
		// Serializing on the calling thread snapshots the state at this moment. The write then
		// runs on the thread pool after any earlier write, so an older snapshot cannot overwrite a
		// newer one. Serialization and IO failures are ignored.
		string json;
		try
		{
			json = JsonSerializer.Serialize(_playerUiState);
		}
		catch
		{
			return;
		}
		_playerUiTask = _playerUiTask.ContinueWith(delegate
		{
			try
			{
				System.IO.File.WriteAllText(PlayerUiStatePath, json);
			}
			catch
			{
			}
		}, TaskScheduler.Default);
	}

	private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
	{
		UpdateSearchPlaceholder();
		_currentCardPage = 1;
		FilterMedia();
	}

	private void UpdateSearchPlaceholder()
	{
		// Returns early while either control is still null.
		if (SearchPlaceholderText == null || SearchBox == null)
		{
			return;
		}
		if (!string.IsNullOrWhiteSpace(SearchBox.Text))
		{
			SearchPlaceholderText.Visibility = Visibility.Collapsed;
			return;
		}
		// The prefix is localized inline by language code, and the section name through Tr. On
		// home, where the section text is empty, only the prefix is shown.
		string prefix = _userPreferences.Language switch
		{
			"en-US" => "Search in",
			"es-ES" => "Buscar en",
			"fr-FR" => "Rechercher dans",
			_ => "Pesquisar em",
		};
		string section = _section switch
		{
			"live" => Tr("Channels"),
			"movie" => Tr("Movies"),
			"series" => Tr("Series"),
			"favorites" => Tr("Favorites"),
			_ => string.Empty,
		};
		SearchPlaceholderText.Text = (string.IsNullOrWhiteSpace(section) ? prefix : $"{prefix} {section}");
		SearchPlaceholderText.Visibility = Visibility.Visible;
	}
}
