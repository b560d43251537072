/*
 * Runs a game launcher window. The constructor loads user settings from a JSON file in the working
 * directory and fills the monitor, resolution, window-mode and account controls from them. It then
 * builds an updating context with four registered steps: region detection, launcher self-update,
 * repair and update. Those steps run on a background task once the window has rendered, and
 * progress, speed and log text come back to the UI through the dispatcher. When the update
 * completes, or fails while a local version exists, the start button appears; pressing it can log
 * in first, builds command-line arguments from the saved settings, starts the game and exits the
 * launcher. Option changes are written straight into the shared static config object: a region
 * change exits the launcher, and a staff branch change rebuilds the context and restarts the
 * update.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Config.Net;
using FENVOMEX.Launcher.Wpf.Downloaders;
using FENVOMEX.Launcher.Wpf.Localization;
using FENVOMEX.Launcher.Wpf.Serializing;
using FENVOMEX.Launcher.Wpf.Utilities;
using static FENVOMEX.Launcher.Wpf.Utilities.Auth;
using MHLab.Patch.Core;
using MHLab.Patch.Core.Client;
using MHLab.Patch.Core.Client.Advanced;
using MHLab.Patch.Core.Client.IO;
using MHLab.Patch.Core.Client.Localization;
using MHLab.Patch.Core.Client.Progresses;
using MHLab.Patch.Core.IO;
using MHLab.Patch.Core.Logging;
using MHLab.Patch.Core.Utilities;

namespace FENVOMEX.Launcher.Wpf
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Static so the static EnhancedLogging property can read it. It is only assigned in the
        /// constructor, so EnhancedLogging needs a MainWindow to have been constructed first.
        /// </summary>
        private static IUserConfig config;
        
        private RegionDetector _regionDetector;
        private Repairer _repairer;
        private Updater _updater;
        private PatcherUpdater _patcherUpdater;

        private UpdatingContext _context;
        private INetworkChecker _networkChecker;
        /// <summary>
        /// Created by UpdateStarted and disposed by UpdateCompleted or UpdateFailed; it drives the
        /// download speed display during an update.
        /// </summary>
        private Timer _timer;
        private int _elapsed;

        private string _launcherExecutableName;
        private string _gameExecutableName;
        private string _gameName;
        private bool _launchAnywayOnError;
        /// <summary>
        /// Holds the exception thrown while enumerating monitors in the constructor, if any, so the
        /// window can still open.
        /// </summary>
        private static Exception monitorException = null;
        private string userToken;

        /// <summary>
        /// Items source for MonitorSelector, whose DataContext is set to this window in the
        /// constructor.
        /// </summary>
        public List<ScreenUtil.MonitorInfo> Monitors {
            get => ScreenUtil.Monitors;
        }
        /// <summary>
        /// Resolutions of the selected monitor, or null while no monitor is selected
        /// (SelectedMonitor is -1), which gives the resolution list no items. The property raises
        /// no change notification, so MonitorSelector_SelectionChanged refreshes the binding by
        /// hand.
        /// </summary>
        public List<ScreenUtil.RezConfig> Resoloutions {
            get {
                if (SelectedMonitor == -1) {
                    return null;
                }
                return ScreenUtil.Monitors[SelectedMonitor].SupportedResoloutions;
            }
        }
        public Region[] Regions = new[] { Region.EU, Region.US_West, Region.US_East };
        protected int SelectedMonitor = -1;

        public static bool EnhancedLogging => config.EnhancedLogging;

        private UserType userType = UserType.User;

        /// <summary>
        /// Returns the stored login token only for a staff user on branch index 1, the branch
        /// CreateSettings maps to the dev URL. Otherwise it returns null, so the downloader gets a
        /// token only for that branch.
        /// </summary>
        private string Token {
            get {
                if(userType == UserType.Staff && StaffBranchPicker.SelectedIndex == 1) {
                    return userToken;
                }

                return null;
            }
        }

        /// <summary>
        /// Order matters here: config must exist before LoadConfig and CreateSettings read it.
        /// Setting selector indexes fires their SelectionChanged handlers, and the region and
        /// branch handlers return early while _context is still null. Because of that, loading
        /// saved values here neither exits nor restarts anything.
        /// </summary>
        public MainWindow() {
            InitializeComponent();

            // Unhandled exceptions from any thread are only logged; the logger may not exist yet,
            // which HandleException tolerates.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => {
                FatalExceptionObject(e.ExceptionObject);
            };

            ErrorCloseButton.Click += OnErrorClose_Click;
            ErrorContinueButton.Click += OnErrorContinue_Click;
            GenerateDebugReportButton.Click += GenerateDebugReportButton_Click;

            // Resolved against the current working directory, so launching from another directory
            // reads a different settings file.
            var appConfigLocation = FilesManager.SanitizePath(
                    PathsManager.Combine(Directory.GetCurrentDirectory(), "settings.json")
                );

            config = new ConfigurationBuilder<IUserConfig>()
                .UseJsonFile(appConfigLocation)
                .Build();

            // A stored region of 0 leaves the selector at its default. Any other value n selects
            // item n-1, matching the handler, which stores SelectedIndex + 1; for example, a
            // stored 2 selects index 1. CreateSettings indexes RegionURLs with the raw stored
            // value.
            if (config.Download_Region != 0) {
                DownloadRegionSelector.SelectedIndex = config.Download_Region - 1;
            }
            try {
                MonitorSelector.DataContext = this;
                ResolutionSelector.DataContext = this;
                ScreenUtil.RefreshMonitorInfos();
            }
            catch (Exception e) {
                monitorException = e;
            }
            LoadConfig();

            Initialize(CreateSettings());
            ResetComponents();
        }

        /// <summary>
        /// Restores the saved options into the controls. A monitor is matched by name and falls
        /// back to the first entry; setting MonitorSelector.SelectedIndex fires its handler, which
        /// then restores the saved resolution.
        /// </summary>
        void LoadConfig() {
            var monitorIndex = Monitors.FindIndex(m => m.Name == config.MonitorName);
            if (monitorIndex == -1) {
                MonitorSelector.SelectedIndex = 0;
            }
            else {
                MonitorSelector.SelectedIndex = monitorIndex;
            }
            WindowModeSelector.ItemsSource = Enum.GetValues<WindowMode>();
            // Casting the enum to an index assumes WindowMode values start at 0 and are
            // contiguous, because Enum.GetValues lists them in value order.
            WindowModeSelector.SelectedIndex = (int)config.WindowMode;

            // Setting these fields fires the text and password handlers, which write the same
            // values back to config because Remember_Me is already true. SetupUserType logs in
            // here so the user type is known before CreateSettings picks a branch.
            if (config.Remember_Me) {
                Account_Username.Text = config.Username;
                var securePassword = DataStore.DecryptString(config.Password);
                Account_Password.Password = DataStore.ToInsecureString(securePassword);

                SetupUserType();
            }
            // Fires StaffBranchPicker_SelectionChanged, which does nothing yet because _context is
            // still null.
            StaffBranchPicker.SelectedIndex = config.Branch;
            Account_RememberMe.IsChecked = config.Remember_Me;
            UseOldDrawSystem.IsChecked = config.OldDrawSystem;
            LegacyPostProcessing.IsChecked = config.OldPostProcessFX;
            LowQualityRendering.IsChecked = config.UseLowQualityRendering;
            ForcePCMode.IsChecked = config.Force_PC;
            EnhancedLoggingCheckBox.IsChecked = config.EnhancedLogging;
        }

        /// <summary>
        /// Also fills the executable-name fields that later restart, privilege and launch code
        /// relies on. For a staff user on branch index 1, the "patcher/" segment of the region URL
        /// becomes "dev/" and files go into "Dev" instead of "Game", so both builds can sit side by
        /// side under RootPath.
        /// </summary>
        private ILauncherSettings CreateSettings() {
            _launcherExecutableName = "FENVOMEX Launcher.exe";
            _gameName = "FENVOMEX";
            _gameExecutableName = $"{_gameName}.exe";        
            _launchAnywayOnError = true;
            var remote_url = RegionDetector.RegionURLs[config.Download_Region];
            var gameFolder = "Game";
            if(userType == UserType.Staff && StaffBranchPicker.SelectedIndex == 1) {
                remote_url = remote_url.Replace("patcher/", "dev/");
                gameFolder = "Dev";
            }
            return new LauncherSettings {
                RemoteUrl = remote_url,
                GameFolderName = gameFolder,
                PatchDownloadAttempts = 3, 
                AppDataPath = FilesManager.SanitizePath(PathsManager.Combine(PathsManager.GetSpecialPath(Environment.SpecialFolder.ApplicationData), _gameName)),
                RootPath = FilesManager.SanitizePath(DirectoriesManager.GetCurrentDirectory()),
                DebugMode = false
            };
        }

        /// <summary>
        /// Builds a fresh context and fresh step objects each time. It is called from the
        /// constructor and again whenever the staff branch changes. The steps are registered in the
        /// order region detector, patcher updater, repairer, updater.
        /// </summary>
        private void Initialize(ILauncherSettings settings) {
            // Progress<T> raises ProgressChanged through the synchronization context captured when
            // it is created here on the UI thread.
            var progress = new Progress<UpdateProgress>();
            progress.ProgressChanged += UpdateProgressChanged;

            _context = new UpdatingContext(settings, progress);

            _context.Logger = new SimpleLogger(_context.FileSystem, settings.GetLogsFilePath(), settings.DebugMode);
            _context.Serializer = new JsonSerializer();
            _context.LocalizedMessages = new EnglishUpdaterLocalizedMessages();
            // Credentials are taken from the current username and Token, so a branch change needs
            // Initialize to run again to pick up a different token.
            _context.Downloader = new SmartDownloaderWithCredentials(_context, Account_Username.Text, Token);
            _context.Downloader.DownloadComplete += DownloadComplete;

            // Only DebugMode and PatcherUpdaterSafeMode are copied from a settings override onto
            // the live settings.
            _context.OverrideSettings<SettingsOverride>((originalSettings, settingsOverride) => {
                originalSettings.DebugMode = settingsOverride.DebugMode;
                originalSettings.PatcherUpdaterSafeMode = settingsOverride.PatcherUpdaterSafeMode;
            });

            _networkChecker = new NetworkChecker();
            _regionDetector = new RegionDetector(_context, config);
            _repairer = new Repairer(_context);
            _updater = new Updater(_context);
            _patcherUpdater = new PatcherUpdater(_context);

            _context.RegisterUpdateStep(_regionDetector);
            _context.RegisterUpdateStep(_patcherUpdater);
            _context.RegisterUpdateStep(_repairer);
            _context.RegisterUpdateStep(_updater);

            // After each step, a dirty context means files in use were replaced, so the launcher
            // must restart. The reasons are joined and the trailing ", " removed; for example,
            // reasons "a" and "b" give "a, b". If the first extra argument is a safe-mode
            // definition, its executable is started instead of the launcher.
            _context.Runner.PerformedStep += (sender, updater) => {
                if (_context.IsDirty(out var reasons, out var args)) {
                    var replacedFiles = string.Empty;
                    foreach (var reason in reasons) {
                        replacedFiles += reason + ", ";
                    }
                    replacedFiles = replacedFiles.Substring(0, replacedFiles.Length - 2);

                    _context.Logger.Debug($"Context is set to dirty: updater restart required. The files [{replacedFiles}] have been replaced.");

                    if (args.Count > 0 && args[0] is UpdaterSafeModeDefinition definition) {
                        UpdateRestartNeeded(definition.ExecutableToRun);
                    }
                    else {
                        UpdateRestartNeeded();
                    }                    
                }
            };
        }

        /// <summary>
        /// Starts either the named executable or the launcher from RootPath with no arguments and
        /// ends this process with code 0. If the start throws, the error is logged and shown as a
        /// failed update instead.
        /// </summary>
        private void UpdateRestartNeeded(string executableName = "") {
            Log(_context.LocalizedMessages.UpdateRestartNeeded);
            _context.Logger.Info("Updating process INCOMPLETE: restart is needed!");

            string executablePath;

            if (!string.IsNullOrWhiteSpace(executableName)) {
                executablePath = _context.FileSystem.CombinePaths(_context.Settings.RootPath, executableName).FullPath;
            }
            else {
                executablePath = _context.FileSystem.CombinePaths(_context.Settings.RootPath, _launcherExecutableName).FullPath;
            }

            try {
                ApplicationStarter.StartApplication(executablePath, "");
                Environment.Exit(0);
            }
            catch (Exception e) {
                _context.Logger.Error(null, $"Unable to start the Launcher at {executablePath}.");
                UpdateFailed(e);
            }
        }

        private void DownloadComplete(object sender, EventArgs e) {
        }

        /// <summary>
        /// The maximum is at least 1, so the percentage never divides by zero. For example, 250 of
        /// 1000 gives 25%, and 0 of 0 gives 0 of 1, which is 0%. Integer division rounds down, and
        /// the step counts are shown as sizes through FormatSizeDecimal.
        /// </summary>
        private void UpdateProgressChanged(object sender, UpdateProgress e) {
            MainProgressBar.Dispatcher.Invoke(() => {
                var total = Math.Max(e.TotalSteps, 1);

                MainProgressBar.Minimum = 0;
                MainProgressBar.Maximum = total;
                MainProgressBar.Value = e.CurrentSteps;
                ProgressPercentage.Content = ((e.CurrentSteps * 100) / total) + "%";
                SizeProgress.Content = FormatUtility.FormatSizeDecimal(e.CurrentSteps) + "/" + FormatUtility.FormatSizeDecimal(e.TotalSteps);
            });

            Log(e.StepMessage);
        }

        /// <summary>
        /// Marshalled to the UI thread because update steps call it from the background task;
        /// Invoke blocks the caller until the label is set.
        /// </summary>
        private void Log(string message) {
            MainLog.Dispatcher.Invoke(() => {
                MainLog.Content = message;
            });
        }

        /// <summary>
        /// Clears texts and the bar value but leaves control visibility unchanged.
        /// </summary>
        private void ResetComponents() {
            MainProgressBar.Dispatcher.Invoke(() => {
                ProgressPercentage.Content = "";
                DownloadSpeed.Content = "";
                MainLog.Content = "";
                SizeProgress.Content = "";
                MainProgressBar.Value = 0;
            });
        }

        /// <summary>
        /// Shows both buttons, so the user can retry; Continue calls StartUpdateProcess again.
        /// </summary>
        private void ShowDialog(string main, string detail) {
            MainErrorLabel.Text = main;
            DetailErrorLabel.Text = detail;
            ErrorCloseButton.Visibility = Visibility.Visible;
            ErrorContinueButton.Visibility = Visibility.Visible;
            ErrorPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides Continue, leaving only Close; used for network and server failures where a retry
        /// from here is not offered.
        /// </summary>
        private void ShowCloseDialog(string main, string detail) {
            MainErrorLabel.Text = main;
            DetailErrorLabel.Text = detail;
            ErrorCloseButton.Visibility = Visibility.Visible;
            ErrorContinueButton.Visibility = Visibility.Hidden;
            ErrorPanel.Visibility = Visibility.Visible;
        }

        private void OnErrorClose_Click(object sender, RoutedEventArgs args) {
            ErrorPanel.Visibility = Visibility.Hidden;
            Environment.Exit(0);
        }

        private void OnErrorContinue_Click(object sender, RoutedEventArgs args) {
            ErrorPanel.Visibility = Visibility.Hidden;
            StartUpdateProcess();
        }

        private void OptionsOpenButton_Click(object sender, RoutedEventArgs e) {
            OptionsPanel.Visibility = Visibility.Visible;
        }

        private void OptionsCloseButton_Click(object sender, RoutedEventArgs e) {
            OptionsPanel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Writes a debug report of the current settings to a relative file name through the
        /// context's file system.
        /// </summary>
        private void GenerateDebugReportButton_Click(object sender, RoutedEventArgs e) {
            var report = Debugger.GenerateDebugReport<ILauncherSettings>(_context.Settings, string.Empty, new JsonSerializer());
            _context.FileSystem.WriteAllTextToFile("debug_report_launcher.txt", report);
        }

        /// <summary>
        /// The update starts only once the window has rendered, and only if the logs directory is
        /// writable. Otherwise a dialog opens whose Continue button starts the update regardless.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e) {
            if (FilesManager.IsDirectoryWritable(_context.Settings.GetLogsDirectoryPath(), false)) {
                StartUpdateProcess();
            }
            else {
                Log(_context.LocalizedMessages.LogsFileNotWritable);
                _context.Logger.Error(null, "Updating process FAILED! The Launcher has not enough privileges to write into its folder!");
                ShowDialog(_context.LocalizedMessages.LogsFileNotWritable, _context.Settings.GetLogsFilePath());
            }
        }

        /// <summary>
        /// Runs on the UI thread: it checks the network, then the remote builds index, and on
        /// either failure shows a close-only dialog and may still offer the start button. The staff
        /// branch picker is disabled while updating and re-enabled when the update completes or
        /// fails. The update itself runs on the thread pool, so CheckForUpdates catches its own
        /// exceptions.
        /// </summary>
        private void StartUpdateProcess() {
            try {
                _context.Logger.Info("Updating process STARTED!");

                var isAvailable = _networkChecker.IsNetworkAvailable();
                if (!isAvailable) {
                    Log(_context.LocalizedMessages.NotAvailableNetwork);
                    ShowCloseDialog(_context.LocalizedMessages.NotAvailableNetwork, string.Empty);
                    _context.Logger.Error(null, "Updating process FAILED! Network is not available or connectivity is low/weak... Check your connection!");
                    TryEnableStartGameAnyway();
                    return;
                }

                var serviceIsAvailable = _networkChecker.IsRemoteServiceAvailable(_context.Settings.GetRemoteBuildsIndexUrl(), out var remoteServiceException);
                if (!serviceIsAvailable) {
                    Log(_context.LocalizedMessages.NotAvailableServers);
                    ShowCloseDialog(_context.LocalizedMessages.NotAvailableServers, string.Empty);
                    _context.Logger.Error(remoteServiceException, "Updating process FAILED! Our servers are not responding... Wait some minutes and retry!");
                    TryEnableStartGameAnyway();
                    return;
                }
                TryDisableStaffButtons();
                _context.Initialize();
                Task.Run(CheckForUpdates);
            }
            catch (Exception e) {
                UpdateFailed(e);
                TryEnableStartGameAnyway();
            }
        }

        /// <summary>
        /// UpdateStarted runs before Update so the speed timer is already ticking while files
        /// download.
        /// </summary>
        private void CheckForUpdates() {
            UpdateStarted();

            try {
                _context.Update();
                UpdateCompleted();
            }
            catch (Exception e) {
                UpdateFailed(e);
                TryEnableStartGameAnyway();
            }
        }

        /// <summary>
        /// The timer fires at once and then every second on thread-pool threads, ticking the speed
        /// meter and refreshing the label.
        /// </summary>
        private void UpdateStarted() {
            _timer = new Timer(state => {
                _context.Downloader.DownloadSpeedMeter.Tick();
                UpdateDownloadSpeed();
            }, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));

            Log(_context.LocalizedMessages.UpdateProcessProgressing);
        }

        /// <summary>
        /// Shows the speed only while it is above zero and clears it otherwise, so a stale speed
        /// does not stay on screen.
        /// </summary>
        private void UpdateDownloadSpeed() {
            DownloadSpeed.Dispatcher.Invoke(() => {
                if (_context.Downloader.DownloadSpeedMeter.DownloadSpeed > 0) {
                    DownloadSpeed.Content = _context.Downloader.DownloadSpeedMeter.FormattedDownloadSpeed;
                }
                else {
                    DownloadSpeed.Content = string.Empty;
                }
            });
        }

        /// <summary>
        /// Forces the bar to full whatever the last progress report said. Execute privileges are
        /// set on the game and launcher executables, and a shortcut failure is only a warning, so
        /// neither can stop the start button from appearing.
        /// </summary>
        private void UpdateCompleted() {
            _timer.Dispose();

            Log(_context.LocalizedMessages.UpdateProcessCompleted);
            _context.Logger.Info("Updating process COMPLETED!");

            MainProgressBar.Dispatcher.Invoke(() => {
                MainProgressBar.Minimum = 0;
                MainProgressBar.Maximum = 1;
                MainProgressBar.Value = 1;
                ProgressPercentage.Content = 100 + "%";
            });

            var launcherPath = _context.FileSystem.CombinePaths(_context.Settings.RootPath, _launcherExecutableName);

            EnsureExecutePrivileges(_context.FileSystem.CombinePaths(_context.Settings.GetGamePath(), _gameExecutableName).FullPath);
            EnsureExecutePrivileges(launcherPath.FullPath);

            try {
                _context.FileSystem.EnsureShortcutOnDesktop(launcherPath, $"{_launcherExecutableName} - Shortcut");
            }
            catch (Exception e) {
                _context.Logger.Warning($"Cannot create desktop shortcut: {e.Message}");
            }

            EnableStartGame();
            TryShowStaffButtons();
        }

        /// <summary>
        /// The timer may not exist yet when failure comes from StartUpdateProcess or a restart
        /// attempt, hence the null check. This method does not offer the start button; callers call
        /// TryEnableStartGameAnyway where they want that.
        /// </summary>
        private void UpdateFailed(Exception e) {
            TryShowStaffButtons();
            _timer?.Dispose();
            ResetComponents();
            Log(_context.LocalizedMessages.UpdateProcessFailed);
            _context.Logger.Error(e,"Updating process FAILED!");
        }

        /// <summary>
        /// Same restart flow as UpdateRestartNeeded, but joins the paths as strings through
        /// PathsManager.Combine instead of the context file system.
        /// </summary>
        private void UpdaterRestartNeeded(string executableName = "") {
            Log(_context.LocalizedMessages.UpdateRestartNeeded);
            _context.Logger.Info("Updating process INCOMPLETE: restart is needed!");

            string executablePath;

            if (!string.IsNullOrWhiteSpace(executableName)) {
                executablePath = PathsManager.Combine(_context.Settings.RootPath, executableName);
            }
            else {
                executablePath = PathsManager.Combine(_context.Settings.RootPath, _launcherExecutableName);
            }

            try {
                ApplicationStarter.StartApplication(executablePath, "");
                Environment.Exit(0);
            }
            catch (Exception e) {
                _context.Logger.Error(null, $"Unable to start the Launcher at {executablePath}.");
                UpdateFailed(e);
            }
        }

        /// <summary>
        /// The game can be started after a failure only when launching anyway is allowed
        /// (CreateSettings sets it to true) and a local version already exists.
        /// </summary>
        private void TryEnableStartGameAnyway() {
            if (!_launchAnywayOnError) {
                return;
            }

            if (!_context.LocalVersionExists()) {
                return;
            }

            EnableStartGame();
        }

        /// <summary>
        /// DragMove can throw when the left button is no longer pressed; any exception is swallowed
        /// so a drag attempt never crashes the window.
        /// </summary>
        private void DragMoveMouseDown(object sender, MouseButtonEventArgs e) {
            try {
                if (e.ChangedButton == MouseButton.Left) {
                    DragMove();
                }
            }
            catch {
                // ignored
            }
        }

        /// <summary>
        /// Objects that are not Exceptions are wrapped so the logger always receives an Exception.
        /// </summary>
        private void FatalExceptionObject(object exceptionObject) {
            var ex = exceptionObject as Exception;

            if (ex == null) {
                ex = new NotSupportedException("Unhandled exception doesn't derive from System.Exception: " + exceptionObject);
            }

            HandleException(ex);
        }

        /// <summary>
        /// Both the context and the logger may be null this early, so the call is skipped instead
        /// of throwing inside the unhandled-exception handler.
        /// </summary>
        private void HandleException(Exception e) {
            _context?.Logger?.Error(e, "Updating process FAILED! An unhandled error occurred!");
        }

        private void EnsureExecutePrivileges(string filePath) {
            try {
                PrivilegesSetter.EnsureExecutePrivileges(filePath);
            }
            catch (Exception e) {
                _context.Logger.Error(e,$"Unable to set executing privileges on {filePath}.");
            }
        }

        /// <summary>
        /// Swaps the progress controls for the start button; it goes through the dispatcher because
        /// the background update calls it.
        /// </summary>
        private void EnableStartGame() {
            MainLog.Dispatcher.Invoke(() => {
                MainProgressBar.Visibility = Visibility.Hidden;
                ProgressPercentage.Visibility = Visibility.Hidden;
                SizeProgress.Visibility = Visibility.Hidden;
                DownloadSpeed.Visibility = Visibility.Hidden;
                StartGameButton.Visibility = Visibility.Visible;
            });
        }

        private void StartGame() {
            StartGameButton.Content = "Launching FENVOMEX...";
            StartGameAsync();
        }

        /// <summary>
        /// Logs in only when both fields are non-blank; if the login returns null the game starts
        /// without launcher credentials. If either field is blank, the user must confirm playing as
        /// a guest, and No returns without launching.
        /// </summary>
        private async void StartGameAsync()
        {
            string loginInfo = string.Empty;
            if (!string.IsNullOrWhiteSpace(Account_Username.Text) && !string.IsNullOrWhiteSpace(Account_Password.Password)) {
                var loginResult = await Login(Account_Username.Text, Account_Password.Password);

                if (loginResult != null) {
                    var usernameParts = Account_Username.Text.Split(' ');
                    if (usernameParts != null && usernameParts.Length > 0) {
                        // The username is quoted so a name with spaces stays a single argument.
                        loginInfo = $"-launcherToken {loginResult.token} -launcherUsername \"{Account_Username.Text}\"";
                    }
                }
            }
            else {
                var dialog = MessageBox.Show("Play FENVOMEX as a guest? (Sign into FENVOMEX via the account tab in the launcher.)", "Launch as Guest?", MessageBoxButton.YesNo);

                if (dialog == MessageBoxResult.No || dialog == MessageBoxResult.Cancel) {
                    return;
                }
            }

            // Options come from config rather than the controls; the selection and check handlers
            // keep config in sync.
            var forcePc = config.Force_PC ? "-vrmode None" : string.Empty;
            var postProcessLegacy = config.OldPostProcessFX ? "-oldPostProcess" : string.Empty;
            var renderingLowQuality = config.UseLowQualityRendering ? "-screen-quality Fastest" : string.Empty;
            var useOldDrawSystem = config.OldDrawSystem ? "-oldDraw" : string.Empty;

            var windowModeArg = string.Empty;
            switch (config.WindowMode) {
                case WindowMode.BorderlessWindow:
                    windowModeArg = "-screen-fullscreen 1 -window-mode borderless";
                    break;
                case WindowMode.FullScreen:
                    windowModeArg = "-screen-fullscreen 1 -window-mode exclusive ";
                    break;
                default:
                    windowModeArg = "-screen-fullscreen 0";
                    break;
            }
            // Empty options leave extra spaces in the string. For example, borderless at 1920x1080
            // with no login and no flags starts with "-screen-fullscreen 1 -window-mode borderless
            // -screen-width 1920 -screen-height 1080 -single-instance".
            var playArgs =
                $"{windowModeArg} -screen-width {config.Resolution_X} -screen-height {config.Resolution_Y} -single-instance {loginInfo} {forcePc} {postProcessLegacy} {renderingLowQuality} {useOldDrawSystem}";

            var gamePath = _context.FileSystem.CombinePaths(_context.Settings.GetGamePath(), _gameExecutableName).FullPath;

            try {
                ApplicationStarter.StartApplication(gamePath, playArgs);
                Environment.Exit(0);
            }
            catch (Exception e) {
                _context.Logger.Error(null, $"Unable to start the application at {gamePath}.");
                UpdateFailed(e);
            }
        }

        private void OnStartGameButton(object sender, RoutedEventArgs e) {
            StartGame();
        }

        /// <summary>
        /// The null check skips the call made while the constructor restores the saved region. The
        /// new region is stored as index + 1 and used by CreateSettings on the next start, which is
        /// why the launcher exits here.
        /// </summary>
        private void DownloadRegionSelector_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (_context == null) {
                return;
            }

            config.Download_Region = DownloadRegionSelector.SelectedIndex + 1;
            MessageBox.Show(_context.LocalizedMessages.RegionRestartNeeded);
            Environment.Exit(0);
        }


        /// <summary>
        /// Stores the monitor name and looks up the saved resolution on the new monitor before
        /// refreshing the resolution list. If that resolution is missing, the first entry is
        /// selected; its handler then overwrites the saved resolution with that entry.
        /// </summary>
        private void MonitorSelector_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            SelectedMonitor = MonitorSelector.SelectedIndex;
            if (SelectedMonitor != -1) {
                var monitorInfo = (ScreenUtil.MonitorInfo)MonitorSelector.SelectedItem;
                config.MonitorName = monitorInfo.Name;

                var resIndex = monitorInfo.GetRezIndex(config.Resolution_X, config.Resolution_Y, config.RefreshRate);
                ResolutionSelector.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateTarget();
                if (resIndex != -1) {
                    ResolutionSelector.SelectedIndex = resIndex;
                }
                else {
                    ResolutionSelector.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// The list can drop to no selection while its items are refreshed, so -1 is ignored to
        /// keep the saved resolution.
        /// </summary>
        private void ResoloutionSelector_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (ResolutionSelector.SelectedIndex == -1) {
                return;
            }
            var rezConfig = (ScreenUtil.RezConfig)ResolutionSelector.SelectedItem;
            config.Resolution_X = rezConfig.xRes;
            config.Resolution_Y = rezConfig.yRez;
            config.RefreshRate = rezConfig.RefreshRate;
        }

        private void WindowModeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (WindowModeSelector.SelectedIndex == -1) {
                return;
            }
            config.WindowMode = (WindowMode)WindowModeSelector.SelectedItem;
        }

        /// <summary>
        /// The username is persisted only while Remember Me is on.
        /// </summary>
        private void Account_Username_TextChanged(object sender, TextChangedEventArgs e) {
            if (config.Remember_Me == false) {
                return;
            }

            config.Username = Account_Username.Text;
        }

        /// <summary>
        /// The password is persisted only while Remember Me is on, encrypted through DataStore; the
        /// temporary SecureString is disposed afterwards.
        /// </summary>
        private void Account_Password_PasswordChanged(object sender, RoutedEventArgs e) {
            if (config.Remember_Me == false) {
                return;
            }
            var securePassword = DataStore.ToSecureString(Account_Password.Password);
            config.Password = DataStore.EncryptString(securePassword);
            securePassword.Dispose();
        }

        /// <summary>
        /// Calls both change handlers directly so the values already typed are stored at once;
        /// neither handler uses its arguments.
        /// </summary>
        private void Account_RememberMe_Checked(object sender, RoutedEventArgs e) {
            config.Remember_Me = true;
            Account_Username_TextChanged(null, null);
            Account_Password_PasswordChanged(null, null);
        }

        /// <summary>
        /// Turning Remember Me off also erases the stored username and password.
        /// </summary>
        private void Account_RememberMe_Unchecked(object sender, RoutedEventArgs e) {
            config.Remember_Me = false;
            config.Username = "";
            config.Password = "";
        }

        private void UseOldDrawSystem_Checked(object sender, RoutedEventArgs e) {
            config.OldDrawSystem = true;
        }
        private void UseOldDrawSystem_Unchecked(object sender, RoutedEventArgs e) {
            config.OldDrawSystem = false;
        }

        private void LowQualityRendering_Checked(object sender, RoutedEventArgs e) {
            config.UseLowQualityRendering = true;
        }
        private void LowQualityRendering_Unchecked(object sender, RoutedEventArgs e) {
            config.UseLowQualityRendering = false;
        }

        private void LegacyPostProcessing_Checked(object sender, RoutedEventArgs e) {
            config.OldPostProcessFX = true;
        }
        private void LegacyPostProcessing_Unchecked(object sender, RoutedEventArgs e) {
            config.OldPostProcessFX = false;
        }

        private void ForcePCMode_Checked(object sender, RoutedEventArgs e) {
            config.Force_PC = true;
        }
        private void ForcePCMode_Unchecked(object sender, RoutedEventArgs e) {
            config.Force_PC = false;
        }

        private void EnhancedLogging_Checked(object sender, RoutedEventArgs e) {
            config.EnhancedLogging = true;
        }
        private void EnhancedLogging_Unchecked(object sender, RoutedEventArgs e) {
            config.EnhancedLogging = false;
        }

        /// <summary>
        /// The button is disabled during the await so only one test runs at a time; a null result
        /// from Login counts as failure.
        /// </summary>
        private async void TestLoginButton_Click(object sender, RoutedEventArgs e) {
            TestLoginButton.IsEnabled = false;
            TestLoginButton.Content = "Testing...";
            var loginResult = await Login(Account_Username.Text, Account_Password.Password);

            TestLoginButton.IsEnabled = true;
            TestLoginButton.Content = loginResult == null? "Failed!" : "Success!";
        }

        private void PatreonLogo_MouseUp(object sender, MouseButtonEventArgs e) {
            // UseShellExecute lets the shell open the address in the default browser.
            var psi = new System.Diagnostics.ProcessStartInfo {
                FileName = "https://www.patreon.com/fenvomex",
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(psi);
        }

        private void MinimizeButton_Click(object sender, MouseButtonEventArgs e) {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Shuts down through the WPF application, unlike the other exits, which call
        /// Environment.Exit.
        /// </summary>
        private void ExitButton_Click(object sender, MouseButtonEventArgs e) {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Returns early when either credential is empty. Otherwise it waits synchronously on
        /// Login's task, then stores the user type and token for Token and CreateSettings. The two
        /// calls that follow leave a staff user's branch picker visible but disabled until an
        /// update completes or fails.
        /// </summary>
        protected void SetupUserType() {
            if (string.IsNullOrEmpty(Account_Password.Password) || string.IsNullOrEmpty(Account_Username.Text)) {
                return;
            }

            var result = Login(Account_Username.Text, Account_Password.Password).Result;
            if (result != null) {
                userType = result.GetUserType();
                userToken = result.token;

                TryShowStaffButtons();
                TryDisableStaffButtons();
            }
        }

        /// <summary>
        /// No-op for non-staff users; goes through the dispatcher because update completion and
        /// failure run on background threads.
        /// </summary>
        private void TryShowStaffButtons() {
            MainLog.Dispatcher.Invoke(() => {
                if (userType != UserType.Staff) {
                    return;
                }
                StaffBranchStack.Visibility = Visibility.Visible;
                StaffBranchPicker.IsEnabled = true;
            });
        }

        private void TryDisableStaffButtons() {
            MainLog.Dispatcher.Invoke(() => {
                if (userType != UserType.Staff) {
                    return;
                }
                StaffBranchPicker.IsEnabled = false;
            });
        }

        /// <summary>
        /// The null check skips the call made during the constructor. Storing the branch and
        /// rebuilding the context switches the URL, game folder and token (index 1 is the dev
        /// branch), and then the update starts again.
        /// </summary>
        private void StaffBranchPicker_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (_context == null) {
                return;
            }
            config.Branch = StaffBranchPicker.SelectedIndex;
            Initialize(CreateSettings());

            StartUpdateProcess();
        }
    }
}
