/*
 * Filters and shows the loaded media list, pages movie and series cards, re-translates code-set
 * texts, fills the details page from movie or series info requests, and starts live and on-demand
 * playback. FilterMedia builds _filteredMedia from _allMedia; movie and series sections then show
 * it one page of cards at a time through RefreshCardsPage, while other sections bind all of it to
 * MediaList. The counters _detailsRequestNumber and _playRequestNumber are raised for each new
 * request and kept before an await, so a reply that arrives late can see that a newer request has
 * replaced it. The playback paths share _selectedMedia, _selectedEpisode, the loading, idle and
 * transition overlays, and the two return-after-fullscreen flags. The continue-watching strip
 * shows one entry per group key and lets the user hide a group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using MeltaLin.Models;
using MeltaLin.Services;
using static MeltaLin.Services.XtreamService;

namespace MeltaLin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Works in three stages: a section or category filter, then a name search, then display.
        /// With no selected category and a section other than favorites, no category filter
        /// applies.
        /// </summary>
        private void FilterMedia()
        {
            IEnumerable<MediaItem> filtered = _allMedia;

            var category = CategoryList.SelectedItem as CategoryItem;

            // In the favorites section the ids live, movie and series pick a MediaType instead of
            // a category; any other id, or no selection, leaves the list as it is.
            if (_section == "favorites")
            {
                if (category?.Id == "live") filtered = filtered.Where(x => x.Type == MediaType.Live);
                else if (category?.Id == "movie") filtered = filtered.Where(x => x.Type == MediaType.Movie);
                else if (category?.Id == "series") filtered = filtered.Where(x => x.Type == MediaType.Series);
            }
            else if (category != null)
            {
                // Elsewhere "favorites" keeps items flagged IsFavorite, "continue" hands the list
                // to GetContinueWatchingMedia, "all" keeps everything, and any other id must equal
                // the item's CategoryId.
                if (category.Id == "favorites") filtered = filtered.Where(x => x.IsFavorite);
                else if (category.Id == "continue") filtered = GetContinueWatchingMedia(filtered);
                else if (category.Id != "all") filtered = filtered.Where(x => x.CategoryId == category.Id);
            }

            // The text is trimmed first, so a box with only spaces adds no filter. Matching is a
            // case-insensitive substring test on Name, so "news" matches "World NEWS 24".
            var search = SearchBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(search))
                filtered = filtered.Where(x => x.Name.Contains(search, StringComparison.OrdinalIgnoreCase));

            // The query runs once here, so the count, the paging and the binding all use the same
            // list.
            _filteredMedia = filtered.ToList();
            MediaCountText.Text = $"{_filteredMedia.Count} {Tr("Contents")}";

            // The card page is not reset here; RefreshCardsPage clamps it to the new page count.
            if (_section == "movie" || _section == "series")
            {
                RefreshCardsPage();
            }
            else
            {
                MediaList.ItemsSource = _filteredMedia;
                ApplyLanguageToDynamicTemplates();
            }
        }

        /// <summary>
        /// Gives at least one page even when the list is empty, so the label reads "1 of 1" and the
        /// clamp below always has a valid range. With 20 cards per page, 45 items give ceil(2.25) =
        /// 3 pages.
        /// </summary>
        private int TotalCardPages =>
            _filteredMedia.Count == 0
                ? 1
                : (int)Math.Ceiling(_filteredMedia.Count / (double)CardsPerPage);

        private void RefreshCardsPage()
        {
            // Keeps the page valid after a filter shrinks the list: page 3 of a list that now has
            // 2 pages becomes page 2, and page 0 becomes page 1.
            _currentCardPage = Math.Clamp(_currentCardPage, 1, TotalCardPages);

            // With 20 cards per page, page 3 skips 40 items and Take returns items 41 to 60, or
            // fewer on the last page.
            var skip = (_currentCardPage - 1) * CardsPerPage;

            MediaCardsItems.ItemsSource = _filteredMedia
                .Skip(skip)
                .Take(CardsPerPage)
                .ToList();

            PageInfoText.Text = $"{Tr("Page")} {_currentCardPage} {Tr("Of")} {TotalCardPages}";
            // Button states follow from the clamped page, so the first page disables Previous and
            // the last page disables Next.
            PreviousPageButton.IsEnabled = _currentCardPage > 1;
            NextPageButton.IsEnabled = _currentCardPage < TotalCardPages;

            // Each new page starts at its top. The new card containers are translated after layout
            // has created them.
            MediaCardsScroll.ScrollToTop();
            ApplyLanguageToDynamicTemplates();
        }

        private void PreviousPage_Click(object sender, RoutedEventArgs e)
        {
            // This repeats the disabled-button rule, so a click that still arrives cannot move
            // below page 1.
            if (_currentCardPage <= 1) return;
            _currentCardPage--;
            RefreshCardsPage();
        }

        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            // Same guard at the upper end: the page never goes past TotalCardPages.
            if (_currentCardPage >= TotalCardPages) return;
            _currentCardPage++;
            RefreshCardsPage();
        }

        /// <summary>
        /// Translates the window's visual tree, then the fullscreen controls window if it exists,
        /// then rewrites every text that code sets directly, because the tree walk does not reach
        /// those.
        /// </summary>
        private void ApplyLanguage()
        {
            var language = _userPreferences.Language;
            LocalizationService.ApplyToVisualTree(this, language);
            // Before the window is shown its template is not applied, so its content is not yet
            // below it in the visual tree.
            if (!IsLoaded)
                LocalizationService.ApplyToVisualTree(Content as DependencyObject, language);
            // The fullscreen controls are a separate window with their own tree. The window exists
            // only after EnsureFullscreenControlsWindow has run.
            if (_fullscreenControlsWindow != null)
                LocalizationService.ApplyToVisualTree(_fullscreenControlsWindow, language);

            // Texts the code sets are written again in the new language.
            UpdateSearchPlaceholder();
            RefreshFavoriteButtons();
            // An unknown section gives an empty title.
            var sectionTitle = _section switch
            {
                "live" => Tr("Channels"),
                "movie" => Tr("Movies"),
                "series" => Tr("Series"),
                "favorites" => Tr("Favorites"),
                _ => string.Empty
            };
            BrowserTitleText.Text = sectionTitle;
            // While a details page is visible, the header names the details kind instead of the
            // section; any type other than Movie uses SeriesDetails.
            PageTitleText.Text = DetailsView.Visibility == Visibility.Visible && _selectedMedia != null
                ? Tr(_selectedMedia.Type == MediaType.Movie ? "FilmDetails" : "SeriesDetails")
                : sectionTitle;
            // Uses the same format as RefreshCardsPage, so the label is translated without
            // changing the page.
            PageInfoText.Text = $"{Tr("Page")} {_currentCardPage} {Tr("Of")} {TotalCardPages}";
            ApplyLanguageToDynamicTemplates();
        }

        private void ApplyLanguageToDynamicTemplates()
        {
            // Item containers exist only after layout, so the walk waits until it has run.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                // The language is read when the queued action runs, not when it is queued.
                var language = _userPreferences.Language;
                LocalizationService.ApplyToVisualTree(CategoryList, language);
                LocalizationService.ApplyToVisualTree(MediaList, language);
                LocalizationService.ApplyToVisualTree(MediaCardsItems, language);
            }));
        }

        /// <summary>
        /// A card button carries its MediaItem in Tag. Access is checked here and again inside
        /// OpenDetailsAsync.
        /// </summary>
        private async void MediaCard_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            if (button.Tag is not MediaItem item) return;
            if (!EnsureAdultAccess(item)) return;
            await OpenDetailsAsync(item);
        }

        private async Task OpenDetailsAsync(MediaItem item)
        {
            if (!EnsureAdultAccess(item)) return;

            // Raising the play counter ends any pending twelve-second check in
            // PlaySelectedLiveAsync, because its saved number no longer matches. Muting and
            // detaching the video keep the current stream out of sight and hearing behind the
            // details page.
            _playRequestNumber++;
            _player.SetMute(true);
            DetachMainVideoView();

            _selectedMedia = item;
            _selectedEpisode = null;
            // A live item's stream id is stored as invariant-culture text and saved at once.
            if (item.Type == MediaType.Live)
            {
                _playerUiState.LastLiveStreamId = Convert.ToString(item.StreamId, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                SavePlayerUiState();
            }
            RefreshFavoriteButtons();

            DetailsTitleText.Text = item.Name;
            // A plot cached by an earlier load shows at once; otherwise a loading text stays until
            // the info reply arrives.
            DetailsPlotText.Text = item.Plot ?? Tr("LoadingInfo");
            DetailsMetaText.Text = string.Empty;
            DetailsCoverImage.Source = null;

            // If Uri or BitmapImage throws on the icon text, the cover stays empty and the page
            // still opens.
            if (!string.IsNullOrWhiteSpace(item.StreamIcon))
            {
                try
                {
                    DetailsCoverImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(item.StreamIcon));
                }
                catch
                {
                }
            }

            HomeView.Visibility = Visibility.Collapsed;
            BrowserView.Visibility = Visibility.Collapsed;
            SimpleView.Visibility = Visibility.Collapsed;
            DetailsView.Visibility = Visibility.Visible;
            BackButton.Visibility = Visibility.Visible;

            // Only Movie takes this branch. Every other type shows the series controls and loads
            // series info.
            if (item.Type == MediaType.Movie)
            {
                PageTitleText.Text = Tr("FilmDetails");
                DetailsTypeText.Text = Tr("MovieType");
                SeriesControls.Visibility = Visibility.Collapsed;
                await LoadMovieInfoAsync(item);
            }
            else
            {
                PageTitleText.Text = Tr("SeriesDetails");
                DetailsTypeText.Text = Tr("SeriesType");
                SeriesControls.Visibility = Visibility.Visible;
                await LoadSeriesInfoAsync(item);
            }
        }

        /// <summary>
        /// Sends one VOD info request and writes plot and meta to the page only if no newer details
        /// request started while it waited.
        /// </summary>
        private async Task LoadMovieInfoAsync(MediaItem movie)
        {
            if (_session == null) return;

            // The number is taken before the await, so the check after the await compares it with
            // whatever was opened since.
            var requestNumber = ++_detailsRequestNumber;
            using var infoDocument = await _xtreamService.GetVodInfoAsync(_session, movie.StreamId);
            // A details page opened after this request keeps its own plot and meta.
            if (requestNumber != _detailsRequestNumber) return;
            // With no reply, the cached plot stays, or a no-synopsis text is shown.
            if (infoDocument == null)
            {
                DetailsPlotText.Text = movie.Plot ?? Tr("NoSynopsis");
                return;
            }

            try
            {
                var root = infoDocument.RootElement;
                // A reply without an info object leaves the page as it was set by
                // OpenDetailsAsync.
                if (!root.TryGetProperty("info", out var info)) return;

                var plot = ReadString(info, "plot");
                var releaseDate = ReadString(info, "releasedate");
                var genre = ReadString(info, "genre");
                var rating = ReadString(info, "rating");

                // A non-empty plot is also cached on the MediaItem, so opening the same item again
                // shows it at once.
                if (!string.IsNullOrWhiteSpace(plot))
                {
                    movie.Plot = plot;
                    DetailsPlotText.Text = plot;
                }

                // Only non-empty parts are joined. "2019", "Drama" and rating "7.5" give "2019  •
                // Drama  •  Rating 7.5" (with "Rating" translated), and no parts give an empty
                // line.
                var meta = new List<string>();
                if (!string.IsNullOrWhiteSpace(releaseDate)) meta.Add(releaseDate);
                if (!string.IsNullOrWhiteSpace(genre)) meta.Add(genre);
                if (!string.IsNullOrWhiteSpace(rating)) meta.Add(Tr("Rating") + " " + rating);

                DetailsMetaText.Text = string.Join("  •  ", meta);
            }
            catch
            {
                // Se a resposta do servidor não for compatível, o player continua abrindo o filme normalmente.
            }
        }

        /// <summary>
        /// Fills the plot and meta from the series info object, then turns the episodes object
        /// (season name to list of episodes) into EpisodeItem rows and a sorted season list.
        /// </summary>
        private async Task LoadSeriesInfoAsync(MediaItem series)
        {
            if (_session == null) return;

            // The lists are cleared before the await, so the previous series' seasons and episodes
            // do not stay visible while the request runs.
            SeasonList.ItemsSource = null;
            EpisodeList.ItemsSource = null;
            _seriesEpisodes.Clear();

            var requestNumber = ++_detailsRequestNumber;
            using var infoDocument = await _xtreamService.GetSeriesInfoRawAsync(_session, series.StreamId);
            // A details page opened after this request keeps its own seasons and episodes.
            if (requestNumber != _detailsRequestNumber) return;
            if (infoDocument == null)
            {
                DetailsPlotText.Text = series.Plot ?? Tr("NoSynopsis");
                return;
            }

            try
            {
                var root = infoDocument.RootElement;

                if (root.TryGetProperty("info", out var info))
                {
                    var plot = ReadString(info, "plot");
                    var genre = ReadString(info, "genre");
                    var rating = ReadString(info, "rating");
                    var releaseDate = ReadString(info, "releaseDate");

                    if (!string.IsNullOrWhiteSpace(plot))
                    {
                        series.Plot = plot;
                        DetailsPlotText.Text = plot;
                    }

                    var meta = new List<string>();
                    if (!string.IsNullOrWhiteSpace(releaseDate)) meta.Add(releaseDate);
                    if (!string.IsNullOrWhiteSpace(genre)) meta.Add(genre);
                    if (!string.IsNullOrWhiteSpace(rating)) meta.Add(Tr("Rating") + " " + rating);

                    DetailsMetaText.Text = string.Join("  •  ", meta);
                }

                // Without an episodes object the page keeps its plot and meta but shows no
                // seasons.
                if (!root.TryGetProperty("episodes", out var episodesObject)) return;

                foreach (var season in episodesObject.EnumerateObject())
                {
                    // Season names that are not integers become season 0. The names "1" and "01"
                    // both parse to 1 and merge into one season.
                    var seasonNumber = int.TryParse(season.Name, out var sn) ? sn : 0;
                    // A season that is not a list of episodes is skipped; the others are still shown.
                    if (season.Value.ValueKind != JsonValueKind.Array) continue;

                    foreach (var episode in season.Value.EnumerateArray())
                    {
                        string? episodeImage = null;
                        string? episodePlot = null;

                        if (episode.TryGetProperty("info", out var episodeInfo))
                        {
                            episodeImage = ReadString(episodeInfo, "movie_image");
                            episodePlot = ReadString(episodeInfo, "plot");
                        }

                        _seriesEpisodes.Add(new EpisodeItem
                        {
                            EpisodeId = ReadInt(episode, "id"),
                            SeasonNumber = seasonNumber,
                            EpisodeNumber = ReadString(episode, "episode_num"),
                            Title = string.IsNullOrWhiteSpace(ReadString(episode, "title")) ? Tr("Episode") : ReadString(episode, "title"),
                            ContainerExtension = ReadString(episode, "container_extension"),
                            ImageUrl = episodeImage,
                            Plot = episodePlot
                        });
                    }
                }

                // One SeasonItem per distinct number, in ascending order, so a season 0 from
                // unparsed names comes first.
                var seasons = _seriesEpisodes
                    .Select(x => x.SeasonNumber)
                    .Distinct()
                    .OrderBy(x => x)
                    .Select(x => new SeasonItem { SeasonNumber = x, Name = $"{Tr("Season")} {x}" })
                    .ToList();

                SeasonList.ItemsSource = seasons;

                // Selecting the first season raises SeasonList_SelectionChanged, which fills the
                // episode list.
                if (seasons.Count > 0)
                    SeasonList.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // Se uma temporada vier em formato diferente, evita fechar o programa.
                App.LogException("CARREGAR SERIE", ex);
            }
        }

        /// <summary>
        /// Shows the chosen season's episodes in episode-number order and clears the selected
        /// episode. Watching with none selected then picks the first row.
        /// </summary>
        private void SeasonList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SeasonList.SelectedItem is not SeasonItem season) return;

            EpisodeList.ItemsSource = _seriesEpisodes
                .Where(x => x.SeasonNumber == season.SeasonNumber)
                .OrderBy(x => ParseEpisodeNumber(x.EpisodeNumber))
                .ToList();

            _selectedEpisode = null;
        }

        /// <summary>
        /// " 3 " is trimmed and gives 3, while "3a", empty or null give int.MaxValue. Because
        /// OrderBy is stable, unnumbered episodes keep their order from the reply.
        /// </summary>
        private static int ParseEpisodeNumber(string? value)
        {
            // Episode numbers that are not whole numbers sort after all numbered ones.
            return int.TryParse(value?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number)
                ? number
                : int.MaxValue;
        }

        private void EpisodeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedEpisode = EpisodeList.SelectedItem as EpisodeItem;
        }

        /// <summary>
        /// A double-click plays the row under the selection; with no selected row nothing starts.
        /// </summary>
        private async void EpisodeList_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            _selectedEpisode = EpisodeList.SelectedItem as EpisodeItem;
            if (_selectedEpisode == null) return;
            await StartVodPlaybackAsync();
        }

        /// <summary>
        /// Any selection updates the selected item and its title. Live items also start playing
        /// unless _suppressLiveAutoPlayOnSelection is set. Errors are logged here because an async
        /// void handler has no caller to receive them.
        /// </summary>
        private async void MediaList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MediaList.SelectedItem is not MediaItem item) return;

            _selectedMedia = item;
            _selectedEpisode = null;
            RefreshFavoriteButtons();
            SelectedTitleText.Text = item.Name;

            // Seleção por teclado/clique simples também reproduz o canal imediatamente.
            if (_suppressLiveAutoPlayOnSelection || item.Type != MediaType.Live) return;
            ShowLoading(Tr("OpenChannel"));
            try
            {
                await PlaySelectedLiveAsync();
            }
            catch (Exception ex)
            {
                App.LogException("CANAL - CLIQUE SIMPLES", ex);
            }
        }

        /// <summary>
        /// Works only for live items; other types go through the details page.
        /// </summary>
        private async void Watch_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedMedia == null) return;
            if (_selectedMedia.Type != MediaType.Live) return;

            ShowLoading(Tr("OpenChannel"));
            await PlaySelectedLiveAsync();
        }

        /// <summary>
        /// Checks session, type and access, builds the live URL, shows the player, then starts
        /// playback at position 0. After twelve seconds it shows a slow-channel message if this is
        /// still the latest request and nothing plays.
        /// </summary>
        private async Task PlaySelectedLiveAsync()
        {
            if (_session == null || _selectedMedia == null || _selectedMedia.Type != MediaType.Live) return;

            if (!EnsureAdultAccess(_selectedMedia))
            {
                ShowIdle(Tr("ProtectedShort"));
                return;
            }

            // Both return flags are cleared, unlike the VOD path, which sets the details one.
            _returnToDetailsAfterFullscreen = false;
            _returnToHomeAfterFullscreen = false;
            // The number is saved to match after the delay; any later OpenDetailsAsync or live
            // play raises it.
            var requestNumber = ++_playRequestNumber;

            var url = _xtreamService.BuildLiveUrl(_session, _selectedMedia.StreamId);
            if (string.IsNullOrWhiteSpace(url))
            {
                LoadingText.Text = Tr("InvalidLink");
                return;
            }

            PlayerPanel.Visibility = Visibility.Visible;
            // A pending server-switch transition shows the cover once and clears its flag, so the
            // next channel does not show it again.
            if (_serverSwitchTransitionPending)
            {
                _serverSwitchTransitionPending = false;
                ShowVodTransitionCover(Tr("OpenChannel"));
            }
            AttachMainVideoView();
            try
            {
                MainVideoView.MediaPlayer = _player.MediaPlayer;
                MainVideoView.Visibility = Visibility.Visible;
            }
            catch
            {
            }
            IdleOverlay.Visibility = Visibility.Collapsed;
            ShowLoading(Tr("OpenChannel"));
            // Yielding at Background priority lets the overlay render before Play runs.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);

            // Canais ao vivo nunca reaproveitam a posição salva de filmes/séries.
            _player.SetMute(false);
            _player.SetVolume((int)VolumeSlider.Value);
            SelectedTitleText.Text = _selectedMedia.Name;

            // If Play fails, the cover and video are hidden so an empty view is not shown, and the
            // loading text reports the failure.
            if (!_player.Play(url, _selectedMedia, 0))
            {
                HideVodTransitionCover();
                 try { MainVideoView.Visibility = Visibility.Collapsed; } catch { }
                LoadingText.Text = Tr("NoStart");
                return;
            }

            await Task.Delay(TimeSpan.FromSeconds(12));
            if (requestNumber != _playRequestNumber) return;

            // The slow message replaces the loading text only while the loading overlay is still
            // visible and the player is not playing.
            if (!_player.IsPlaying && LoadingOverlay.Visibility == Visibility.Visible)
            {
                HideVodTransitionCover();
                 try { MainVideoView.Visibility = Visibility.Collapsed; } catch { }
                LoadingText.Text = Tr("ChannelSlow");
            }
        }

        /// <summary>
        /// A null or blank message falls back to the generic select-content text. The idle and
        /// loading overlays are never shown together by these two helpers.
        /// </summary>
        private void ShowIdle(string? message)
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
            IdleText.Text = string.IsNullOrWhiteSpace(message) ? Tr("SelectContent") : message;
            IdleOverlay.Visibility = Visibility.Visible;
        }

        private void ShowLoading(string message)
        {
            IdleOverlay.Visibility = Visibility.Collapsed;
            LoadingText.Text = message;
            LoadingOverlay.Visibility = Visibility.Visible;
        }

        private void ShowVodTransitionCover(string message)
        {
            VodTransitionText.Text = message;
            VodTransitionCover.Visibility = Visibility.Visible;
        }

        private void HideVodTransitionCover()
        {
            VodTransitionCover.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The player is assigned only when the view holds a different one, so a repeated attach
        /// does not reassign the same player.
        /// </summary>
        private void AttachMainVideoView()
        {
            if (!ReferenceEquals(MainVideoView.MediaPlayer, _player.MediaPlayer))
                MainVideoView.MediaPlayer = _player.MediaPlayer;
            MainVideoView.Visibility = Visibility.Visible;
        }

        private void DetachMainVideoView()
        {
            MainVideoView.MediaPlayer = null;
            MainVideoView.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// For a series with no episode chosen, the first row of the current episode list is
        /// selected and played.
        /// </summary>
        private async void DetailsWatch_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedMedia == null) return;
            if (_selectedMedia.Type == MediaType.Series && _selectedEpisode == null && EpisodeList.Items.Count > 0)
            {
                EpisodeList.SelectedIndex = 0;
                _selectedEpisode = EpisodeList.SelectedItem as EpisodeItem;
            }
            await StartVodPlaybackAsync();
        }

        /// <summary>
        /// _startingVodPlayback blocks a second start until this run ends. The finally block always
        /// clears it and restores the watch button, on early return, failure or success.
        /// </summary>
        private async Task StartVodPlaybackAsync()
        {
            if (_startingVodPlayback) return;
            if (_session == null || _selectedMedia == null) return;

            if (!EnsureAdultAccess(_selectedMedia)) return;

            _startingVodPlayback = true;

            try
            {
                var playback = BuildSelectedPlayback();
                // A movie URL, or a series with a selected episode, is needed; otherwise nothing
                // else changes.
                if (playback.item == null || string.IsNullOrWhiteSpace(playback.url)) return;

                // Filme/série sempre começam do início: sem retomada automática.
                long resume = 0;

                // Set for the fullscreen exit path; the live path clears both flags instead.
                _returnToDetailsAfterFullscreen = true;
                _returnToHomeAfterFullscreen = false;

                DetailsWatchButton.IsEnabled = false;
                DetailsWatchButton.Content = playback.item.Type == MediaType.Series ? Tr("OpeningUpper") : Tr("LoadingUpper");
                SelectedTitleText.Text = playback.item.Name;

                HomeView.Visibility = Visibility.Collapsed;
                DetailsView.Visibility = Visibility.Collapsed;
                SimpleView.Visibility = Visibility.Collapsed;

                BrowserView.Visibility = Visibility.Visible;
                PlayerPanel.Visibility = Visibility.Visible;
                AttachMainVideoView();
                try
                {
                    MainVideoView.MediaPlayer = _player.MediaPlayer;
                    MainVideoView.Visibility = Visibility.Visible;
                }
                catch
                {
                }

                // Lets the player panel render before the overlays and Play.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);

                var loadingText = playback.item.Type == MediaType.Series
                    ? Tr("OpenEpisode")
                    : Tr("LoadingContent");

                ShowLoading(loadingText);
                _serverSwitchTransitionPending = false;

                ShowVodTransitionCover(loadingText);

                // Desmuta somente depois que a tela preta transparente já está pronta.
                // Assim o clique de abertura não deixa o áudio aparecer antes do vídeo.
                _player.SetMute(false);
                _player.SetVolume((int)VolumeSlider.Value);

                // If Play fails, the video is detached and the details page is shown again with a
                // warning, so the user stays on the page they started from.
                if (!_player.Play(playback.url, playback.item, resume))
                {
                    HideVodTransitionCover();

                    // Não revela VLC vazio nem volta para a Home em caso de endereço inválido.
                    DetachMainVideoView();
                    BrowserView.Visibility = Visibility.Collapsed;
                    HomeView.Visibility = Visibility.Collapsed;
                    SimpleView.Visibility = Visibility.Collapsed;
                    DetailsView.Visibility = Visibility.Visible;
                    MessageBox.Show(
                        playback.item.Type == MediaType.Series ? Tr("NoPlayEpisode") : Tr("NoPlayContent"),
                        "MeltaLin",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return;
                }

                // The still-loading check is started without await, so its twenty-second wait runs
                // on its own while this method ends.
                EnterFullscreen(false);
                ShowVodStillLoadingAsync(playback.item);

                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                HideVodTransitionCover();
                App.LogException("ABRIR VOD/SERIE", ex);

                // Leaves fullscreen first if the exception came after entering it, then shows the
                // details page as in the Play failure path.
                try
                {
                    if (_isFullscreen) await ExitFullscreenAsync(false);
                }
                catch
                {
                }

                DetachMainVideoView();
                BrowserView.Visibility = Visibility.Collapsed;
                HomeView.Visibility = Visibility.Collapsed;
                SimpleView.Visibility = Visibility.Collapsed;
                DetailsView.Visibility = Visibility.Visible;

                MessageBox.Show(
                    Tr("NoPlayContent"),
                    "MeltaLin",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }
            finally
            {
                DetailsWatchButton.IsEnabled = true;
                DetailsWatchButton.Content = "▶ " + Tr("WatchUpper");
                _startingVodPlayback = false;
            }
        }

        /// <summary>
        /// After twenty seconds, shows a still-loading message only if the player still holds an
        /// item with the same StreamId and is not playing. For episodes that id is the EpisodeId
        /// set in BuildSelectedPlayback.
        /// </summary>
        private async Task ShowVodStillLoadingAsync(MediaItem item)
        {
            await Task.Delay(TimeSpan.FromSeconds(20));

            if (_player.CurrentItem == null || _player.CurrentItem.StreamId != item.StreamId) return;
            if (_player.IsPlaying) return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                LoadingText.Text = item.Type == MediaType.Series
                    ? Tr("EpisodeStillLoading")
                    : Tr("MovieStillLoading");

                LoadingOverlay.Visibility = Visibility.Visible;
            }));
        }


        /// <summary>
        /// Returns the URL and the item to play; both are null when the session, selection or
        /// episode is missing. For a series it builds a new MediaItem for the episode: the episode
        /// id becomes StreamId, the name is "Series - episode", and the icon falls back to the
        /// series cover.
        /// </summary>
        private (string url, MediaItem item) BuildSelectedPlayback()
        {
            if (_session == null || _selectedMedia == null) return (null!, null!);

            if (_selectedMedia.Type == MediaType.Movie)
            {
                return (_xtreamService.BuildMovieUrl(_session, _selectedMedia), _selectedMedia);
            }

            if (_selectedMedia.Type == MediaType.Series)
            {
                if (_selectedEpisode == null) return (null!, null!);

                var url = _xtreamService.BuildEpisodeUrl(_session, _selectedEpisode);

                var item = new MediaItem
                {
                    StreamId = _selectedEpisode.EpisodeId,
                    Name = _selectedMedia.Name + " - " + _selectedEpisode.DisplayName,
                    Type = MediaType.Series,
                    StreamIcon = _selectedEpisode.ImageUrl ?? _selectedMedia.StreamIcon,
                    ContainerExtension = _selectedEpisode.ContainerExtension,
                    SeasonNumber = _selectedEpisode.SeasonNumber,
                    EpisodeNum = _selectedEpisode.EpisodeNumber
                };

                return (url, item);
            }

            if (_selectedMedia.Type == MediaType.Live)
            {
                return (_xtreamService.BuildLiveUrl(_session, _selectedMedia.StreamId), _selectedMedia);
            }

            return (null!, null!);
        }

        /// <summary>
        /// Creates the fullscreen controls window once, owned by this window and translated to the
        /// current language, and links each request from it to the player or to this window.
        /// </summary>
        private void EnsureFullscreenControlsWindow()
        {
            if (_fullscreenControlsWindow != null) return;

            _fullscreenControlsWindow = new FullscreenControlsWindow { Owner = this };
            MeltaLin.Services.LocalizationService.ApplyToVisualTree(_fullscreenControlsWindow, _userPreferences.Language);
            _fullscreenControlsWindow.PlayPauseRequested = () => _player.TogglePlayPause();
            _fullscreenControlsWindow.SeekBackRequested = () => _player.SeekBackward(_settings.SeekSeconds);
            _fullscreenControlsWindow.SeekForwardRequested = () => _player.SeekForward(_settings.SeekSeconds);
            _fullscreenControlsWindow.PipRequested = () => EnterInternalPipAsync();
            // No modo tela cheia, "Voltar" é o caminho seguro tanto para canais ao vivo
            // quanto para filmes/séries.
            _fullscreenControlsWindow.ExitFullscreenRequested = () =>
            {
                // A live item clears both return flags, as PlaySelectedLiveAsync does.
                if (_player.CurrentItem?.Type == MediaType.Live)
                {
                    _returnToDetailsAfterFullscreen = false;
                    _returnToHomeAfterFullscreen = false;
                }

                ExitFullscreenAsync(true);
            };
            // Volume changes from the controls window also move the main slider and unmute, so
            // both stay in step.
            _fullscreenControlsWindow.VolumeChangedRequested = value =>
            {
                VolumeSlider.Value = value;
                _player.SetMute(false);
                _player.SetVolume((int)value);
            };
            // Percent runs from 0 to 100 of the duration: 25 percent of 3,600,000 ms seeks to
            // 900,000 ms. It is ignored for live items or when the duration is unknown.
            _fullscreenControlsWindow.SeekPercentRequested = percent =>
            {
                var duration = _player.DurationMilliseconds;
                if (duration <= 0 || _player.CurrentItem?.Type == MediaType.Live) return;
                _player.SeekTo((long)(duration * percent / 100.0));
            };
        }

        /// <summary>
        /// Hidden group keys are dropped. Sorting before grouping makes each group's First its
        /// newest entry, so two entries that share a group key show only the one updated later.
        /// </summary>
        private void RefreshContinueWatching()
        {
            var hidden = GetCurrentHiddenContinueKeys();
            // Newest first, and one entry per movie or series: the newest of its group.
            var entries = GetScopedContinueWatching()
                .Where(x => !hidden.Contains(BuildContinueWatchingGroupKey(x)))
                .OrderByDescending(x => x.UpdatedAt)
                .GroupBy(x => BuildContinueWatchingGroupKey(x), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            ContinueWatchingItems.ItemsSource = entries;
            ContinueWatchingPanel.Visibility = entries.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The remembered category for the section is set before opening, so the section opens on
        /// that category.
        /// </summary>
        private async void ContinueWatchingItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            if (button.Tag is not WatchProgress entry) return;
            var section = entry.Type == MediaType.Series ? "series" : "movie";
            // The section opens on its "continue" category.
            _playerUiState.LastCategoryBySection[section] = "continue";
            await OpenSectionAsync(section);
        }

        /// <summary>
        /// Hides every entry with this group key, saves the change and redraws the strip.
        /// </summary>
        private void HideContinueWatching_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            if (button.Tag is not WatchProgress entry) return;
            GetCurrentHiddenContinueKeys().Add(BuildContinueWatchingGroupKey(entry));
            SavePlayerUiState();
            RefreshContinueWatching();
        }
    }
}
