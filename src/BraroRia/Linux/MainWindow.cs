/*
 * Builds the main desktop window entirely in code and connects it to a MobileSession that does the
 * scanning and monitoring. The window holds a toolbar of buttons, metric tiles, a progress bar and
 * a MinerTable grid. Each time the session raises Changed, Update copies its status, counts and
 * progress into the controls, enables or disables the buttons, records every miner IP in
 * DiscoveryHistory and refreshes the rows. Preferences load in the constructor, and seen IPs are
 * written back in CloseGracefully. Nothing runs at startup until the stored policy acceptance
 * matches PolicyVersion, and the first close request is cancelled so it can finish through
 * CloseGracefully.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using BraroRia.Core;
using BraroRia.AppServices;
using BraroRia.Miners;
using BraroRia.Mobile.Core;
using BraroRia.Networking;

namespace BraroRia.Linux;

public sealed partial class MainWindow:LocalizedWindow
{
    /// <summary>
    /// PolicyVersion is compared with preferences.AcceptedPolicy when the window opens. Any
    /// difference leaves approved false until the policies dialog is accepted.
    /// </summary>
    public const string PolicyVersion="2026-11-17-2"; readonly MobileSession session; readonly DesktopPreferences preferences; readonly MinerTable grid;
    readonly TextBox ranges; readonly ProgressBar scanProgress; readonly TextBlock foundValue,checkedValue,progressValue; readonly TextBox search; readonly TextBlock status;
    readonly CheckBox allDevices,newest; readonly ComboBox sort; readonly CheckBox descending; readonly Button scanButton,monitorButton,poolButton,rangesButton,settingsButton,restartButton,factoryResetButton; readonly DiscoveryHistory history=new();
    /// <summary>
    /// poolRecovery keeps its files under the user's local application data folder in
    /// BraroRia/pool-recovery and is handed to the session as its ScanArchive. batch is the value
    /// passed with each IP to history.Observe.
    /// </summary>
    readonly PoolRecoveryStore poolRecovery=new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BraroRia","pool-recovery")); long batch; List<Miner> visible=[]; bool closing; bool approved; bool rebooting; bool recoveryChecking; bool recoveryAgain; readonly HashSet<string> recoveryPrompts=[]; readonly TextBlock recoverySummary; CancellationTokenSource? reportsStop;
    /// <summary>
    /// poolEditorOpen disables the restart and factory reset buttons in Update. The two pool-work
    /// delegates are checked in the Closing handler and stay null unless something assigns them, in
    /// which case they block nothing.
    /// </summary>
    readonly Dictionary<string,Window> openTools=[]; bool poolEditorOpen; Func<bool>? poolWorkActive; Action? stopPoolWork;

    public MainWindow()
    {
        // The title ends with the first three parts of the assembly version, such as 1.2.0. If
        // there is no version, only the prefix is shown.
        Title="BraroRia — Linux "+typeof(MainWindow).Assembly.GetName().Version?.ToString(3); Width=1450;Height=850;MinWidth=1050;MinHeight=600;Background=Brush.Parse("#F3F6FA");
        using var iconStream=Avalonia.Platform.AssetLoader.Open(new Uri("avares://BraroRia/Assets/logo.png"));
        Icon=new WindowIcon(iconStream);
        preferences=DesktopPreferences.Load();
        // The delegate runs the session's callbacks on the Avalonia UI thread and returns a Task
        // the session can await. A stored concurrency of 0 becomes 1, and 500 becomes 128.
        session=new MobileSession(action=>Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(action).GetTask()) {ScanArchive=poolRecovery, Concurrency=Math.Clamp(preferences.Concurrency,1,128)};
        // Seen IPs from earlier runs are loaded here and saved back from history.Entries when the
        // window closes.
        history.Restore(preferences.Seen);
        grid=new MinerTable{AutoGenerateColumns=false,IsReadOnly=false,CanUserSortColumns=true,GridLinesVisibility=DataGridGridLinesVisibility.Horizontal,SelectionMode=DataGridSelectionMode.Extended,RowHeight=31,ColumnHeaderHeight=36,FrozenColumnCount=2};
        // Network ranges are only detected on the first run, when no preferences file exists yet.
        // The detected ranges are kept in preferences, and the box shows them as one expression.
        ranges=new TextBox{Watermark="Add a single IP, range or CIDR",MinWidth=310}; if(!File.Exists(DesktopPreferences.FilePath)) preferences.Ranges=DetectRanges(); ranges.Text=MobileSession.SelectedExpression(preferences.Ranges);
        scanProgress=new ProgressBar{Minimum=0,Maximum=100,Value=0,Height=6,Name="ScanProgress"}; foundValue=Text("0",23);checkedValue=Text("0 / 0",20);progressValue=Text("Ready",18);
        search=new TextBox{Watermark="Search IP, model, worker, serial or MAC",Width=310};status=Text("Ready. Select the local network ranges you want to scan.",13);
        allDevices=new CheckBox{Content="Find all IPs before reading miner details",IsChecked=false};newest=new CheckBox{Content="New miners first",IsChecked=true};sort=new ComboBox{ItemsSource=new[]{"IP address","Miner type","Miner name","Model","Hashrate","Average hashrate","Temperature","Worker","Pool 1","Pool 2","Pool 3","Uptime","Serial","MAC address","Firmware"},SelectedIndex=0,Width=150};descending=new CheckBox{Content="Descending"};
        recoverySummary=Text("Miner data saves automatically during scans; recovery settings prepare after readings",12);
        // Clicks on the monitor button do nothing until the policy is approved. The button starts
        // or stops monitoring at the interval set in preferences and shows any failure in a
        // message.
        scanButton=Button("Scan network",async()=>await Scan());monitorButton=Button("Start monitoring",async()=>{if(!approved)return;try{if(session.Monitoring)await session.StopMonitoringAsync();else await session.StartMonitoringAsync(preferences.MonitorSeconds);}catch(Exception ex){await Message("Monitoring",ex.Message);}});
        rangesButton=Button("IP ranges +",async()=>await Ranges());poolButton=Button("Pools & workers",async()=>await Pools());settingsButton=Button("Settings",async()=>await Settings());restartButton=Button("Restart selected",async()=>await RestartSelected());factoryResetButton=Button("Factory reset",async()=>await FactoryResetSelected());
        scanButton.Classes.Add("primary");monitorButton.Classes.Add("primary");
        var root=new DockPanel { Margin=new Thickness(0,0,0,12) };
        // FindIndex gives -1 when the current language code is not in the list, which leaves the
        // box with no selection. The handler below ignores that index.
        var language=new ComboBox{ItemsSource=AppLocalizer.Languages.Select(x=>x.Name).ToArray(),SelectedIndex=Array.FindIndex(AppLocalizer.Languages,x=>x.Code==AppLocalizer.Code),Width=130};
        language.SelectionChanged+=(_,_)=>{if(language.SelectedIndex>=0)AppLocalizer.SetLanguage(AppLocalizer.Languages[language.SelectedIndex].Code,true);};
        var notifications=Button("Notifications",async()=>{var n=new NotificationsWindow();await n.ShowDialog(this);});
        // Changed may fire off the UI thread, so the label update is posted to it. The bullet is
        // added when there are unread notices or a newer linux-x64 release than the installed
        // version.
        UpdateService.Current.Changed+=()=>Avalonia.Threading.Dispatcher.UIThread.Post(()=>notifications.Content=UpdateService.Current.HasUnreadNotices||UpdateService.Current.NewRelease("linux-x64",NotificationsWindow.InstalledVersion)!=null?"Notifications •":"Notifications");
        var top=Row(language,notifications,Button("Help & About",async()=>await HelpAbout()),Button("Website",()=>Open("https://www.miner-vendor.example/")),Button("Support",()=>Open("mailto:support@miner-vendor.example")),Button("Terms & privacy",async()=>await Policies(false)));
        DockPanel.SetDock(top,Dock.Right);root.Children.Add(top);
        var brand=Row(new Image{Source=new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://BraroRia/Assets/logo.png"))),Width=38,Height=38},Text("BraroRia",25));root.Children.Add(brand);
        // Metric is a local helper that puts a small caption above a value in a bordered tile.
        Border Metric(string caption,TextBlock value){var b=new Border{Background=Brushes.White,BorderBrush=Brush.Parse("#D9E3EC"),BorderThickness=new Thickness(1),Padding=new Thickness(12,7),MinWidth=130};var s=new StackPanel{Spacing=3};s.Children.Add(Text(caption,11));s.Children.Add(value);b.Child=s;return b;}
        var metrics=Wrap(Metric("Responding IPs",foundValue),Metric("IP addresses checked",checkedValue),Metric("Scan progress",progressValue));
        var toolbar=new StackPanel{Spacing=5}; toolbar.Children.Add(root);toolbar.Children.Add(Wrap(ranges,rangesButton,scanButton,Button("Stop scan",()=>session.StopScan()),Button("IP Finder",async()=>await Finder()),allDevices));toolbar.Children.Add(metrics);toolbar.Children.Add(scanProgress);toolbar.Children.Add(status);toolbar.Children.Add(recoverySummary);toolbar.Children.Add(Wrap(search,Text("Sort",13),sort,descending,newest,monitorButton,poolButton,restartButton,factoryResetButton,Button("Manage saved profiles",async()=>await ManageSavedProfiles()),Button("Logs & diagnosis",async()=>await Logs()),settingsButton,Button("Open dashboard",async()=>await Dashboard()),Button("Export CSV",async()=>await Export()))); var panel=toolbar;
        AddColumns();
        // The shell has three rows: the toolbar sizes to its content, the table fills the
        // remaining height, and the hint line sits at the bottom.
        var shell=new Grid{Margin=new Thickness(14),RowDefinitions=new RowDefinitions("Auto,*,Auto")}; shell.Children.Add(panel); grid.Margin=new Thickness(0,6,0,0);Grid.SetRow(grid,1);shell.Children.Add(grid);var hint=Text("Two fingers left/right to scroll columns · Shift + mouse wheel also scrolls sideways · Double-click a miner to open its dashboard",11);hint.Margin=new Thickness(0,8,0,0);Grid.SetRow(hint,2);shell.Children.Add(hint);Content=shell;
        // Changing the search text, sort field, sort direction or new-first option rebuilds the
        // visible rows. Session changes go through Update.
        search.TextChanged+=(_,_)=>RefreshRows();sort.SelectionChanged+=(_,_)=>RefreshRows();descending.IsCheckedChanged+=(_,_)=>RefreshRows();newest.IsCheckedChanged+=(_,_)=>RefreshRows();session.Changed+=Update;grid.DoubleTapped+=async(_,_)=>await Dashboard();
        Opened+=async(_,_)=>
        {
            // If the policies dialog is closed without acceptance, approved stays false and the
            // handler stops. The introduction, saved-profile prompt and update check are then
            // skipped, and the hourly timer skips its checks too.
            approved=preferences.AcceptedPolicy==PolicyVersion; if(!approved)await Policies(true);if(!approved)return;
            // The introduction is shown once for each value of IntroductionVersion. A failed save
            // is ignored, so the introduction can appear again on the next start.
            if(preferences.IntroductionVersion!="1.2.0"){await new IntroductionWindow().ShowDialog(this);preferences.IntroductionVersion="1.2.0";try{preferences.Save();}catch{}}
            await PromptSavedProfilesOnStartup();
            await UpdateService.Current.CheckAsync();
        };
        var updateTimer=new Avalonia.Threading.DispatcherTimer{ Interval=TimeSpan.FromHours(1)};
        updateTimer.Tick+=async(_,_)=>{if(approved)await UpdateService.Current.CheckAsync();};
        updateTimer.Start();
        Closed+=(_,_)=>updateTimer.Stop();
        // On the first close request this handler cancels the close, sets closing, and starts
        // CloseGracefully. That method calls Close again, and this time the early return lets the
        // window actually close.
        Closing+=(_,e)=>
        {
            if(closing)return;
            if(rebooting)
            {
                // While maintenance is rebooting miners, closing is refused outright.
                e.Cancel=true;
                status.Text="Wait for maintenance to finish before closing.";
                return;
            }
            if(poolWorkActive?.Invoke() ?? false)
            {
                // Active pool work cancels the close and asks the queued work to stop. The user
                // has to close again afterwards, and that second request passes this check once
                // poolWorkActive returns false.
                e.Cancel=true;
                stopPoolWork?.Invoke();
                status.Text="Stopping queued pool changes. Wait for active requests to finish, then close.";
                return;
            }
            // Report work and any running scan are stopped before the deferred close. Monitoring
            // stops asynchronously in CloseGracefully.
            e.Cancel=true;closing=true;reportsStop?.Cancel();session.StopScan();_=CloseGracefully();
        };
    }

    /// <summary>
    /// Monitoring is awaited until it stops before history is copied into preferences. Save errors
    /// are swallowed so the window still closes, and the session is disposed before the final
    /// Close.
    /// </summary>
    async Task CloseGracefully(){await session.StopMonitoringAsync();preferences.Seen=history.Entries.ToDictionary(p=>p.Key,p=>p.Value);try{preferences.Save();}catch{}session.Dispose();Close();}
    void AddColumns()
    {
        // This checkbox column, bound two-way to Selected, is the only editable column. That is
        // why the grid is created with IsReadOnly false.
        grid.Columns.Add(new DataGridCheckBoxColumn{Header="Select",Binding=new Avalonia.Data.Binding("Selected",Avalonia.Data.BindingMode.TwoWay),IsReadOnly=false});
        // Each tuple gives a header, the property shown and the property used for sorting.
        // Formatted columns sort by raw values, for example Hashrate sorts by Miner.Hashrate
        // rather than its display text, and IP address sorts by IpSortKey. Widths come from the
        // header, with 110 as the default and 80 as the minimum. Two columns are frozen, Select
        // and IP address, so they stay visible while scrolling sideways.
        foreach(var (header,binding,sortPath) in new[]{("IP address",nameof(Miner.Ip),nameof(Miner.IpSortKey)),("Miner type",nameof(Miner.DeviceType),nameof(Miner.DeviceType)),("Model",nameof(Miner.Model),nameof(Miner.Model)),("Miner name",nameof(Miner.Name),nameof(Miner.Name)),("Hashrate",nameof(Miner.HashrateDisplay),nameof(Miner.Hashrate)),("Average hashrate",nameof(Miner.AverageHashrateDisplay),nameof(Miner.AverageHashrate)),("Temp °C",nameof(Miner.TemperatureDisplay),nameof(Miner.Temperature)),("Uptime",nameof(Miner.Uptime),nameof(Miner.UptimeSeconds)),("Serial",nameof(Miner.Serial),nameof(Miner.Serial)),("MAC address",nameof(Miner.Mac),nameof(Miner.Mac)),("Worker",nameof(Miner.Worker),nameof(Miner.Worker)),("Pool 1",nameof(Miner.Pool1),nameof(Miner.Pool1)),("Pool 2",nameof(Miner.Pool2),nameof(Miner.Pool2)),("Pool 3",nameof(Miner.Pool3),nameof(Miner.Pool3)),("Firmware",nameof(Miner.Firmware),nameof(Miner.Firmware)),("Fans RPM",nameof(Miner.Fans),nameof(Miner.Fans)),("Reading status",nameof(Miner.Status),nameof(Miner.Status))})
            grid.Columns.Add(new DataGridTextColumn{Header=header,Binding=new Avalonia.Data.Binding(binding),SortMemberPath=sortPath,IsReadOnly=true,Width=new DataGridLength(header switch{"IP address"=>125,"Model"=>140,"Miner name"=>130,"Serial"=>180,"MAC address"=>155,"Worker"=>180,"Pool 1" or "Pool 2" or "Pool 3"=>230,"Firmware"=>180,"Uptime"=>145,"Hashrate"=>155,"Average hashrate"=>170,_=>110}),MinWidth=80});
    }

    void Update()
    {
        // The progress text is chosen in this order: Complete once the scan has finished, then a
        // Details count while reading details, then the rounded percentage while busy, and Ready
        // otherwise.
        status.Text=session.Status;foundValue.Text=session.Miners.Count.ToString();var p=session.Progress;checkedValue.Text=p==null?"0 / 0":$"{p.Checked} / {p.Total}";scanProgress.Value=ScanPresentation.Percent(p,session.ReadingDetails,session.DetailsCompleted,session.DetailsTotal,session.ScanCompleted);progressValue.Text=session.ScanCompleted?"Complete":session.ReadingDetails?$"Details {session.DetailsCompleted}/{session.DetailsTotal}":session.Busy?$"{scanProgress.Value:F0}%":"Ready";
        // Every action button is disabled while the session is busy or miners are rebooting.
        // Restart and factory reset are also disabled while the pool editor is open, and during a
        // scan the monitor button reads "Starts after scan".
        scanButton.IsEnabled=!session.Busy && !rebooting; rangesButton.IsEnabled=!session.Busy && !rebooting; settingsButton.IsEnabled=!session.Busy && !rebooting;poolButton.IsEnabled=!session.Busy && !rebooting;restartButton.IsEnabled=factoryResetButton.IsEnabled=!session.Busy && !rebooting && !poolEditorOpen;monitorButton.IsEnabled=!session.Busy && !rebooting;monitorButton.Content=session.Busy?"Starts after scan":session.Monitoring?"Stop monitoring":"Start monitoring";
        // Every miner currently in the session is recorded with the current batch, so the history
        // sees each IP on every update.
        foreach(var m in session.Miners)history.Observe(m.Ip,batch);
        RefreshRows();
    }
}
