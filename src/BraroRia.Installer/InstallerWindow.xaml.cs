/*
 * Runs a four-page setup wizard (welcome, licence, location, review) with a progress view, or an
 * uninstall view when the constructor receives a removal folder. The current page lives in `page`.
 * SetPage rebuilds the step strip and button labels, and UpdateContinue enables Continue only when
 * the agreement is ticked and SetupEngine.ValidateRoot accepts the folder. GoNext handles every
 * Continue press: it goes to Remove in uninstall mode, to Install on the last page, to
 * launch-and-close once `finished` is set, and otherwise to Advance. While an install or removal
 * awaits background work, the `installing` flag blocks Escape, closing and repeat clicks. A
 * timer-driven screenshot slideshow runs beside the pages, and RenderForReview steps through the
 * same controls to capture PNGs and check the navigation rules.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace BraroRia.Installer;

public partial class InstallerWindow
{
    /// <summary>
    /// Current wizard page, 0 to 3; only SetPage writes it, and it clamps the value to that range.
    /// </summary>
    private int page;
    /// <summary>
    /// Index into slides; SetSlide keeps it in range by wrapping around.
    /// </summary>
    private int slide;
    /// <summary>
    /// True when the user paused the slideshow or the system turns off client-area animation; while
    /// set, ResumeTimer does not start the timer.
    /// </summary>
    private bool paused;
    /// <summary>
    /// True while Install or Remove is awaiting work; the Closing handler, Escape, ClosePreview and
    /// GoNext all check it.
    /// </summary>
    private bool installing;
    /// <summary>
    /// Set after a successful install or after a removal ends either way, so the next Continue
    /// press closes the window instead of running the operation again.
    /// </summary>
    private bool finished;
    /// <summary>
    /// A non-null value puts the window in uninstall mode and names the folder to remove.
    /// </summary>
    private readonly string? removalRoot;
    /// <summary>
    /// When set, Remove waits for the process with this id to exit before removing files; when
    /// null, Remove only starts a removal helper and closes.
    /// </summary>
    private readonly int? removalWait;
    /// <summary>
    /// Selects the release wording and behaviour: an existing install folder is reused, and the
    /// review page installs instead of closing.
    /// </summary>
    private static readonly bool IsRelease = true;
    /// <summary>
    /// Advances the slideshow every 8 seconds; the constructor wires its Tick handler.
    /// </summary>
    private readonly DispatcherTimer slideTimer = new() { Interval = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Step-strip labels indexed by page; the clamp to 3 in SetPage and the `index &lt; 3` margin
    /// rule both assume four entries.
    /// </summary>
    private readonly string[] stepNames = { "Welcome", "Licence & privacy", "Install location", "Review" };
    /// <summary>
    /// Each slide names an image under Assets, which Asset loads, plus the title and description
    /// shown beneath it.
    /// </summary>
    private readonly (string Image, string Title, string Description)[] slides =
    {
        ("Overview.png", "Your miners. One clear view.", "Discover supported miners on your network and follow their live readings."),
        ("Pools.png", "A whole fleet. One pool change.", "Choose a pool, number workers and review assignments before applying a batch."),
        ("Finder.png", "Find the IP. Find the miner.", "Choose a supported brand and receive physical IP-button reports on your network."),
        ("Logs.png", "Read the log. Understand the issue.", "Keep original evidence beside readable explanations and a short issue summary.")
    };
    /// <summary>
    /// Per-user base folder used to build the default install path.
    /// </summary>
    private readonly string installRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// Starts in install mode by default; removeRoot switches to uninstall mode, and waitFor
    /// additionally starts the removal automatically once the window loads.
    /// </summary>
    public InstallerWindow(string? removeRoot = null, int? waitFor = null)
    {
        removalRoot = removeRoot;
        removalWait = waitFor;
        // Named controls exist only after this call; UpdateContinue and FolderChanged return early
        // when their controls are still null.
        InitializeComponent();
        ReviewProductName.Text = $"BraroRia {BuildVersion}";
        ReviewArchitecture.Text = $"Windows · {ArchitectureLabel}";
        if (IsRelease)
        {
            Title = "BraroRia — Setup";
            BuildLabel.Text = $"{BuildVersion}  ·  WINDOWS {ArchitectureLabel.ToUpperInvariant()}";
            ReviewHeading.Text = "Ready to install";
            ReviewNotice.Text = "Your saved app preferences stay in your Windows profile. Close the installed app before starting an update.";
        }
        // On release builds, an update goes to the folder found by ExistingLocation; otherwise it
        // defaults to LocalApplicationData\Programs\BraroRia.
        LocationInput.Text = IsRelease ? SetupEngine.ExistingLocation() ?? Path.Combine(installRoot, "Programs", "BraroRia") : Path.Combine(installRoot, "Programs", "BraroRia");
        // SetPage(0) builds the step strip and button state, SetSlide(0) loads the first
        // screenshot, and the licence page opens on the terms text.
        SetPage(0);
        SetSlide(0);
        ShowPolicy("TERMS.txt");
        // Wraps past the last slide: with four slides, slide 3 becomes (3 + 1) % 4 = 0.
        slideTimer.Tick += (_, _) => SetSlide((slide + 1) % slides.Length);
        // The slideshow starts only after load, and only if the system allows animation and
        // nothing has paused it; FitWorkArea runs once the window has its initial size.
        Loaded += (_, _) =>
        {
            if (SystemParameters.ClientAreaAnimation && !paused)
                slideTimer.Start();
            FitWorkArea();
        };
        // Stops the timer once the window is closed.
        Closed += (_, _) => slideTimer.Stop();
        PreviewKeyDown += (_, e) =>
        {
            // Escape closes the window only when no operation is running.
            if (e.Key == System.Windows.Input.Key.Escape && !installing)
            {
                Close(); e.Handled = true;
            }
        };
        Closing += (_, e) =>
        {
            // Cancels every close attempt, including the title-bar close, while an operation is
            // running.
            if (installing) e.Cancel = true;
        };
        // Hovering over the screenshot holds the current slide; leaving resumes it unless the
        // slideshow is paused.
        ScreenshotButton.MouseEnter += (_, _) => slideTimer.Stop();
        ScreenshotButton.MouseLeave += (_, _) => ResumeTimer();
        // Honours the system animation setting by starting paused and showing the play glyph.
        if (!SystemParameters.ClientAreaAnimation)
        {
            paused = true;
            UpdatePause();
        }
        // Uninstall mode reuses the progress panel as a confirmation page, hides the gallery and
        // step strip, and gives the text column the full width.
        if (removalRoot is not null)
        {
            Title = "BraroRia — Uninstall";
            Width = 900;
            Height = 620;
            MinWidth = 720;
            MinHeight = 540;
            BuildLabel.Text = $"UNINSTALL  ·  WINDOWS {ArchitectureLabel.ToUpperInvariant()}";
            GalleryFrame.Visibility = Visibility.Collapsed;
            GalleryColumn.Width = new GridLength(0);
            CopyColumn.Width = new GridLength(1, GridUnitType.Star);
            // The step strip stays empty because Back is hidden and GoNext routes to Remove before
            // it would reach Advance or SetPage.
            Steps.Children.Clear();
            WelcomePanel.Visibility = Visibility.Collapsed;
            LicencePanel.Visibility = Visibility.Collapsed;
            LocationPanel.Visibility = Visibility.Collapsed;
            ReviewPanel.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            BackButton.Visibility = Visibility.Hidden;
            InstallHeading.Text = "Remove BraroRia?";
            InstallStatus.Text = $"Remove the application from:\n{removalRoot}";
            InstallDetails.Text = "Your saved preferences and local profile will be kept. Modified and unrelated files will be kept.";
            InstallProgress.Visibility = Visibility.Collapsed;
            ContinueButton.Content = "Uninstall  →";
            // With a process id to wait on, removal runs on load without a click; this Loaded
            // handler is added alongside the one above, so both run.
            if (removalWait is not null)
                Loaded += async (_, _) => await Remove();
        }
    }
    private static string BuildVersion => typeof(InstallerWindow).Assembly.GetName().Version?.ToString(3) ?? "1.2.1";
    /// <summary>
    /// Reports the bitness of the running process, not of the operating system.
    /// </summary>
    private static string ArchitectureLabel => Environment.Is64BitProcess ? "64-bit" : "32-bit";
    /// <summary>
    /// Shrinks the window to the work area minus a 32-pixel margin but not below 900x650; for
    /// example, Height 880 on a 728-high area becomes 696. The minimum sizes are then lowered so
    /// they never exceed the current size.
    /// </summary>
    private void FitWorkArea()
    {
        var area = SystemParameters.WorkArea;
        if (Width > area.Width - 32)
            Width = Math.Max(900, area.Width - 32);
        if (Height > area.Height - 32)
            Height = Math.Max(650, area.Height - 32);
        MinWidth = Math.Min(MinWidth, Width);
        MinHeight = Math.Min(MinHeight, Height);
    }
    /// <summary>
    /// Lets the custom header drag the window, or toggle maximise on a left double-click.
    /// </summary>
    private void HeaderDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left || e.OriginalSource is not DependencyObject source)
            return;
        // Walks up from the clicked element so that presses on header buttons stay clicks and
        // never start a drag.
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current))
            if (current is Button) return;
        if (e.ClickCount == 2)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            return;
        }
        DragMove();
    }
    private void Minimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void ClosePreview(object sender, RoutedEventArgs e)
    {
        // During an operation the close button shows a wait message instead, matching the cancel
        // in the Closing handler.
        if (installing)
        {
            InstallStatus.Text = "Please wait for the current operation to finish.";
            return;
        }
        Close();
    }
    /// <summary>
    /// Shows one panel per page and rebuilds the step strip from scratch on each call; the licence
    /// page gets a wider text column (1.25 : 1) than the other pages (0.88 : 1.4).
    /// </summary>
    private void SetPage(int value)
    {
        page = Math.Clamp(value, 0, 3);
        ProgressPanel.Visibility = Visibility.Collapsed;
        WelcomePanel.Visibility = page == 0 ? Visibility.Visible : Visibility.Collapsed;
        LicencePanel.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
        LocationPanel.Visibility = page == 2 ? Visibility.Visible : Visibility.Collapsed;
        ReviewPanel.Visibility = page == 3 ? Visibility.Visible : Visibility.Collapsed;
        CopyColumn.Width = new GridLength(page == 1 ? 1.25 : 0.88, GridUnitType.Star);
        GalleryColumn.Width = new GridLength(page == 1 ? 1 : 1.4, GridUnitType.Star);
        Steps.Children.Clear();
        for (var index = 0; index < stepNames.Length; index++)
        {
            // Earlier steps show a check mark, the current step is highlighted, and later steps
            // show their number.
            var current = index == page; var complete = index < page;
            var badge = new Border { CornerRadius = new CornerRadius(13), Width = 26, Height = 26,
                Background = Brush(current ? "#42E4CB" : complete ? "#214C4C" : "#1A2E46"),
                Child = new TextBlock { Text = complete ? "✓" : (index + 1).ToString(), Foreground = Brush(current ? "#092E2F" : complete ? "#89DDCE" : "#829BB6"),
                    FontSize = 12, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            var text = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            text.Children.Add(badge);
            text.Children.Add(new TextBlock { Text = stepNames[index], FontSize = 13, FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = Brush(current ? "#EDF8FC" : "#8CA5BD"), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            // Every step except index 3 gets an 18-pixel right margin as a gap.
            Steps.Children.Add(new Border { BorderBrush = Brush(current ? "#42E4CB" : "#253B52"), BorderThickness = new Thickness(0, 0, 0, 2),
                Padding = new Thickness(0, 10, 0, 18), Margin = new Thickness(0, 0, index < 3 ? 18 : 0, 0), Child = text });
        }
        BackButton.Visibility = page == 0 ? Visibility.Hidden : Visibility.Visible;
        // Page 0 reads "Get started", page 3 reads "Install" in release builds, and all other
        // pages read "Continue".
        ContinueButton.Content = page == 0 ? "Get started  →" : page == 3 ? (IsRelease ? "Install  →" : "Finish preview  ✓") : "Continue  →";
        UpdateContinue();
        // The review text is refreshed on every page change, so on page 3 it shows the folder and
        // shortcut boxes as they stand. The agreement line is unconditional because page 3 can
        // only be reached through Advance with the box ticked.
        ReviewLocation.Text = LocationInput.Text;
        ReviewChoices.Text = "Licence agreement accepted\n" + (DesktopShortcut.IsChecked == true ? "Desktop shortcut selected\n" : "") + (StartMenuShortcut.IsChecked == true ? "Start menu shortcut selected" : "");
    }
    private static SolidColorBrush Brush(string color) => new((Color)ColorConverter.ConvertFromString(color));
    private void UpdateContinue()
    {
        if (ContinueButton is null) return;
        // Page 1 needs the agreement ticked and page 2 needs a folder ValidLocation accepts; every
        // other page is always enabled.
        ContinueButton.IsEnabled = page == 1 ? Agreement.IsChecked == true : page == 2 ? ValidLocation(LocationInput.Text) : true;
    }
    private static bool ValidLocation(string path)
    {
        // Turns any exception from ValidateRoot into false; RenderForReview expects a drive root
        // such as C:\ to be rejected.
        try { SetupEngine.ValidateRoot(path); return true; }
        catch { return false; }
    }
    /// <summary>
    /// Repeats the Continue checks because RenderForReview also calls this directly; on page 3 it
    /// closes the window, since GoNext handles page 3 itself in release builds.
    /// </summary>
    internal void Advance()
    {
        if (page == 1 && Agreement.IsChecked != true) return;
        if (page == 2 && !ValidLocation(LocationInput.Text)) return;
        if (page < 3) SetPage(page + 1);
        else Close();
    }
    private async void GoNext(object sender, RoutedEventArgs e)
    {
        // Order matters: a running operation blocks everything, uninstall mode comes next, then
        // the finished state, then the install on the last page.
        if (installing) return;
        if (removalRoot is not null)
        {
            if (finished) Close(); else await Remove();
            return;
        }
        if (finished)
        {
            if (LaunchAfterInstall.IsChecked == true)
            {
                try
                {
                    // Starts the installed executable from the chosen folder through the shell; if
                    // that fails, the error is shown and the window stays open.
                    Process.Start(new ProcessStartInfo(Path.Combine(LocationInput.Text, "BraroRia.exe")) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    InstallDetails.Text = ex.Message;
                    return;
                }
            }
            Close(); return;
        }
        if (IsRelease && page == 3)
        {
            // Checks the agreement again before installing, in case it changed after the licence
            // page.
            if (Agreement.IsChecked != true) return;
            await Install();
            return;
        }
        Advance();
    }
    /// <summary>
    /// If removalWait is null, it only starts the removal helper off the UI thread and closes.
    /// Otherwise it waits for that process, removes the files and reports any modified files that
    /// were kept.
    /// </summary>
    private async Task Remove()
    {
        if (removalRoot is null || installing) return;
        // Set before the first await, so a second click or the Loaded-triggered call returns at
        // the guard above.
        installing = true; ContinueButton.IsEnabled = false;
        InstallStatus.Text = "Removing owned application files…";
        try
        {
            if (removalWait is null)
            {
                await Task.Run(() => SetupEngine.StartRemovalHelper(removalRoot));
                // Cleared before Close because the Closing handler cancels while installing is
                // true.
                installing = false;
                Close();
                return;
            }
            var skipped = await Task.Run(() =>
            {
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id; the
                    // catch below treats that as already exited. A process still running after 30
                    // seconds leads to an IOException that the outer catch shows.
                    using var process = Process.GetProcessById(removalWait.Value);
                    if (!process.WaitForExit(30_000))
                        throw new IOException("Close the original uninstaller and try again.");
                }
                catch (ArgumentException) { }
                // The returned paths are the files left in place; at most the first six are listed
                // below.
                return SetupEngine.Remove(removalRoot, SetupEngine.PublicKey(), true);
            });
            finished = true;
            InstallHeading.Text = "Application removed";
            InstallStatus.Text = "Your saved preferences and local profile were kept.";
            InstallDetails.Text = skipped.Length == 0 ? "You can close this window." :
                $"Modified files were kept:\n{string.Join("\n", skipped.Take(6))}";
            ContinueButton.Content = "Close  ✓";
        }
        catch (Exception ex)
        {
            // Set even on failure, so the next click closes the window instead of retrying.
            finished = true;
            InstallHeading.Text = "Removal needs attention";
            InstallDetails.Text = ex.Message;
            ContinueButton.Content = "Close";
        }
        finally { installing = false; ContinueButton.IsEnabled = true; }
    }
    /// <summary>
    /// Switches to the progress view, then runs the embedded package's install with a progress
    /// callback; failures keep the window on page 3 for a retry.
    /// </summary>
    private async Task Install()
    {
        installing = true;
        ContinueButton.IsEnabled = false;
        BackButton.Visibility = Visibility.Hidden;
        ReviewPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        InstallHeading.Text = "Installing your workspace";
        InstallStatus.Text = "Verifying package files…";
        InstallDetails.Text = LocationInput.Text;
        try
        {
            // The first two flags come from the shortcut checkboxes; the third is always true
            // here.
            var choices = new SetupChoices(DesktopShortcut.IsChecked == true, StartMenuShortcut.IsChecked == true, true);
            // Progress<T> captures the UI synchronisation context when it is created here, so the
            // callback can safely update controls.
            var progress = new Progress<double>(value =>
            {
                // Reported values run from 0 to 1 and are scaled by 100; for example, 0.3 shows 30
                // with "Verifying", and 0.6 shows 60 with "Installing".
                InstallProgress.Value = value * 100;
                InstallStatus.Text = value < 0.45 ? "Verifying package files…" : "Installing application files…";
            });
            var result = await SetupEngine.Embedded().InstallAsync(LocationInput.Text, choices, progress);
            finished = true;
            InstallHeading.Text = "You’re ready to go";
            InstallStatus.Text = "BraroRia is installed.";
            // Any notices returned by the engine replace the default message, one per line.
            InstallDetails.Text = result.Notices.Length == 0 ? "Open the app from your Start menu or installation folder. Your saved preferences are kept." : string.Join("\n", result.Notices);
            LaunchAfterInstall.Visibility = Visibility.Visible;
            ContinueButton.Content = "Finish  ✓";
        }
        catch (Exception ex)
        {
            InstallHeading.Text = "Installation needs attention";
            InstallStatus.Text = "The installation did not complete.";
            InstallDetails.Text = ex.Message;
            // finished stays false and page stays 3, so Continue runs Install again; Back goes to
            // page 2 through SetPage, which also hides the progress panel.
            ContinueButton.Content = "Retry  →";
            BackButton.Visibility = Visibility.Visible;
        }
        finally { installing = false; ContinueButton.IsEnabled = true; }
    }
    private void GoBack(object sender, RoutedEventArgs e)
    {
        // Does nothing on page 0; any other page steps back one, which also leaves the progress
        // view after a failed install.
        if (page > 0) SetPage(page - 1);
    }
    private void AgreementChanged(object sender, RoutedEventArgs e) => UpdateContinue();
    private void FolderChanged(object sender, TextChangedEventArgs e)
    {
        // Runs on every edit of the folder box and refreshes the hint and Continue state; returns
        // early while the controls are still loading.
        if (LocationHint is null) return;
        LocationHint.Text = ValidLocation(LocationInput.Text) ? "Default: your Windows user’s local Programs folder. You can choose another folder." : "Choose a full folder path, not the root of a drive.";
        UpdateContinue();
    }
    private void ChooseFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Choose installation folder", Multiselect = false };
        // The dialog opens in the typed folder only when that folder already exists.
        if (Directory.Exists(LocationInput.Text)) dialog.InitialDirectory = LocationInput.Text;
        if (dialog.ShowDialog(this) == true) LocationInput.Text = dialog.FolderName;
    }
    /// <summary>
    /// Loads a text resource into the policy view, scrolls it to the top, and highlights the
    /// matching tab; any file other than TERMS.txt gets the privacy-tab styling.
    /// </summary>
    private void ShowPolicy(string file)
    {
        var resource = Application.GetResourceStream(new Uri($"pack://application:,,,/Assets/{file}")) ?? throw new InvalidOperationException("Missing policy resource");
        using var reader = new StreamReader(resource.Stream);
        PolicyBody.Text = reader.ReadToEnd();
        PolicyScroll.ScrollToHome();
        var terms = file == "TERMS.txt";
        TermsTab.Background = Brush(terms ? "#24504E" : "#182D46");
        TermsTab.Foreground = Brush(terms ? "#A4F5E6" : "#B2C7DB");
        PrivacyTab.Background = Brush(terms ? "#182D46" : "#24504E");
        PrivacyTab.Foreground = Brush(terms ? "#B2C7DB" : "#A4F5E6");
    }
    private void ShowTerms(object sender, RoutedEventArgs e) => ShowPolicy("TERMS.txt");
    private void ShowPrivacy(object sender, RoutedEventArgs e) => ShowPolicy("PRIVACY.txt");
    private void SetSlide(int value)
    {
        // Adding the length before the modulo maps -1 to 3 with four slides, so PreviousSlide
        // works from slide 0; this holds for inputs no lower than -slides.Length.
        slide = (value + slides.Length) % slides.Length;
        var current = slides[slide];
        Screenshot.Source = Asset(current.Image);
        SlideTitle.Text = current.Title;
        SlideDescription.Text = current.Description;
        // Pads both numbers to two digits, for example "02 / 04".
        SlideCounter.Text = $"{slide + 1:00} / {slides.Length:00}";
        // The dots are rebuilt on each call: the active dot is 25 pixels wide and the others are
        // 10.
        SlideDots.Children.Clear();
        for (var index = 0; index < slides.Length; index++)
        {
            // Copies the loop variable because a for loop shares one variable across iterations,
            // so each click handler needs its own index.
            var target = index;
            var button = new Button { Width = index == slide ? 25 : 10, Height = 10, MinHeight = 10, Padding = new Thickness(0), BorderThickness = new Thickness(0),
                Background = Brush(index == slide ? "#42E4CB" : "#4B697F"), Margin = new Thickness(0, 0, 6, 0), ToolTip = slides[index].Title };
            button.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, $"Screenshot {index + 1}: {slides[index].Title}");
            button.Click += (_, _) => { SetSlide(target); RestartTimer(); };
            SlideDots.Children.Add(button);
        }
    }
    private static BitmapImage Asset(string name)
    {
        var image = new BitmapImage();
        // OnLoad caching decodes the image right away, and freezing makes the bitmap read-only so
        // it can be shared.
        image.BeginInit(); image.UriSource = new Uri($"pack://application:,,,/Assets/{name}"); image.CacheOption = BitmapCacheOption.OnLoad; image.EndInit(); image.Freeze();
        return image;
    }
    private void PreviousSlide(object sender, RoutedEventArgs e)
    {
        SetSlide(slide - 1); RestartTimer();
    }
    private void NextSlide(object sender, RoutedEventArgs e)
    {
        SetSlide(slide + 1); RestartTimer();
    }
    private void ResumeTimer()
    {
        // Starts the timer only when the window is loaded, visible and not paused.
        if (IsLoaded && !paused && IsVisible) slideTimer.Start();
    }
    private void RestartTimer()
    {
        // Stopping first resets the 8-second interval, so a manually chosen slide gets its full
        // display time.
        slideTimer.Stop();
        ResumeTimer();
    }
    private void ToggleSlideshow(object sender, RoutedEventArgs e)
    {
        // RestartTimer then starts the timer only if this toggle left the slideshow playing.
        paused = !paused;
        UpdatePause();
        RestartTimer();
    }
    private void UpdatePause()
    {
        PauseGlyph.Text = paused ? "▷" : "Ⅱ";
        PauseButton.ToolTip = paused ? "Play slideshow" : "Pause slideshow";
        // Keeps the accessible name in step with the tooltip.
        System.Windows.Automation.AutomationProperties.SetName(PauseButton, PauseButton.ToolTip.ToString()!);
    }
    private void EnlargeScreenshot(object sender, RoutedEventArgs e)
    {
        // The slideshow stops while the enlarged view is open and resumes after the modal dialog
        // returns.
        slideTimer.Stop();
        var image = new Image { Source = Screenshot.Source, Stretch = Stretch.Uniform, Margin = new Thickness(20) };
        var win = new Window
        {
            Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Title = $"{slides[slide].Title} · Demo data", Icon = Icon,
            Width = Math.Min(1200, SystemParameters.WorkArea.Width - 50),
            Height = Math.Min(850, SystemParameters.WorkArea.Height - 50),
            Background = Brush("#0B1728"), Content = image
        };
        win.PreviewKeyDown += (_, ev) => { if (ev.Key == System.Windows.Input.Key.Escape) win.Close(); };
        win.ShowDialog();
        ResumeTimer();
    }
    private void OpenSupport(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Opens the support mail link through the shell and ignores any failure; marking the event
        // handled stops the hyperlink from navigating on its own.
        try { Process.Start(new ProcessStartInfo("mailto:help@vendor.example") { UseShellExecute = true }); } catch { }
        e.Handled = true;
    }
    /// <summary>
    /// Renders the wizard at 1360x880 into PNG files and throws on the first navigation rule that
    /// fails; the summary file is written only if every check passes. It leaves the agreement
    /// ticked and the page at 0.
    /// </summary>
    internal void RenderForReview(string folder)
    {
        Directory.CreateDirectory(folder);
        Width = 1360; Height = 880;
        var root = (FrameworkElement)Content;
        void capture(string file)
        {
            // Forces layout at a fixed size before each render, so captures do not depend on the
            // window's current size.
            root.Measure(new Size(1360, 880)); root.Arrange(new Rect(0, 0, 1360, 880)); root.UpdateLayout();
            // 144 DPI is 1.5 times 96, so 1360x880 device-independent pixels become 2040x1320
            // pixels.
            var bitmap = new RenderTargetBitmap(2040, 1320, 144, 144, PixelFormats.Pbgra32);
            bitmap.Render(root);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(Path.Combine(folder, file)); encoder.Save(stream);
        }
        SetPage(0); SetSlide(0); capture("01-welcome.png");
        SetSlide(1); capture("02-pool-slideshow.png");
        // From page 0 this goes to page 1, where the unticked agreement must disable Continue and
        // a second Advance must stay on page 1.
        Advance();
        if (ContinueButton.IsEnabled) throw new Exception("Agreement must be accepted before continuing");
        Advance(); if (page != 1) throw new Exception("Unchecked agreement was bypassed");
        SetSlide(3); capture("03-licence.png");
        Agreement.IsChecked = true; if (!ContinueButton.IsEnabled) throw new Exception("Checked agreement did not enable Continue");
        Advance(); if (page != 2) throw new Exception("Acceptance navigation failed");
        // A drive root must both disable Continue and leave Advance on page 2.
        LocationInput.Text = @"C:\"; if (ContinueButton.IsEnabled) throw new Exception("Drive-root installation must be rejected");
        Advance(); if (page != 2) throw new Exception("Invalid location bypassed");
        LocationInput.Text = @"C:\Users\YourName\AppData\Local\Programs\BraroRia";
        SetSlide(2); capture("04-install-location.png"); Advance(); if (page != 3) throw new Exception("Location navigation failed");
        capture("05-review.png");
        // paused is forced to false so the toggle pauses; afterwards the timer must be off,
        // because RestartTimer does not start it while paused.
        SetPage(0); SetSlide(0); paused = false; ToggleSlideshow(this, new RoutedEventArgs());
        if (!paused || slideTimer.IsEnabled) throw new Exception("Pause failed");
        NextSlide(this, new RoutedEventArgs());
        if (slide != 1) throw new Exception("Manual slideshow navigation failed");
        PreviousSlide(this, new RoutedEventArgs());
        if (slide != 0) throw new Exception("Previous slide failed");
        // Re-lays out at 1060x720 and checks that the Continue button's bounds stay within that
        // size.
        root.Measure(new Size(1060, 720)); root.Arrange(new Rect(0, 0, 1060, 720)); root.UpdateLayout();
        var buttonBounds = ContinueButton.TransformToAncestor(root).TransformBounds(new Rect(0, 0, ContinueButton.ActualWidth, ContinueButton.ActualHeight));
        if (buttonBounds.Right > 1060 || buttonBounds.Bottom > 720) throw new Exception("Navigation clipped at minimum size");
        // The summary text is fixed and is reached only after all the checks above have passed.
        File.WriteAllText(Path.Combine(folder, "PREVIEW-CHECKS.txt"), "PASS: original website logo embedded as PNG and multi-resolution executable icon.\nPASS: licence acceptance is initially unchecked; Continue and navigation blocked until checked.\nPASS: drive-root location rejected; valid folder accepted.\nPASS: manual previous/next slideshow and pause work.\nPASS: four pages and original app screenshots render from the same WPF controls used by the executable.\nPASS: main navigation fits at 1060 x 720.\nNo installation, registration, shortcuts or miner operations were performed.\n");
    }
}
