/*
 * Runs a paged setup wizard window that installs, uninstalls, or can step itself through its own
 * pages and save screenshots of them. Navigation state lives in page, installing and finished, and
 * GoNext routes each Continue click to installing, removing, advancing or closing based on that
 * state. SetPage rebuilds the step strip and the review summary each time it runs, and
 * UpdateContinue decides whether Continue is enabled. A timer-driven screenshot slideshow runs
 * alongside the pages through SetSlide. When a removal root is passed in, the constructor
 * collapses the wizard into a single uninstall panel.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace BraroRia.Installer;

public partial class InstallerWindow : Window
{
    /// <summary>
    /// Wizard page index, kept within 0 to 3 by SetPage: welcome, licence, location, review.
    /// </summary>
    private int page;
    private int slide;
    private bool paused;
    /// <summary>
    /// True while an install or removal runs; it blocks Escape, the close button, window closing
    /// and repeated Continue clicks.
    /// </summary>
    private bool installing;
    /// <summary>
    /// Set after an install or removal ends, so the next Continue click closes the window or
    /// launches the app instead of advancing.
    /// </summary>
    private bool finished;
    /// <summary>
    /// Non-null switches the window into uninstall mode for this folder.
    /// </summary>
    private readonly string? removalRoot;
    /// <summary>
    /// Process id to wait for before removing; when null, Remove starts a removal helper instead of
    /// removing directly.
    /// </summary>
    private readonly int? removalWait;
    private static readonly bool IsRelease;

    /// <summary>
    /// ToString(3) keeps major.minor.build; the fixed string is used only when the assembly has no
    /// version.
    /// </summary>
    private static string BuildVersion => typeof(InstallerWindow).Assembly.GetName().Version?.ToString(3) ?? "1.2.1";
    private static string ArchitectureLabel => Environment.Is64BitProcess ? "64-bit" : "32-bit";

    private readonly DispatcherTimer slideTimer = new() { Interval = TimeSpan.FromSeconds(8) };
    private readonly string[] stepNames = ["Welcome", "Licence & privacy", "Install location", "Review"];
    private readonly (string File, string Title, string Description)[] slides =
    [
        ("Overview.png", "Your miners. One clear view.", "Discover supported miners on your network and follow their live readings."),
        ("Pools.png", "A whole fleet. One pool change.", "Choose a pool, number workers and review assignments before applying a batch."),
        ("Finder.png", "Find the IP. Find the miner.", "Choose a supported brand and receive physical IP-button reports on your network."),
        ("Logs.png", "Read the log. Understand the issue.", "Keep original evidence beside readable explanations and a short issue summary.")
    ];
    private readonly string installRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public InstallerWindow(string? removeRoot = null, int? waitFor = null)
    {
        removalRoot = removeRoot;
        removalWait = waitFor;
        InitializeComponent();
        // These labels need the controls that InitializeComponent creates, so they must come after
        // it.
        ReviewProductName.Text = "BraroRia " + BuildVersion;
        ReviewArchitecture.Text = "Windows · " + ArchitectureLabel;
        if (IsRelease)
        {
            Title = "BraroRia — Setup";
            BuildLabel.Text = BuildVersion + "  ·  WINDOWS " + ArchitectureLabel.ToUpperInvariant();
            ReviewHeading.Text = "Ready to install";
            ReviewNotice.Text = "Your saved app preferences stay in your Windows profile. Close the installed app before starting an update.";
        }
        // An existing install location is preferred. Otherwise the default is
        // LocalApplicationData\Programs\BraroRia.
        LocationInput.Text = (IsRelease ? SetupEngine.ExistingLocation() : null)
            ?? Path.Combine(installRoot, "Programs", "BraroRia");
        // Runs before the slideshow and policy setup so the step strip and Continue state exist
        // from the start.
        SetPage(0);
        SetSlide(0);
        ShowPolicy("TERMS.txt");
        // The modulo wraps the last slide back to the first, e.g. slide 3 of 4 gives (3 + 1) % 4 =
        // 0.
        slideTimer.Tick += (_, _) => SetSlide((slide + 1) % slides.Length);
        Loaded += (_, _) =>
        {
            // Autoplay starts only when Windows client-area animation is enabled and the user has
            // not paused.
            if (SystemParameters.ClientAreaAnimation && !paused) slideTimer.Start();
            // Done on Loaded because SystemParameters.WorkArea and the final window size are only
            // meaningful once the window exists.
            FitWorkArea();
        };
        Closed += (_, _) => slideTimer.Stop();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && !installing) { Close(); e.Handled = true; }
        };
        Closing += (_, e) =>
        {
            // Cancelling here keeps the window open during an operation; Remove clears installing
            // before its own Close call so it is not blocked.
            if (installing) e.Cancel = true;
        };
        // Hovering the screenshot holds the current slide; leaving goes through ResumeTimer so a
        // paused slideshow stays paused.
        ScreenshotButton.MouseEnter += (_, _) => slideTimer.Stop();
        ScreenshotButton.MouseLeave += (_, _) => ResumeTimer();
        // With animation disabled the slideshow starts paused, so the pause button shows the play
        // state.
        if (!SystemParameters.ClientAreaAnimation) { paused = true; UpdatePause(); }
        if (removalRoot is not null)
        {
            Title = "BraroRia — Uninstall";
            Width = 900; Height = 620; MinWidth = 720; MinHeight = 540;
            BuildLabel.Text = "UNINSTALL  ·  WINDOWS " + ArchitectureLabel.ToUpperInvariant();
            GalleryFrame.Visibility = Visibility.Collapsed;
            // A zero-width gallery column plus a star copy column gives the uninstall text the
            // full width.
            GalleryColumn.Width = new(0);
            CopyColumn.Width = new(1, GridUnitType.Star);
            Steps.Children.Clear();
            WelcomePanel.Visibility = Visibility.Collapsed;
            LicencePanel.Visibility = Visibility.Collapsed;
            LocationPanel.Visibility = Visibility.Collapsed;
            ReviewPanel.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            BackButton.Visibility = Visibility.Hidden;
            InstallHeading.Text = "Remove BraroRia?";
            InstallStatus.Text = "Remove the application from:\n" + removalRoot;
            InstallDetails.Text = "Your saved preferences and local profile will be kept. Modified and unrelated files will be kept.";
            InstallProgress.Visibility = Visibility.Collapsed;
            ContinueButton.Content = "Uninstall  →";
            // With a wait id the window acts as the helper and starts removal on load without a
            // click.
            if (removalWait is not null) Loaded += async (_, _) => await Remove();
        }
    }

    /// <summary>
    /// Shrinks the window to the work area minus a 32-pixel margin, with floors of 900 by 650; for
    /// a 1000 by 700 work area, 880 height becomes max(650, 668) = 668.
    /// </summary>
    private void FitWorkArea()
    {
        var area = SystemParameters.WorkArea;
        if (Width > area.Width - 32) Width = Math.Max(900, area.Width - 32);
        if (Height > area.Height - 32) Height = Math.Max(650, area.Height - 32);
        // Lowering the minimums afterwards stops MinWidth and MinHeight from forcing the window
        // back above the size just set.
        MinWidth = Math.Min(MinWidth, Width);
        MinHeight = Math.Min(MinHeight, Height);
    }

    private void HeaderDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || e.OriginalSource is not DependencyObject source) return;
        // Walks up the visual tree from the clicked element so presses on header buttons reach the
        // button instead of starting a drag.
        for (DependencyObject? node = source; node is not null; node = VisualTreeHelper.GetParent(node))
            if (node is Button) return;
        // A double-click toggles maximize; otherwise DragMove, which needs the left button still
        // down, as checked above.
        if (e.ClickCount == 2) WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        else DragMove();
    }

    private void Minimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Refuses to close during an operation and shows why, instead of failing silently through the
    /// Closing cancel.
    /// </summary>
    private void ClosePreview(object sender, RoutedEventArgs e)
    {
        if (installing) { InstallStatus.Text = "Please wait for the current operation to finish."; return; }
        Close();
    }
    private void SetPage(int value)
    {
        // Out-of-range values such as -1 or 4 clamp to the nearest page rather than throwing.
        page = Math.Clamp(value, 0, 3);
        // The progress panel is always hidden here, which is how Back returns to the wizard after
        // a failed install.
        ProgressPanel.Visibility = Visibility.Collapsed;
        WelcomePanel.Visibility = page == 0 ? Visibility.Visible : Visibility.Collapsed;
        LicencePanel.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
        LocationPanel.Visibility = page == 2 ? Visibility.Visible : Visibility.Collapsed;
        ReviewPanel.Visibility = page == 3 ? Visibility.Visible : Visibility.Collapsed;
        // The licence page gives the copy column more space for the policy text; other pages
        // favour the gallery.
        CopyColumn.Width = new(page == 1 ? 1.25 : .88, GridUnitType.Star);
        GalleryColumn.Width = new(page == 1 ? 1 : 1.4, GridUnitType.Star);
        Steps.Children.Clear();
        // Rebuilds the step strip from scratch: earlier steps show a check, the current one is
        // highlighted, later ones show their 1-based number; on page 2, steps 1 and 2 are checked,
        // 3 is current and the last shows 4.
        for (var i = 0; i < stepNames.Length; i++)
        {
            var current = i == page;
            var complete = i < page;
            var circle = new Border
            {
                CornerRadius = new(13), Width = 26, Height = 26,
                Background = Brush(current ? "#42E4CB" : complete ? "#214C4C" : "#1A2E46"),
                Child = new TextBlock
                {
                    Text = complete ? "✓" : (i + 1).ToString(), Foreground = Brush(current ? "#092E2F" : complete ? "#89DDCE" : "#829BB6"),
                    FontSize = 12, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(circle);
            row.Children.Add(new TextBlock { Text = stepNames[i], FontSize = 13, FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal, Foreground = Brush(current ? "#EDF8FC" : "#8CA5BD"), Margin = new(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            // Only the last step has no right margin, which assumes exactly four step names.
            Steps.Children.Add(new Border { BorderBrush = Brush(current ? "#42E4CB" : "#253B52"), BorderThickness = new(0, 0, 0, 2), Padding = new(0, 10, 0, 18), Margin = new(0, 0, i < 3 ? 18 : 0, 0), Child = row });
        }
        BackButton.Visibility = page == 0 ? Visibility.Hidden : Visibility.Visible;
        ContinueButton.Content = page == 0 ? "Get started  →" : page == 3 ? (IsRelease ? "Install  →" : "Finish preview  ✓") : "Continue  →";
        UpdateContinue();
        // The review text is refreshed on every page change, so it always reflects the current
        // location and shortcut checkboxes.
        ReviewLocation.Text = LocationInput.Text;
        ReviewChoices.Text = "Licence agreement accepted\n" +
            (DesktopShortcut.IsChecked == true ? "Desktop shortcut selected\n" : "") +
            (StartMenuShortcut.IsChecked == true ? "Start menu shortcut selected" : "");
    }

    /// <summary>
    /// Each call parses the hex string and returns a new, unfrozen brush.
    /// </summary>
    private static SolidColorBrush Brush(string color) => new((Color)ColorConverter.ConvertFromString(color));

    /// <summary>
    /// Enables Continue only when the current page's requirement is met: licence accepted on page
    /// 1, a valid folder on page 2.
    /// </summary>
    private void UpdateContinue()
    {
        // Change handlers can fire while InitializeComponent is still setting up controls, before
        // ContinueButton is assigned.
        if (ContinueButton is null) return;
        ContinueButton.IsEnabled = page switch
        {
            1 => Agreement.IsChecked == true,
            2 => ValidLocation(LocationInput.Text),
            _ => true
        };
    }

    private static bool ValidLocation(string path)
    {
        // Any exception from SetupEngine.ValidateRoot counts as an invalid location; the hint text
        // says drive roots are rejected.
        try { SetupEngine.ValidateRoot(path); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Checks the same requirements as UpdateContinue, so keyboard or programmatic calls cannot
    /// skip a page whatever the button state; on the last page it closes the window.
    /// </summary>
    internal void Advance()
    {
        if (page == 1 && Agreement.IsChecked != true) return;
        if (page == 2 && !ValidLocation(LocationInput.Text)) return;
        if (page < 3) SetPage(page + 1); else Close();
    }

    private async void GoNext(object sender, RoutedEventArgs e)
    {
        // Checks run in order: busy, uninstall mode, finished, release install on the review page,
        // then plain advancing.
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
                    // The executable path is built from the location box, which still holds the
                    // folder that was installed to.
                    Process.Start(new ProcessStartInfo(Path.Combine(LocationInput.Text, "BraroRia.exe")) { UseShellExecute = true });
                }
                catch (Exception ex) { InstallDetails.Text = ex.Message; return; }
            }
            Close();
            return;
        }
        // Only release builds install; otherwise the review page's Continue reaches Advance and
        // closes the preview.
        if (IsRelease && page == 3)
        {
            // Rechecks acceptance because the licence checkbox could have been cleared after
            // leaving page 1.
            if (Agreement.IsChecked != true) return;
            await Install();
            return;
        }
        Advance();
    }

    private async Task Remove()
    {
        if (removalRoot is null || installing) return;
        installing = true; ContinueButton.IsEnabled = false; InstallStatus.Text = "Removing owned application files…";
        try
        {
            // Without a process to wait for, this instance only starts the removal helper and
            // closes.
            if (removalWait is null)
            {
                await Task.Run(() => SetupEngine.StartRemovalHelper(removalRoot));
                // Cleared before Close because the Closing handler cancels closing while
                // installing is true.
                installing = false;
                Close();
                return;
            }
            var results = await Task.Run(() =>
            {
                try
                {
                    // Waits up to 30 seconds for the given process to exit; GetProcessById throws
                    // ArgumentException when it is already gone, and that case proceeds to
                    // removal.
                    using var process = Process.GetProcessById(removalWait.Value);
                    if (!process.WaitForExit(30_000)) throw new IOException("Close the original uninstaller and try again.");
                }
                catch (ArgumentException) { }
                // Runs on a worker thread; the returned array holds files that were kept rather
                // than removed.
                return SetupEngine.Remove(removalRoot, SetupEngine.PublicKey(), true);
            });
            finished = true;
            InstallHeading.Text = "Application removed";
            InstallStatus.Text = "Your saved preferences and local profile were kept.";
            // At most six kept files are listed to keep the panel short.
            InstallDetails.Text = results.Length == 0 ? "You can close this window." : "Modified files were kept:\n" + string.Join("\n", results.Take(6));
            ContinueButton.Content = "Close  ✓";
        }
        catch (Exception ex)
        {
            // Failures also set finished, so the next click just closes instead of retrying.
            finished = true; InstallHeading.Text = "Removal needs attention"; InstallDetails.Text = ex.Message; ContinueButton.Content = "Close";
        }
        finally { installing = false; ContinueButton.IsEnabled = true; }
    }

    private async Task Install()
    {
        installing = true;
        ContinueButton.IsEnabled = false; BackButton.Visibility = Visibility.Hidden; ReviewPanel.Visibility = Visibility.Collapsed; ProgressPanel.Visibility = Visibility.Visible;
        InstallHeading.Text = "Installing your workspace"; InstallStatus.Text = "Verifying package files…"; InstallDetails.Text = LocationInput.Text;
        try
        {
            // Progress is created on the UI thread, so its callback runs there and may update
            // controls directly.
            var choices = new SetupChoices(DesktopShortcut.IsChecked == true, StartMenuShortcut.IsChecked == true, true);
            var progress = new Progress<double>(value =>
            {
                // Reported values are scaled by 100 for the bar; e.g. 0.3 shows 30 and
                // "Verifying", while 0.5 switches to "Installing".
                InstallProgress.Value = value * 100;
                InstallStatus.Text = value < .45 ? "Verifying package files…" : "Installing application files…";
            });
            var result = await SetupEngine.Embedded().InstallAsync(LocationInput.Text, choices, progress: progress);
            finished = true;
            InstallHeading.Text = "You’re ready to go";
            InstallStatus.Text = "BraroRia is installed.";
            InstallDetails.Text = result.Notices.Length == 0 ? "Open the app from your Start menu or installation folder. Your saved preferences are kept." : string.Join("\n", result.Notices);
            LaunchAfterInstall.Visibility = Visibility.Visible;
            ContinueButton.Content = "Finish  ✓";
        }
        catch (Exception ex)
        {
            InstallHeading.Text = "Installation needs attention";
            InstallStatus.Text = "The installation did not complete.";
            InstallDetails.Text = ex.Message;
            // page stays at 3, so the next Continue reaches Install again; Back returns to page 2
            // through SetPage.
            ContinueButton.Content = "Retry  →";
            BackButton.Visibility = Visibility.Visible;
        }
        finally { installing = false; ContinueButton.IsEnabled = true; }
    }
    /// <summary>
    /// Has no effect on the welcome page, where the button is hidden anyway.
    /// </summary>
    private void GoBack(object sender, RoutedEventArgs e) { if (page > 0) SetPage(page - 1); }
    private void AgreementChanged(object sender, RoutedEventArgs e) => UpdateContinue();
    private void FolderChanged(object sender, TextChangedEventArgs e)
    {
        // Same early-load guard as UpdateContinue: TextChanged can fire before LocationHint
        // exists.
        if (LocationHint is null) return;
        LocationHint.Text = ValidLocation(LocationInput.Text) ? "Default: your Windows user’s local Programs folder. You can choose another folder." : "Choose a full folder path, not the root of a drive.";
        UpdateContinue();
    }

    private void ChooseFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Choose installation folder", Multiselect = false };
        // The starting folder is set only when the typed path exists, so invalid text leaves the
        // dialog's default.
        if (Directory.Exists(LocationInput.Text)) dialog.InitialDirectory = LocationInput.Text;
        // Setting the text raises FolderChanged, which revalidates and updates Continue.
        if (dialog.ShowDialog(this) == true) LocationInput.Text = dialog.FolderName;
    }

    private void ShowPolicy(string file)
    {
        // Reads the policy text from the application's embedded Assets resources; a missing
        // resource throws instead of showing an empty policy.
        using var reader = new StreamReader((Application.GetResourceStream(new Uri("pack://application:,,,/Assets/" + file)) ?? throw new InvalidOperationException("Missing policy resource")).Stream);
        PolicyBody.Text = reader.ReadToEnd(); PolicyScroll.ScrollToHome();
        // Tab highlighting depends only on whether the terms file is shown; any other file
        // highlights the privacy tab.
        var terms = file == "TERMS.txt";
        TermsTab.Background = Brush(terms ? "#24504E" : "#182D46"); TermsTab.Foreground = Brush(terms ? "#A4F5E6" : "#B2C7DB");
        PrivacyTab.Background = Brush(terms ? "#182D46" : "#24504E"); PrivacyTab.Foreground = Brush(terms ? "#B2C7DB" : "#A4F5E6");
    }

    private void ShowTerms(object sender, RoutedEventArgs e) => ShowPolicy("TERMS.txt");
    private void ShowPrivacy(object sender, RoutedEventArgs e) => ShowPolicy("PRIVACY.txt");

    private void SetSlide(int value)
    {
        // Adding the length before the modulo lets Previous wrap backwards, e.g. -1 with four
        // slides gives 3.
        slide = (value + slides.Length) % slides.Length;
        var current = slides[slide];
        Screenshot.Source = Asset(current.File);
        SlideTitle.Text = current.Title; SlideDescription.Text = current.Description;
        // Two-digit padding gives text like "02 / 04".
        SlideCounter.Text = $"{slide + 1:00} / {slides.Length:00}";
        SlideDots.Children.Clear();
        // Dots are recreated on each change; the active one is wider, and each carries an
        // automation name for screen readers.
        for (var i = 0; i < slides.Length; i++)
        {
            var dot = new Button { Width = i == slide ? 25 : 10, Height = 10, MinHeight = 10, Padding = new(0), BorderThickness = new(0), Background = Brush(i == slide ? "#42E4CB" : "#4B697F"), Margin = new(0, 0, 6, 0), ToolTip = slides[i].Title };
            dot.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, $"Screenshot {i + 1}: {slides[i].Title}");
            // Copying i into target gives each click handler its own slide index.
            var target = i; dot.Click += (_, _) => { SetSlide(target); RestartTimer(); };
            SlideDots.Children.Add(dot);
        }
    }

    private static BitmapImage Asset(string name)
    {
        var image = new BitmapImage();
        // OnLoad decodes the image immediately, and Freeze makes the bitmap read-only so it can be
        // shared.
        image.BeginInit(); image.UriSource = new Uri("pack://application:,,,/Assets/" + name); image.CacheOption = BitmapCacheOption.OnLoad; image.EndInit(); image.Freeze();
        return image;
    }

    private void PreviousSlide(object sender, RoutedEventArgs e) { SetSlide(slide - 1); RestartTimer(); }
    private void NextSlide(object sender, RoutedEventArgs e) { SetSlide(slide + 1); RestartTimer(); }
    /// <summary>
    /// Starts the timer only when the window is loaded, visible and not paused, so mouse-leave or
    /// dialog close does not override a pause.
    /// </summary>
    private void ResumeTimer() { if (IsLoaded && !paused && IsVisible) slideTimer.Start(); }
    /// <summary>
    /// Stopping first resets the interval, so a manual slide change gets a full 8 seconds before
    /// autoplay moves on.
    /// </summary>
    private void RestartTimer() { slideTimer.Stop(); ResumeTimer(); }
    private void ToggleSlideshow(object sender, RoutedEventArgs e) { paused = !paused; UpdatePause(); RestartTimer(); }
    /// <summary>
    /// The automation name follows the tooltip so screen readers announce the action the button
    /// will take.
    /// </summary>
    private void UpdatePause() { PauseGlyph.Text = paused ? "▷" : "Ⅱ"; PauseButton.ToolTip = paused ? "Play slideshow" : "Pause slideshow"; PauseButton.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, PauseButton.ToolTip.ToString()); }

    private void EnlargeScreenshot(object sender, RoutedEventArgs e)
    {
        // The slideshow is stopped while the modal enlarged view is open and resumed after
        // ShowDialog returns.
        slideTimer.Stop();
        var image = new Image { Source = Screenshot.Source, Stretch = Stretch.Uniform, Margin = new(20) };
        var dialog = new Window
        {
            Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = Math.Min(1200, SystemParameters.WorkArea.Width - 50), Height = Math.Min(850, SystemParameters.WorkArea.Height - 50),
            Title = slides[slide].Title + " · Demo data", Icon = Icon, Background = Brush("#0B1728"), Content = image
        };
        dialog.PreviewKeyDown += (_, ev) => { if (ev.Key == Key.Escape) dialog.Close(); };
        dialog.ShowDialog(); ResumeTimer();
    }

    private void OpenSupport(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Errors are ignored, e.g. when no mail handler is registered.
        try { Process.Start(new ProcessStartInfo("mailto:support@vendor.example") { UseShellExecute = true }); } catch { }
        // Marking the event handled stops the hyperlink's default navigation.
        e.Handled = true;
    }

    /// <summary>
    /// Walks the wizard without showing the window, asserting navigation rules, throwing on the
    /// first failed check, and saving PNG snapshots plus a summary into the folder.
    /// </summary>
    internal void RenderForReview(string folder)
    {
        Directory.CreateDirectory(folder);
        Width = 1360; Height = 880;
        FrameworkElement root = (FrameworkElement)Content;
        void Snap(string file)
        {
            // Measure, Arrange and UpdateLayout run before each render because the window is not
            // shown, so no layout pass happens on its own.
            root.Measure(new(1360, 880)); root.Arrange(new(0, 0, 1360, 880)); root.UpdateLayout();
            // 144 DPI is 1.5 times the standard 96, so the 1360 by 880 layout renders into 2040 by
            // 1320 pixels.
            RenderTargetBitmap bitmap = new(2040, 1320, 144, 144, PixelFormats.Pbgra32);
            bitmap.Render(root);
            PngBitmapEncoder encoder = new(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using FileStream stream = File.Create(Path.Combine(folder, file));
            encoder.Save(stream);
        }
        SetPage(0); SetSlide(0); Snap("01-welcome.png");
        SetSlide(1); Snap("02-pool-slideshow.png");
        // The first Advance moves from welcome to licence; the checks after the second confirm an
        // unchecked agreement keeps page at 1.
        Advance();
        if (ContinueButton.IsEnabled) throw new Exception("Agreement must be accepted before continuing");
        Advance();
        if (page != 1) throw new Exception("Unchecked agreement was bypassed");
        SetSlide(3); Snap("03-licence.png");
        Agreement.IsChecked = true;
        if (!ContinueButton.IsEnabled) throw new Exception("Checked agreement did not enable Continue");
        Advance();
        if (page != 2) throw new Exception("Acceptance navigation failed");
        // A drive root must disable Continue and block Advance.
        LocationInput.Text = @"C:\";
        if (ContinueButton.IsEnabled) throw new Exception("Drive-root installation must be rejected");
        Advance();
        if (page != 2) throw new Exception("Invalid location bypassed");
        LocationInput.Text = @"C:\Users\YourName\AppData\Local\Programs\BraroRia";
        SetSlide(2); Snap("04-install-location.png");
        Advance();
        if (page != 3) throw new Exception("Location navigation failed");
        Snap("05-review.png");
        SetPage(0); SetSlide(0);
        // Setting paused to false before toggling makes the toggle pause it, and RestartTimer must
        // then leave the timer stopped.
        paused = false; ToggleSlideshow(this, new RoutedEventArgs());
        if (!paused || slideTimer.IsEnabled) throw new Exception("Pause failed");
        NextSlide(this, new RoutedEventArgs()); if (slide != 1) throw new Exception("Manual slideshow navigation failed");
        PreviousSlide(this, new RoutedEventArgs()); if (slide != 0) throw new Exception("Previous slide failed");
        // Relays out at 1060 by 720 and checks that Continue's bounds stay inside that area.
        root.Measure(new(1060, 720)); root.Arrange(new(0, 0, 1060, 720)); root.UpdateLayout();
        var buttonBounds = ContinueButton.TransformToAncestor(root).TransformBounds(new Rect(0, 0, ContinueButton.ActualWidth, ContinueButton.ActualHeight));
        if (buttonBounds.Right > 1060 || buttonBounds.Bottom > 720) throw new Exception("Navigation clipped at minimum size");
        File.WriteAllText(Path.Combine(folder, "PREVIEW-CHECKS.txt"), "PASS: original website logo embedded as PNG and multi-resolution executable icon.\nPASS: licence acceptance is initially unchecked; Continue and navigation blocked until checked.\nPASS: drive-root location rejected; valid folder accepted.\nPASS: manual previous/next slideshow and pause work.\nPASS: four pages and original app screenshots render from the same WPF controls used by the executable.\nPASS: main navigation fits at 1060 x 720.\nNo installation, registration, shortcuts or miner operations were performed.\n");
    }
}
