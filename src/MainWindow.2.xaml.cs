/*
 * Builds the settings dialog in code and saves its language, parental-control and PIN choices. It
 * checks for app updates and installs them. It hides adult categories behind a PIN, signs the user
 * out, and handles the player buttons and sliders. A timer tick refreshes the time display and
 * saves viewing progress. Picture-in-picture mode shrinks the window and later restores it. The
 * settings controls are fields because the dialog's handlers and SaveSettingsAsync reach them
 * after OpenSettingsWindow has built them. Adult access rests on three fields: `_adultUnlocked`,
 * `_adultUnlockedSection` and `_adultCategoryIds`. The `_pipOld*` fields carry the window state
 * from entering PiP to leaving it.
 */
using LibVLCSharp.Shared;
using MeltaLin.Models;
using MeltaLin.Services;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace MeltaLin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These controls are null until OpenSettingsWindow builds them, and they are replaced each
        /// time it runs. SaveSettingsAsync reads them, so it must only run from the dialog that
        /// OpenSettingsWindow created.
        /// </summary>
        private ComboBox languageBox = null!;
        private CheckBox parentalEnabled = null!;
        private PasswordBox currentPin = null!;
        private PasswordBox newPin = null!;
        private PasswordBox confirmPin = null!;
        private TextBlock updateStatus = null!;
        private Button checkUpdate = null!;
        private Button installUpdate = null!;
        /// <summary>
        /// Holds the manifest found by the last successful check in the open dialog. The install
        /// handler does nothing while it is null.
        /// </summary>
        private UpdateManifest? pendingUpdate;
        private TextBlock statusText = null!;

        // True while adult content may be shown: parental control is off, or the PIN was typed in
        // the section in use (_adultUnlockedSection).
        private bool _adultUnlocked;
        /// <summary>
        /// Holds the value `_section` had when the PIN was accepted. Null means no PIN unlock is in
        /// force, and RefreshAdultLockState then locks whenever parental control is on.
        /// </summary>
        private string? _adultUnlockedSection;
        // Adult category ids of each loaded section ("live", "movie", "series").
        private readonly Dictionary<string, HashSet<string>> _adultCategoryIds = new();

        // Words are matched on the lower-case name with accents removed, so "PORNÔ" and
        // "Érotique" match too; "+18" and "18+" may stand inside brackets.
        private static readonly Regex AdultCategoryNamePattern = new(
            @"\b(adults?|adult[aeo]s?|xxx|porn\w*|erot\w*)\b|\+\s?18\b|\b18\s?\+",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Shows a modal dialog with three cards: language, parental control and app update. It is
        /// built entirely in code, and the class fields are reassigned to its controls. ShowDialog
        /// blocks until the dialog closes. Save keeps the dialog open, and Close or Esc dismisses
        /// it.
        /// </summary>
        private void OpenSettingsWindow()
        {
            var dialog = new Window
            {
                Title = Tr("Settings"),
                Width = 650,
                Height = 720,
                MinWidth = 600,
                MinHeight = 620,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.CanResizeWithGrip,
                Background = new SolidColorBrush(Color.FromRgb(10, 15, 18)),
                Foreground = Brushes.White,
                ShowInTaskbar = false
            };
            ApplyDialogControlTheme(dialog);

            // Row 0 takes all the remaining height for the scrolling cards, and the auto row 1
            // holds the buttons. The Close and Save buttons therefore stay visible however far the
            // content scrolls.
            var outer = new Grid { Margin = new Thickness(24) };
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var content = new StackPanel();
            var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = content };
            Grid.SetRow(scroller, 0);
            outer.Children.Add(scroller);

            content.Children.Add(new TextBlock
            {
                Text = Tr("Settings").ToUpperInvariant(),
                FontSize = 25,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0, 255, 110)),
                Margin = new Thickness(0, 0, 0, 20)
            });

            var languageCard = CreateSettingsCard();
            var languagePanel = new StackPanel();
            languagePanel.Children.Add(CreateSettingsTitle(Tr("Language")));
            languageBox = new ComboBox
            {
                Height = 40,
                FontSize = 14,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(20, 30, 36)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(67, 83, 92)),
                Margin = new Thickness(0, 8, 0, 0)
            };
            // Each item's Tag carries the language code that SaveSettingsAsync reads back. Only
            // the item whose code equals the stored language is preselected.
            foreach (var lang in LocalizationService.Languages)
            {
                var item = new ComboBoxItem { Content = lang.Name, Tag = lang.Code };
                languageBox.Items.Add(item);
                if (lang.Code == _userPreferences.Language) languageBox.SelectedItem = item;
            }
            // When the stored language matches no entry, the first language is selected so the box
            // never opens empty.
            if (languageBox.SelectedIndex < 0) languageBox.SelectedIndex = 0;
            languagePanel.Children.Add(languageBox);
            languageCard.Child = languagePanel;
            content.Children.Add(languageCard);

            var parentalCard = CreateSettingsCard();
            var parentalPanel = new StackPanel();
            parentalPanel.Children.Add(CreateSettingsTitle(Tr("ParentalControl")));
            // The checkbox starts from the stored value. SaveSettingsAsync asks for the current
            // PIN only when the checkbox ends up different from that value.
            parentalEnabled = new CheckBox
            {
                Content = Tr("ParentalBlock"),
                IsChecked = _userPreferences.ParentalControlEnabled,
                FontSize = 14,
                Margin = new Thickness(0, 10, 0, 12)
            };
            parentalPanel.Children.Add(parentalEnabled);
            parentalPanel.Children.Add(new TextBlock { Text = Tr("CurrentPin"), Foreground = Brushes.LightGray });
            // MaxLength 8 matches the upper limit that SaveSettingsAsync enforces on a new PIN.
            currentPin = new PasswordBox { MaxLength = 8, Height = 38, FontSize = 16, Padding = new Thickness(8), Margin = new Thickness(0, 5, 0, 10) };
            parentalPanel.Children.Add(currentPin);
            // Two equal star columns with a fixed 12-pixel gap column between them put the new and
            // confirm boxes side by side. Column 1 stays empty.
            var pinGrid = new Grid();
            pinGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pinGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            pinGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var newPinPanel = new StackPanel();
            newPinPanel.Children.Add(new TextBlock { Text = Tr("NewPin"), Foreground = Brushes.LightGray });
            newPin = new PasswordBox { MaxLength = 8, Height = 38, FontSize = 16, Padding = new Thickness(8), Margin = new Thickness(0, 5, 0, 0) };
            newPinPanel.Children.Add(newPin);
            Grid.SetColumn(newPinPanel, 0);
            pinGrid.Children.Add(newPinPanel);
            var confirmPinPanel = new StackPanel();
            confirmPinPanel.Children.Add(new TextBlock { Text = Tr("ConfirmPin"), Foreground = Brushes.LightGray });
            confirmPin = new PasswordBox { MaxLength = 8, Height = 38, FontSize = 16, Padding = new Thickness(8), Margin = new Thickness(0, 5, 0, 0) };
            confirmPinPanel.Children.Add(confirmPin);
            Grid.SetColumn(confirmPinPanel, 2);
            pinGrid.Children.Add(confirmPinPanel);
            parentalPanel.Children.Add(pinGrid);
            parentalPanel.Children.Add(new TextBlock { Text = Tr("PinRules"), Foreground = Brushes.Gray, FontSize = 12, Margin = new Thickness(0, 7, 0, 0) });
            parentalCard.Child = parentalPanel;
            content.Children.Add(parentalCard);

            var updateCard = CreateSettingsCard();
            var updatePanel = new StackPanel();
            updatePanel.Children.Add(CreateSettingsTitle(Tr("AppUpdate")));
            updatePanel.Children.Add(new TextBlock
            {
                Text = Tr("InstalledVersion") + ": " + _updateService.CurrentVersion,
                Foreground = Brushes.LightGray,
                Margin = new Thickness(0, 7, 0, 10)
            });
            updateStatus = new TextBlock
            {
                Text = string.Empty,
                Foreground = Brushes.LightGray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            updatePanel.Children.Add(updateStatus);
            var updateButtonsPanel = new StackPanel { Orientation = Orientation.Horizontal };
            checkUpdate = new Button
            {
                Content = Tr("CheckUpdates"),
                Height = 38,
                MinWidth = 170,
                Padding = new Thickness(14, 0, 14, 0)
            };
            // The install button stays collapsed until a check reports an available update.
            installUpdate = new Button
            {
                Content = Tr("DownloadInstall"),
                Height = 38,
                MinWidth = 170,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(10, 0, 0, 0),
                Visibility = Visibility.Collapsed
            };
            // Cleared on every opening, so the install button acts only on a manifest found while
            // this dialog is open.
            pendingUpdate = null;
            // The check button is disabled during the request so checks cannot overlap. The
            // install button is hidden until a fresh result is known. The finally block re-enables
            // checking whether the request succeeds or throws.
            checkUpdate.Click += async (_, _) =>
            {
                updateStatus.Text = Tr("CheckingUpdate");
                updateStatus.Foreground = Brushes.LightGray;
                checkUpdate.IsEnabled = false;
                installUpdate.Visibility = Visibility.Collapsed;
                try
                {
                    var result = await _updateService.CheckAsync();
                    // A null pending update means none is available. The message is still shown,
                    // but the install button stays hidden.
                    pendingUpdate = result.UpdateAvailable ? result.Manifest : null;
                    // A failed check shows the service's error text. A success without an update
                    // shows UpToDate, and otherwise the message includes the new version. An
                    // available update is written in white, and the other messages in light gray.
                    updateStatus.Text = !result.Success ? Tr("UpdateError") + ": " + result.Error
                        : pendingUpdate == null ? Tr("UpToDate") : Tr("UpdateAvailable") + ": " + pendingUpdate.Version;
                    updateStatus.Foreground = pendingUpdate == null ? Brushes.LightGray : Brushes.White;
                    installUpdate.Visibility = pendingUpdate == null ? Visibility.Collapsed : Visibility.Visible;
                }
                catch (Exception ex)
                {
                    // The install button was collapsed before the call, so after an exception it
                    // stays hidden whatever `pendingUpdate` still holds.
                    updateStatus.Text = Tr("UpdateError") + ": " + ex.Message;
                    updateStatus.Foreground = Brushes.OrangeRed;
                }
                finally
                {
                    checkUpdate.IsEnabled = true;
                }
            };
            // The steps are: ask for confirmation, download with a progress display, wait for
            // `_playerUiTask`, then hand the zip to the installer and close the main window. Both
            // buttons are disabled for the whole run.
            installUpdate.Click += async (_, _) =>
            {
                // Declining the confirmation returns before any button is disabled, so the dialog
                // stays usable.
                if (pendingUpdate == null) return;
                if (MessageBox.Show(
                        Trf("UpdateConfirmMessage", _updateService.CurrentVersion, pendingUpdate.Version),
                        Tr("UpdateConfirmTitle"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                updateStatus.Text = Tr("DownloadingUpdate");
                updateStatus.Foreground = Brushes.LightGray;
                checkUpdate.IsEnabled = false;
                installUpdate.IsEnabled = false;
                try
                {
                    // The Progress callback turns a fraction into a percentage; for example 0.427
                    // becomes "43%". Progress is created on the UI thread, so its callbacks are
                    // posted back to that thread and may set the TextBlock.
                    var progress = new Progress<double>(value =>
                    {
                        updateStatus.Text = Tr("DownloadingUpdate") + $" {(value * 100):0}%";
                    });
                    var zipPath = await _updateService.DownloadAsync(pendingUpdate, progress);
                    updateStatus.Text = Tr("UpdateInstalling");
                    // InstallAndRestart runs only after `_playerUiTask` has completed. A fault in
                    // that task lands in the catch below like a download failure.
                    await _playerUiTask;
                    _updateService.InstallAndRestart(zipPath);
                    // This closes the main window, not the settings dialog. The dialog is owned by
                    // the main window and closes with it.
                    Close();
                }
                catch (Exception ex)
                {
                    // On failure both buttons are re-enabled and `pendingUpdate` is kept, so the
                    // same update can be tried again.
                    updateStatus.Text = Tr("UpdateError") + ": " + ex.Message;
                    updateStatus.Foreground = Brushes.OrangeRed;
                    checkUpdate.IsEnabled = true;
                    installUpdate.IsEnabled = true;
                }
            };
            updateButtonsPanel.Children.Add(checkUpdate);
            updateButtonsPanel.Children.Add(installUpdate);
            updatePanel.Children.Add(updateButtonsPanel);
            updateCard.Child = updatePanel;
            content.Children.Add(updateCard);

            // This shows the outcome of Save. It is orange-red for errors and turns green once a
            // save succeeds.
            statusText = new TextBlock { Text = string.Empty, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.OrangeRed, Margin = new Thickness(0, 10, 0, 0) };
            content.Children.Add(statusText);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            Grid.SetRow(buttons, 1);
            outer.Children.Add(buttons);

            // IsCancel makes Esc press Close, and IsDefault makes Enter press Save.
            var cancel = new Button { Content = Tr("Close").ToUpperInvariant(), Width = 110, Height = 40, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
            var save = new Button { Content = Tr("Save").ToUpperInvariant(), Width = 120, Height = 40, IsDefault = true };
            // Save is awaited in the handler but does not close the dialog. SaveSettingsAsync
            // reports the result in `statusText`.
            save.Click += async (_, _) => await SaveSettingsAsync(dialog);
            cancel.Click += (_, _) => dialog.Close();
            buttons.Children.Add(cancel);
            buttons.Children.Add(save);

            dialog.Content = outer;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Saves the settings dialog. Turning parental control on or off, or setting a new PIN,
        /// needs the current PIN; a new PIN has 4 to 8 digits and is typed twice alike. The dialog
        /// stays open and shows the result in statusText.
        /// </summary>
        private async Task SaveSettingsAsync(Window dialog)
        {
            // The colour is reset first, so an error after an earlier successful save does not
            // show in green.
            statusText.Foreground = Brushes.OrangeRed;
            // If the selection has no string Tag, the stored language is kept.
            var language = (languageBox.SelectedItem as ComboBoxItem)?.Tag as string ?? _userPreferences.Language;
            var parentalOn = parentalEnabled.IsChecked == true;
            // Typing into either box counts as a PIN change. For example, an empty new PIN with
            // "1234" in the confirm box fails as InvalidNewPin below.
            var changesPin = newPin.Password.Length > 0 || confirmPin.Password.Length > 0;

            // Changing only the language saves without a PIN. A changed parental checkbox or a PIN
            // change needs VerifyPin to accept the current PIN. Every check returns before
            // anything is changed, so a rejected save leaves the preferences untouched.
            if ((parentalOn != _userPreferences.ParentalControlEnabled || changesPin) &&
                !_userPreferencesService.VerifyPin(_userPreferences, currentPin.Password))
            {
                statusText.Text = Tr("CurrentPinRequired");
                return;
            }

            if (changesPin)
            {
                // A new PIN must be 4 to 8 ASCII digits. For example, "123" is too short, "12a4"
                // has a letter, and full-width digits fail IsAsciiDigit.
                if (newPin.Password.Length is < 4 or > 8 || !newPin.Password.All(char.IsAsciiDigit))
                {
                    statusText.Text = Tr("InvalidNewPin");
                    return;
                }

                if (newPin.Password != confirmPin.Password)
                {
                    statusText.Text = Tr("PinsMismatch");
                    return;
                }

                _userPreferencesService.SetPin(_userPreferences, newPin.Password);
            }

            _userPreferences.Language = language;
            _userPreferences.ParentalControlEnabled = parentalOn;
            // The write runs on a thread pool thread. After the await the method continues on the
            // UI thread, which the control updates below require.
            await Task.Run(() => _userPreferencesService.Save(_userPreferences));

            // The PIN boxes are emptied so a second Save does not ask for the PIN again.
            currentPin.Clear();
            newPin.Clear();
            confirmPin.Clear();
            // The lock is recomputed from the new preference. Turning parental control off unlocks
            // at once, and turning it on locks again unless a section is unlocked.
            RefreshAdultLockState();
            ApplyLanguage();
            // ApplyLanguage updates the main window. The dialog is a separate window, so its
            // visual tree is translated here as well.
            LocalizationService.ApplyToVisualTree(dialog, _userPreferences.Language);
            statusText.Text = Tr("SettingsSaved");
            statusText.Foreground = new SolidColorBrush(Color.FromRgb(0, 255, 110));
        }

        /// <summary>
        /// Each call returns a new Border, because a WPF element can have only one parent.
        /// </summary>
        private static Border CreateSettingsCard()
        {
            return new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(18, 26, 30)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(48, 61, 67)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 14)
            };
        }

        private static TextBlock CreateSettingsTitle(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
            };
        }

        /// <summary>
        /// Dark ComboBox template for the dialogs: a toggle button covering the whole box opens the
        /// drop-down, the selected item is shown over it, and PART_Popup lists the items.
        /// </summary>
        private static ControlTemplate CreateCydatorComboBoxTemplate()
        {
            // The frozen arrow geometry is immutable and can be shared by every control built from
            // this template.
            var arrow = Geometry.Parse("M 0 0 L 4 4 L 8 0 Z");
            arrow.Freeze();

            // The drop-down toggle uses its own template: a Grid holding a rounded Border that
            // takes the background and border of the templated control, with the arrow drawn on
            // the right.
            var toggleTemplate = new ControlTemplate(typeof(ToggleButton));
            var toggleRoot = new FrameworkElementFactory(typeof(Grid));
            var toggleBorder = new FrameworkElementFactory(typeof(Border));
            toggleBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            toggleBorder.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            toggleBorder.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            toggleBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            toggleRoot.AppendChild(toggleBorder);
            var toggleArrow = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            toggleArrow.SetValue(System.Windows.Shapes.Path.DataProperty, arrow);
            toggleArrow.SetValue(System.Windows.Shapes.Shape.FillProperty, Brushes.White);
            toggleArrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            toggleArrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            toggleArrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0));
            toggleRoot.AppendChild(toggleArrow);
            toggleTemplate.VisualTree = toggleRoot;

            var template = new ControlTemplate(typeof(ComboBox));
            var root = new FrameworkElementFactory(typeof(Grid));
            root.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

            var toggle = new FrameworkElementFactory(typeof(ToggleButton));
            toggle.SetValue(Control.TemplateProperty, toggleTemplate);
            toggle.SetValue(UIElement.FocusableProperty, false);
            // ClickMode.Press opens the drop-down on mouse-down instead of on release. Focusable
            // false leaves keyboard focus on the ComboBox.
            toggle.SetValue(ButtonBase.ClickModeProperty, ClickMode.Press);
            toggle.SetValue(Control.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            toggle.SetValue(Control.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            toggle.SetValue(Control.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            // The two-way binding to IsDropDownOpen means a click on the toggle opens the list.
            // When the ComboBox closes the list, the toggle is unchecked again.
            toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(ComboBox.IsDropDownOpen))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay
            });
            root.AppendChild(toggle);

            var selection = new FrameworkElementFactory(typeof(ContentPresenter));
            selection.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemProperty));
            selection.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemTemplateProperty));
            selection.SetValue(ContentPresenter.ContentStringFormatProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemStringFormatProperty));
            selection.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            selection.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            selection.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
            // The selection presenter ignores hit testing, so clicks on the shown item fall
            // through to the toggle underneath.
            selection.SetValue(UIElement.IsHitTestVisibleProperty, false);
            root.AppendChild(selection);

            // ComboBox looks up a template part named PART_Popup for its drop-down, so the name
            // must stay exactly this.
            var popup = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            // AllowsTransparency lets the popup draw its own border and background.
            popup.SetValue(Popup.AllowsTransparencyProperty, true);
            popup.SetValue(UIElement.FocusableProperty, false);
            popup.SetBinding(Popup.IsOpenProperty, new Binding(nameof(ComboBox.IsDropDownOpen))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay
            });
            var dropDown = new FrameworkElementFactory(typeof(Border));
            dropDown.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(20, 30, 36)));
            dropDown.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(67, 83, 92)));
            dropDown.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            dropDown.SetValue(FrameworkElement.MaxHeightProperty, new TemplateBindingExtension(ComboBox.MaxDropDownHeightProperty));
            // The drop-down is at least as wide as the ComboBox because its MinWidth follows the
            // box's ActualWidth. It can grow wider for long items.
            dropDown.SetBinding(FrameworkElement.MinWidthProperty, new Binding(nameof(FrameworkElement.ActualWidth))
            {
                RelativeSource = RelativeSource.TemplatedParent
            });
            var scroller = new FrameworkElementFactory(typeof(ScrollViewer));
            scroller.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            var items = new FrameworkElementFactory(typeof(ItemsPresenter));
            // Contained keeps arrow-key navigation inside the list instead of moving focus out of
            // the drop-down.
            items.SetValue(KeyboardNavigation.DirectionalNavigationProperty, KeyboardNavigationMode.Contained);
            scroller.AppendChild(items);
            dropDown.AppendChild(scroller);
            popup.AppendChild(dropDown);
            root.AppendChild(popup);

            template.VisualTree = root;
            return template;
        }

        /// <summary>
        /// A category is adult when its name holds one of the usual words of the four languages:
        /// adult/adults, adulto(s)/adulta(s), adulte(s), xxx, +18 or 18+, a word starting with
        /// "porn" or "erot". Case and accents are ignored and only whole words count.
        /// </summary>
        private static bool IsAdultCategoryName(string? name)
        {
            // Null, empty and blank names never count as adult.
            if (string.IsNullOrWhiteSpace(name)) return false;
            // FormD splits each accented letter into a base letter plus combining marks, and
            // dropping the NonSpacingMark characters keeps only the base. For example, "PORNÔ"
            // becomes "PORNO", then "porno", which matches porn\w*.
            var plain = string.Concat(name.Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark));
            // The pattern needs word boundaries. "+18" matches in "Canais +18", while "2018+" does
            // not match because there is no boundary before the "18".
            return AdultCategoryNamePattern.IsMatch(plain.ToLowerInvariant());
        }

        /// <summary>
        /// Remembers the adult category ids of a freshly loaded section and marks its items, so a
        /// copy kept in favourites stays protected.
        /// </summary>
        private void RegisterAdultContent(string section, List<CategoryItem> categories, List<MediaItem> media)
        {
            // The ids are compared without regard to case, so a media item whose CategoryId
            // differs only in case still counts as adult.
            var ids = categories
                .Where(category => IsAdultCategoryName(category.Name))
                .Select(category => category.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The set replaces any earlier one for the section, so a reload drops categories that
            // are no longer adult.
            _adultCategoryIds[section] = ids;
            // Every item is given a value, true or false. A reloaded item therefore loses its mark
            // when its category no longer matches.
            foreach (var item in media)
                item.IsAdult = ids.Contains(item.CategoryId);
        }

        /// <summary>
        /// The stored IsAdult mark is checked first. Otherwise the item is looked up in its
        /// section's category set, and a section that has not been registered gives false.
        /// </summary>
        private bool IsAdultMedia(MediaItem item)
        {
            if (item.IsAdult) return true;
            // Every type other than Live and Movie is looked up under "series".
            var section = item.Type switch
            {
                MediaType.Live => "live",
                MediaType.Movie => "movie",
                _ => "series"
            };
            return _adultCategoryIds.TryGetValue(section, out var ids) && ids.Contains(item.CategoryId);
        }

        /// <summary>
        /// Returns true without asking when parental control is off, adult content is already
        /// unlocked or the item is not adult. Otherwise it returns the outcome of the PIN prompt.
        /// </summary>
        private bool EnsureAdultAccess(MediaItem item)
        {
            if (!_userPreferences.ParentalControlEnabled || _adultUnlocked || !IsAdultMedia(item)) return true;
            return RequestAdultAccess();
        }

        /// <summary>
        /// Asks for the parental PIN in a modal dialog. A wrong PIN keeps the dialog open; the right
        /// one unlocks adult content until the current section is left.
        /// </summary>
        private bool RequestAdultAccess()
        {
            var dialog = CreateSmallDialog(Tr("ProtectedContent"), this);

            var content = new StackPanel { Margin = new Thickness(24) };
            content.Children.Add(new TextBlock
            {
                Text = Tr("ProtectedContent"),
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0, 255, 110)),
                Margin = new Thickness(0, 0, 0, 12)
            });
            content.Children.Add(new TextBlock { Text = Tr("AdultPinPrompt"), TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightGray });
            var pinBox = new PasswordBox { MaxLength = 8, Height = 38, FontSize = 16, Margin = new Thickness(0, 12, 0, 0) };
            content.Children.Add(pinBox);
            var error = new TextBlock { Text = string.Empty, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.OrangeRed, Margin = new Thickness(0, 8, 0, 0) };
            content.Children.Add(error);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            var cancel = new Button { Content = Tr("Cancel"), Width = 110, Height = 40, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
            var unlock = new Button { Content = Tr("Unlock"), Width = 120, Height = 40, IsDefault = true };
            // A correct PIN sets DialogResult, which closes the modal dialog with true. A wrong
            // one clears the box and keeps focus there for another try.
            unlock.Click += (_, _) =>
            {
                if (_userPreferencesService.VerifyPin(_userPreferences, pinBox.Password))
                {
                    dialog.DialogResult = true;
                    return;
                }

                error.Text = Tr("WrongPin");
                pinBox.Clear();
                pinBox.Focus();
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(unlock);
            content.Children.Add(buttons);

            dialog.Content = content;
            // Focus is set once the dialog has loaded, so the user can type the PIN at once.
            dialog.Loaded += (_, _) => pinBox.Focus();
            // Cancel, Esc or closing the window returns false and leaves the lock state unchanged.
            if (dialog.ShowDialog() != true) return false;

            // The unlock is tied to the section open at that moment. MarkAdultSectionEntered drops
            // it once another section is entered.
            _adultUnlockedSection = _section;
            _adultUnlocked = true;
            return true;
        }

        /// <summary>
        /// Entering another section than the one unlocked locks adult content again.
        /// </summary>
        private void MarkAdultSectionEntered()
        {
            // For example, after unlocking in "movie", entering "live" clears the unlock. Entering
            // "movie" again keeps it.
            if (_adultUnlockedSection != _section) _adultUnlockedSection = null;
            RefreshAdultLockState();
        }

        /// <summary>
        /// Leaving a section always drops the unlock, whatever section it belonged to.
        /// </summary>
        private void MarkAdultSectionLeft()
        {
            _adultUnlockedSection = null;
            RefreshAdultLockState();
        }

        /// <summary>
        /// With parental control off nothing is locked; otherwise only a PIN typed in the current
        /// section unlocks.
        /// </summary>
        private void RefreshAdultLockState()
        {
            // For example, with parental control on and `_adultUnlockedSection` set to "movie`,
            // the result is true. The same state with the section null gives false.
            _adultUnlocked = !_userPreferences.ParentalControlEnabled || _adultUnlockedSection != null;
        }

        /// <summary>
        /// Sign-in and sign-out lock adult content again and forget the previous catalogues' adult
        /// categories.
        /// </summary>
        private void ResetAdultAccess()
        {
            _adultUnlockedSection = null;
            // The adult sets of the previous catalogues are removed. Items loaded afterwards are
            // judged only by their own IsAdult mark until RegisterAdultContent runs again.
            _adultCategoryIds.Clear();
            RefreshAdultLockState();
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            ClearCurrentAccessAndReturnToLogin();
        }

        private void ClearCurrentAccessAndReturnToLogin()
        {
            // Progress is saved first, while the player still holds the current item. Clearing the
            // player first would leave nothing to save.
            SaveCurrentProgress();
            _player.Clear();
            DetachMainVideoView();
            _session = null;
            _availableSessions.Clear();
            _loginAccesses.Clear();
            _currentLoginAccess = null;
            ResetAdultAccess();
            _categories.Clear();
            _allMedia.Clear();
            _filteredMedia.Clear();
            _seriesEpisodes.Clear();
            _selectedMedia = null;
            _selectedEpisode = null;
            // The next sign-in starts from the home section with no selection and no adult unlock.
            _section = "home";

            AppView.Visibility = Visibility.Collapsed;
            LoginView.Visibility = Visibility.Visible;
            AutoLoginOverlay.Visibility = Visibility.Collapsed;
            // Both the hidden and the visible password inputs are cleared, and the hidden one is
            // shown again. The password is therefore never left in either field.
            PasswordBox.Password = string.Empty;
            VisiblePasswordBox.Text = string.Empty;
            _passwordVisible = false;
            VisiblePasswordBox.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            LoginStatusText.Text = string.Empty;
            ShowIdle(null);
            ApplyLanguage();
        }

        private void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            // Play and pause requests are ignored while the player is recovering or busy.
            if (_player.IsRecovering || _player.IsBusy) return;
            _player.TogglePlayPause();
        }

        private void SeekBack_Click(object sender, RoutedEventArgs e)
        {
            if (_player.IsRecovering || _player.IsBusy) return;
            _player.SeekBackward(_settings.SeekSeconds);
        }

        private void SeekForward_Click(object sender, RoutedEventArgs e)
        {
            if (_player.IsRecovering || _player.IsBusy) return;
            _player.SeekForward(_settings.SeekSeconds);
        }

        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The IsLoaded check skips events raised during window initialisation. The
            // `_updatingVolume` flag ignores any ValueChanged that arrives while this handler is
            // still applying a value.
            if (!IsLoaded || _updatingVolume) return;
            _updatingVolume = true;
            try
            {
                // Moving the slider always unmutes. The cast truncates, so 49.9 becomes volume 49.
                _player.SetMute(false);
                _player.SetVolume((int)e.NewValue);
            }
            finally
            {
                _updatingVolume = false;
            }
        }

        private void ProgressSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Timer_Tick sets `_updatingSlider` while it moves the slider itself, so its position
            // updates do not seek.
            if (!IsLoaded || _updatingSlider) return;
            var duration = _player.DurationMilliseconds;
            if (duration <= 0) return;
            // The slider runs from 0 to 100 percent. For example, a value of 25 on a 3,600,000 ms
            // item seeks to 900,000 ms. A duration of zero or less means there is nothing to seek
            // in.
            long position = (long)(duration * ProgressSlider.Value / 100.0);
            _player.SeekTo(position);
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            if (!_isFullscreen)
            {
                // Outside fullscreen, the live and favourites sections keep the player controls
                // and the arrow cursor visible on every tick.
                if (_section == "live" || _section == "favorites")
                {
                    PlayerControlsPanel.Visibility = Visibility.Visible;
                    Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }

            var position = _player.PositionMilliseconds;
            var duration = _player.DurationMilliseconds;
            // Live items show a live label instead of a position and duration.
            var timeText = _player.CurrentItem?.Type == MediaType.Live
                ? "● " + Tr("Live")
                : FormatTime(position) + " / " + FormatTime(duration);
            TimeText.Text = timeText;
            if (_isFullscreen)
                UpdateFullscreenControlsWindow();

            if (duration > 0 && _player.CurrentItem?.Type != MediaType.Live)
            {
                // The percentage is clamped to 0–100. For example, a position of 90,000 ms with a
                // duration of 60,000 ms would give 150 and is shown as 100.
                var percent = Math.Clamp((double)position / duration * 100.0, 0, 100);
                _updatingSlider = true;
                ProgressSlider.Value = percent;
                _updatingSlider = false;
            }

            if (_player.CurrentItem != null && _player.CurrentItem.Type != MediaType.Live)
            {
                // Progress is written at most once every 8 seconds while a non-live item is
                // loaded.
                if ((DateTime.Now - _lastProgressSave).TotalSeconds >= 8)
                {
                    SaveCurrentProgress();
                    _lastProgressSave = DateTime.Now;
                }
            }
        }

        private void SaveCurrentProgress()
        {
            var item = _player.CurrentItem;
            // Nothing is saved for live items, when no item is loaded, or while the duration is
            // still unknown (zero or less).
            if (item == null || item.Type == MediaType.Live) return;

            var duration = _player.DurationMilliseconds;
            if (duration <= 0) return;

            _historyService.SaveProgress(item, _player.PositionMilliseconds, duration);
            SaveScopedProgressSnapshot(item);

            var groupKey = BuildContinueWatchingGroupKey(item);
            // SavePlayerUiState runs only when the item's group key was in the hidden set and has
            // just been removed from it. Otherwise nothing more is written.
            if (GetCurrentHiddenContinueKeys().Remove(groupKey))
                SavePlayerUiState();
        }

        private async void Pip_Click(object sender, RoutedEventArgs e)
        {
            // PiP is toggled only when an item is loaded and the player has a non-blank URL.
            if (_player.CurrentItem == null || string.IsNullOrWhiteSpace(_player.CurrentUrl))
                return;

            if (_isPipMode)
                await ExitInternalPipAsync();
            else
                await EnterInternalPipAsync();
        }

        private async System.Threading.Tasks.Task EnterInternalPipAsync()
        {
            // A second call while PiP is already on, or a call with nothing loaded, does nothing.
            if (_isPipMode || _player.CurrentItem == null)
                return;

            // The fullscreen state is remembered so that leaving PiP can return to fullscreen.
            // Fullscreen is left with restorePlayerHost false before the window is reshaped.
            _pipWasFullscreen = _isFullscreen;
            if (_isFullscreen)
                await ExitFullscreenAsync(restorePlayerHost: false);

            _isPipMode = true;
            // Every window and layout value changed below is stored here first.
            // ExitInternalPipAsync puts them back from these fields.
            _pipOldWindowStyle = WindowStyle;
            _pipOldWindowState = WindowState;
            _pipOldResizeMode = ResizeMode;
            _pipOldTopmost = Topmost;
            _pipOldLeft = Left;
            _pipOldTop = Top;
            _pipOldWidth = Width;
            _pipOldHeight = Height;
            _pipOldMinWidth = MinWidth;
            _pipOldMinHeight = MinHeight;
            _pipOldBrowserMargin = BrowserView.Margin;
            _pipOldBrowserContentMargin = BrowserContentGrid.Margin;
            _pipOldAppTopRowHeight = AppView.RowDefinitions[0].Height;
            _pipOldBrowserHeaderRowHeight = BrowserView.RowDefinitions[0].Height;

            // The top-bar and header rows shrink to zero height, so the player fills the small
            // window.
            AppView.RowDefinitions[0].Height = new GridLength(0);
            BrowserView.RowDefinitions[0].Height = new GridLength(0);

            TopBar.Visibility = Visibility.Collapsed;
            BrowserHeader.Visibility = Visibility.Collapsed;
            CategoriesPanel.Visibility = Visibility.Collapsed;
            MediaPanel.Visibility = Visibility.Collapsed;
            HomeView.Visibility = Visibility.Collapsed;
            DetailsView.Visibility = Visibility.Collapsed;
            SimpleView.Visibility = Visibility.Collapsed;
            BrowserView.Visibility = Visibility.Visible;
            BrowserView.Margin = new Thickness(0);
            BrowserContentGrid.Margin = new Thickness(0);
            // The player panel is set to column 0 spanning three columns, so it covers the whole
            // browser grid.
            Grid.SetColumn(PlayerPanel, 0);
            Grid.SetColumnSpan(PlayerPanel, 3);
            PlayerPanel.Margin = new Thickness(0);
            PlayerPanel.CornerRadius = new CornerRadius(0);
            PlayerPanel.Visibility = Visibility.Visible;
            PlayerInfoPanel.Visibility = Visibility.Collapsed;
            PlayerControlsPanel.Visibility = Visibility.Visible;

            PipButton.Content = "↩ " + Tr("Return");
            PipDragHandle.Visibility = Visibility.Visible;
            // The window is returned to Normal before the size and position are set, because those
            // apply to the restored window bounds.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            Topmost = true;
            MinWidth = 360;
            MinHeight = 220;
            Width = 540;
            Height = 360;
            var workArea = SystemParameters.WorkArea;
            // The window is placed at the bottom right with an 18-pixel gap. For example, in a
            // work area 1920 wide it goes to Left = 1920 − 540 − 18 = 1362. Math.Max keeps the
            // window inside the work area when it is larger than the space.
            Left = Math.Max(workArea.Left, workArea.Right - Width - 18);
            Top = Math.Max(workArea.Top, workArea.Bottom - Height - 18);
            Activate();
        }

        private void PipDragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_isPipMode || e.ChangedButton != MouseButton.Left)
                return;

            // DragMove throws when the left button is no longer pressed, and the empty catch
            // ignores that.
            try
            {
                DragMove();
            }
            catch
            {
            }
        }

        private async System.Threading.Tasks.Task ExitInternalPipAsync()
        {
            if (!_isPipMode)
                return;

            // The window is first set to Normal. Style, limits, size and position are restored
            // before the stored WindowState, so a maximised window gets its earlier normal bounds
            // back before it is maximised again.
            _isPipMode = false;
            WindowState = WindowState.Normal;
            WindowStyle = _pipOldWindowStyle;
            ResizeMode = _pipOldResizeMode;
            Topmost = _pipOldTopmost;
            MinWidth = _pipOldMinWidth;
            MinHeight = _pipOldMinHeight;
            Width = _pipOldWidth;
            Height = _pipOldHeight;
            Left = _pipOldLeft;
            Top = _pipOldTop;
            RestoreDockedLayout(_pipOldAppTopRowHeight, _pipOldBrowserHeaderRowHeight, _pipOldBrowserMargin, _pipOldBrowserContentMargin);
            PipButton.Content = "PIP";
            PipDragHandle.Visibility = Visibility.Collapsed;
            WindowState = _pipOldWindowState;

            // Yielding at Render priority lets the restored layout render before fullscreen is
            // entered again.
            await Dispatcher.Yield(DispatcherPriority.Render);

            // PiP entered from fullscreen returns to fullscreen, keeping its return state, as long
            // as an item is still loaded. The flag is reset on every path.
            if (_pipWasFullscreen && _player.CurrentItem != null)
            {
                _pipWasFullscreen = false;
                EnterFullscreen(preserveReturnState: true);
            }
            else
            {
                _pipWasFullscreen = false;
                // Live and favourites show the docked player. In other sections a non-live item
                // goes to fullscreen without a stored return state.
                if (_section == "live" || _section == "favorites")
                {
                    BrowserView.Visibility = Visibility.Visible;
                    PlayerPanel.Visibility = Visibility.Visible;
                }
                else if (_player.CurrentItem != null && _player.CurrentItem.Type != MediaType.Live)
                {
                    EnterFullscreen(preserveReturnState: false);
                }
            }
        }
    }
}
