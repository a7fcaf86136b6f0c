/*
 * Drives a small WPF launcher window that prepares an installer payload and then starts it. On
 * load it parses the command line and either plays a timed fake download (preview) or runs the
 * payload workflow. Progress reports from either path flow through HandleProgressUpdate into the
 * status text, bar and detail line, throttled by a burst policy. When the payload is ready, the
 * window either closes after a pause or shell-starts the file, waits for the new process's first
 * window, raises it and closes itself. Closing the window cancels any pending waits through one
 * shared cancellation source, while errors leave the window open showing the message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Installer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Used when preview mode is requested without its own duration.
        /// </summary>
        private static readonly TimeSpan DefaultPreviewDuration = TimeSpan.FromSeconds(8);
        private readonly InstallerSunSpinController _sunSpinController;
        /// <summary>
        /// Cancelled in Window_Closed, so preview delays and the wait for the installer window stop
        /// once this window closes.
        /// </summary>
        private readonly CancellationTokenSource _workflowCancellation = new CancellationTokenSource();
        /// <summary>
        /// Decides, for each update and the elapsed time, whether a progress report is drawn at
        /// all.
        /// </summary>
        private readonly InstallerProgressBurstPolicy _progressBurstPolicy = new InstallerProgressBurstPolicy();
        /// <summary>
        /// Started with the window, so the burst policy sees time measured from construction rather
        /// than from the start of the workflow.
        /// </summary>
        private readonly Stopwatch _progressPresentationTimer = Stopwatch.StartNew();

        public MainWindow()
        {
            InitializeComponent();
            // The theme is applied right after InitializeComponent because it sets images and
            // brushes on named elements, and before the spinner is built from TitleSun and
            // BodySun.
            ApplySystemTheme();
            _sunSpinController = new InstallerSunSpinController(new FrameworkElement[] { TitleSun, BodySun });
        }

        public void RestoreAndActivate()
        {
            // When called from another thread, the call is queued to the UI thread and this
            // invocation returns without waiting for it.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(RestoreAndActivate));
                return;
            }

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Show();
            Activate();

            // The handle is zero until the window has a native source; in that case only the WPF
            // Show and Activate calls are made.
            IntPtr windowHandle = new WindowInteropHelper(this).Handle;
            if (windowHandle != IntPtr.Zero)
            {
                // Adds a native restore and foreground request on top of the WPF Show and Activate
                // calls.
                ShowWindowAsync(windowHandle, RestoreWindowCommand);
                SetForegroundWindow(windowHandle);
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The spinner starts before any work, so it animates during both preview and the real
            // workflow.
            _sunSpinController.Start();

            InstallerLaunchOptions options = InstallerLaunchOptions.Parse(Environment.GetCommandLineArgs());
            if (options.IsPreview)
            {
                // Preview mode never touches the payload workflow; it only animates fake progress
                // and then closes.
                await RunPreviewAsync(options.PreviewDuration ?? DefaultPreviewDuration);
                return;
            }

            await RunInstallerWorkflowAsync(options);
        }

        private async Task RunInstallerWorkflowAsync(InstallerLaunchOptions options)
        {
            try
            {
                // A Progress created here on the UI thread posts each report back to that thread,
                // so HandleProgressUpdate can set controls directly.
                var progress = new Progress<InstallerProgressUpdate>(HandleProgressUpdate);
                var workflow = new InstallerPayloadWorkflow();
                // Yields the local path of the prepared payload; any exception it throws,
                // including cancellation, lands in the catch blocks below.
                string payloadPath = await workflow.PrepareAsync(
                    options.ManifestUrl,
                    options.ForceDownload,
                    progress,
                    _workflowCancellation.Token);

                // Brings the window forward before the final state is shown, in case it was
                // minimized during the work.
                RestoreAndActivate();
                // The Ready stage also makes HandleProgressUpdate start slowing the spinner.
                HandleProgressUpdate(new InstallerProgressUpdate(
                    InstallerProgressStage.Ready,
                    "Finishing up…",
                    100));
                // Yielding at Render priority lets the 100% state draw before the close or launch
                // that follows.
                await Dispatcher.Yield(DispatcherPriority.Render);

                if (options.NoLaunch)
                {
                    // With NoLaunch the finished state stays visible for 1.25 seconds, then the
                    // window closes without starting the payload.
                    await Task.Delay(TimeSpan.FromMilliseconds(1250));
                    Close();
                    return;
                }

                // These controls are set directly rather than through HandleProgressUpdate, so the
                // burst policy cannot drop this final text.
                StatusText.Text = "Opening Installer…";
                InstallerProgressBar.IsIndeterminate = false;
                InstallerProgressBar.Value = 100;
                ProgressPercentText.Text = "100%";
                TransferDetailText.Text = string.Empty;
                TransferDetailText.Visibility = Visibility.Hidden;
                await Task.Delay(250);

                // Shell execution lets Windows decide how to open the payload, and the payload's
                // folder becomes the working directory.
                var processInfo = new ProcessStartInfo(payloadPath)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(payloadPath)
                };

                // Process.Start can return null when using shell execution; that case is treated
                // as a failure to start.
                Process? installerProcess = Process.Start(processInfo)
                    ?? throw new InvalidOperationException("The installer process could not be started.");
                // Waits up to 30 seconds for the started process to show a main window, raising
                // that window when it appears.
                bool surfaceVisible = await WaitForInstallerSurfaceAsync(
                    installerProcess,
                    TimeSpan.FromSeconds(30),
                    _workflowCancellation.Token);

                // Only an early exit counts as an error; if the 30 seconds pass while the process
                // is still running, this window closes anyway.
                if (!surfaceVisible && installerProcess.HasExited)
                {
                    throw new InvalidOperationException(
                        "The installer closed before its first window appeared.");
                }

                Close();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is treated as the user leaving, so the window just closes with no
                // message.
                Close();
            }
            catch (Exception error)
            {
                // Any other failure keeps the window open, shows the exception message as the
                // status, and hides the bar and detail line.
                RestoreAndActivate();
                HeadingText.Text = "We couldn’t open the installer";
                StatusText.Text = error.Message;
                InstallerProgressBar.IsIndeterminate = false;
                InstallerProgressBar.Visibility = Visibility.Hidden;
                ProgressPercentText.Text = string.Empty;
                TransferDetailText.Text = string.Empty;
                TransferDetailText.Visibility = Visibility.Hidden;
            }
        }

        private async Task RunPreviewAsync(TimeSpan duration)
        {
            try
            {
                // On each 100 ms tick, the percent is derived from elapsed time and capped at 99,
                // so 100 appears only in the Ready update; with the default 8 s, 2 s elapsed gives
                // 25%.
                var timer = Stopwatch.StartNew();
                while (timer.Elapsed < duration)
                {
                    int percent = Math.Min(99, (int)Math.Floor(timer.Elapsed.TotalMilliseconds / duration.TotalMilliseconds * 100));
                    // Bytes are scaled from a fixed 173 MiB total in long arithmetic, multiplying
                    // before dividing: 25% gives 181,403,648 × 25 / 100 = 45,350,912 bytes, and at
                    // 99% the product exceeds the int range before the division.
                    long bytesReceived = 173L * 1024 * 1024 * percent / 100;
                    HandleProgressUpdate(new InstallerProgressUpdate(
                        InstallerProgressStage.Downloading,
                        "Downloading Installer",
                        percent,
                        InstallerPayloadWorkflow.FormatTransferDetail(bytesReceived, 173L * 1024 * 1024)));
                    // This cancellable delay throws once the window closes, which ends the loop
                    // through the catch below.
                    await Task.Delay(100, _workflowCancellation.Token);
                }

                HandleProgressUpdate(new InstallerProgressUpdate(
                    InstallerProgressStage.Ready,
                    "Finishing up…",
                    100));
                // Holds the finished state for 1.25 seconds before closing, the same pause the
                // NoLaunch path uses.
                await Task.Delay(1250, _workflowCancellation.Token);
                Close();
            }
            catch (OperationCanceledException)
            {
                // The window closed while preview progress was still running.
            }
        }

        private void HandleProgressUpdate(InstallerProgressUpdate update)
        {
            // A null report changes nothing, not even the spinner.
            if (update is null)
            {
                return;
            }

            // The spinner is told to decelerate before the burst check, so a Ready report slows it
            // even when the policy skips drawing that report.
            if (update.Stage == InstallerProgressStage.Ready)
            {
                _sunSpinController.BeginDeceleration();
            }

            // Reports the policy rejects are dropped entirely, and the text, bar and detail line
            // keep their previous values.
            if (!_progressBurstPolicy.ShouldPresent(update, _progressPresentationTimer.Elapsed))
            {
                return;
            }

            StatusText.Text = update.StatusText;
            // The presentation derives the bar's indeterminate flag, its value and the percent
            // label from the update.
            InstallerProgressPresentation presentation = InstallerProgressPresentation.From(update);
            InstallerProgressBar.Visibility = Visibility.Visible;
            InstallerProgressBar.IsIndeterminate = presentation.IsIndeterminate;
            InstallerProgressBar.Value = presentation.Value;
            ProgressPercentText.Text = presentation.PercentText;
            TransferDetailText.Text = update.DetailText;
            // An empty detail line is hidden rather than collapsed, so it keeps its layout space.
            TransferDetailText.Visibility = string.IsNullOrWhiteSpace(update.DetailText)
                ? Visibility.Hidden
                : Visibility.Visible;
        }

        private static async Task<bool> WaitForInstallerSurfaceAsync(
            Process installerProcess,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            // Polls every 100 ms until the timeout, returning false on exit or timeout and true
            // once a main window exists; cancellation throws from the check or from a delay.
            var timer = Stopwatch.StartNew();
            while (timer.Elapsed < timeout)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Refresh discards cached process information, so HasExited and MainWindowHandle
                // reflect the current state on each pass.
                installerProcess.Refresh();

                if (installerProcess.HasExited)
                {
                    return false;
                }

                if (installerProcess.MainWindowHandle != IntPtr.Zero)
                {
                    ShowWindowAsync(installerProcess.MainWindowHandle, RestoreWindowCommand);
                    // Moves the installer's window to the top of the Z-order and shows it, without
                    // changing its position or size.
                    SetWindowPos(
                        installerProcess.MainWindowHandle,
                        TopWindow,
                        0,
                        0,
                        0,
                        0,
                        DoNotResizeWindow | DoNotMoveWindow | ShowWindowFlag);
                    SetForegroundWindow(installerProcess.MainWindowHandle);
                    // Returns true only after a further 250 ms, so the caller closes this window
                    // after that pause.
                    await Task.Delay(250, cancellationToken);
                    return true;
                }

                await Task.Delay(100, cancellationToken);
            }

            return false;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging starts only while the left button is still held.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            try
            {
                // DragMove moves the window with the mouse until the button is released.
                DragMove();
            }
            catch (InvalidOperationException)
            {
                // DragMove can throw if the mouse button state changes during the gesture.
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _sunSpinController.Dispose();
            // Cancellation comes before disposal, so pending preview delays and the
            // installer-window wait end with OperationCanceledException.
            _workflowCancellation.Cancel();
            _workflowCancellation.Dispose();
        }

        private void ApplySystemTheme()
        {
            // A light theme keeps the colors from XAML and uses the dark-named logo; a dark theme
            // gets the light-named logo and the dark brushes below.
            bool usesLightAppsTheme = ReadAppsUseLightTheme();

            BitmapImage sunImage = new BitmapImage(new Uri(
                usesLightAppsTheme
                    ? "pack://application:,,,/Images/SunLogoDark64.png"
                    : "pack://application:,,,/Images/SunLogoLight64.png",
                UriKind.Absolute));
            TitleSun.Source = sunImage;
            BodySun.Source = sunImage;

            if (usesLightAppsTheme)
            {
                return;
            }

            // One brush is shared by the shell border and its shadow border, which works because
            // every brush here is frozen.
            Brush chromeBrush = CreateFrozenBrush(11, 22, 38);
            ShellBorder.Background = chromeBrush;
            ShadowBorder.Background = chromeBrush;
            ShellBorder.BorderBrush = CreateFrozenBrush(38, 54, 74);
            ContentBorder.Background = CreateFrozenBrush(14, 26, 42);
            ContentBorder.BorderBrush = CreateFrozenBrush(43, 61, 83);

            Brush primaryTextBrush = CreateFrozenBrush(244, 247, 251);
            TitleWordmark.Foreground = primaryTextBrush;
            HeadingText.Foreground = primaryTextBrush;
            StatusText.Foreground = CreateFrozenBrush(186, 197, 212);
            InstallerProgressBar.Background = CreateFrozenBrush(38, 54, 74);
            InstallerProgressBar.BorderBrush = CreateFrozenBrush(57, 76, 99);
            ProgressPercentText.Foreground = CreateFrozenBrush(186, 197, 212);
            TransferDetailText.Foreground = CreateFrozenBrush(186, 197, 212);
            MinimizeButton.Foreground = primaryTextBrush;
        }

        private static bool ReadAppsUseLightTheme()
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                object? value = key?.GetValue("AppsUseLightTheme");
                // A missing key, a missing value or a non-integer value counts as light, and only
                // a stored integer 0 means dark: a value of 0 returns false and a value of 1
                // returns true.
                return value is not int useLightTheme || useLightTheme != 0;
            }
            catch
            {
                // Any registry error also falls back to the light theme.
                return true;
            }
        }

        private static Brush CreateFrozenBrush(byte red, byte green, byte blue)
        {
            var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            // Freezing makes the brush immutable, so it can be shared between elements and needs
            // no change tracking.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Native values for the user32 calls below: the restore show command, plus SetWindowPos
        /// flags that keep size and position while showing the window.
        /// </summary>
        private const int RestoreWindowCommand = 9;
        private const uint DoNotResizeWindow = 0x0001;
        private const uint DoNotMoveWindow = 0x0002;
        private const uint ShowWindowFlag = 0x0040;
        /// <summary>
        /// Zero as the insert-after handle places the window at the top of the Z-order.
        /// </summary>
        private static readonly IntPtr TopWindow = IntPtr.Zero;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            IntPtr hWnd,
            IntPtr hWndInsertAfter,
            int x,
            int y,
            int width,
            int height,
            uint flags);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
