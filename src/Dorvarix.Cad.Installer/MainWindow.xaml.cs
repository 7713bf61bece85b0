/*
 * Runs a WPF installer wizard through agreement, component, installing and done or error pages.
 * ShowPage resets the panels and shared buttons, then sets up the chosen page, and _page records
 * it so the primary and secondary buttons know what to do. Installing runs the engine
 * asynchronously and shows its status text through the dispatcher. The window closes only after an
 * explicit action sets _allowClose, and any close is cancelled while _installing is true.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Dorvarix.Cad.Installer;

public partial class MainWindow : Window
{
    private readonly CadInstallerEngine _engine = new();
    /// <summary>
    /// Each image is loaded once per window and reused across pages.
    /// </summary>
    private readonly BitmapImage _spaceArtwork = LoadArtwork("artwork-space.jpg");
    private readonly BitmapImage _planArtwork = LoadArtwork("artwork-plan.jpg");
    private readonly BitmapImage _renderArtwork = LoadArtwork("artwork-render.jpg");
    private InstallerPage _page;
    /// <summary>
    /// Blocks a second install run and all closing while the engine runs.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// Set only just before an explicit Close, so OnWindowClosing cancels any close that did not
    /// set it first.
    /// </summary>
    private bool _allowClose;
    private DoubleAnimation? _progressAnimation;

    private enum InstallerPage
    {
        Agreement,
        Components,
        Installing,
        Done,
        Error,
    }

    public MainWindow()
    {
        InitializeComponent();
        // Dispatcher.Invoke sets the status text on the UI thread, whichever thread the engine
        // raises the event from.
        _engine.StatusChanged += (_, status) => Dispatcher.Invoke(() => InstallStatusText.Text = status);
        ShowPage(InstallerPage.Agreement);
    }

    /// <summary>
    /// OnLoad caching reads the pack resource fully at EndInit, and Freeze makes the image
    /// immutable so it can be shared across threads.
    /// </summary>
    private static BitmapImage LoadArtwork(string fileName)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri($"pack://application:,,,/Assets/{fileName}", UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void ShowPage(InstallerPage page)
    {
        _page = page;
        // Resetting first matters because later pages change these; without it, the 28-point title
        // from Done or the hidden buttons from Installing would carry into a later page.
        AgreementPanel.Visibility = Visibility.Collapsed;
        ComponentsPanel.Visibility = Visibility.Collapsed;
        InstallingPanel.Visibility = Visibility.Collapsed;
        DonePanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
        PrimaryButton.Visibility = Visibility.Visible;
        SecondaryButton.Visibility = Visibility.Visible;
        SecondaryButton.IsEnabled = true;
        PrimaryButton.Width = 160;
        SecondaryButton.Width = 132;
        TitleText.FontSize = 31;
        CloseButton.IsEnabled = true;

        switch (page)
        {
            case InstallerPage.Agreement:
                StepText.Text = "1 / 4";
                TitleText.Text = "DORVARIX CAD 설치";
                ArtworkImage.Source = _spaceArtwork;
                AgreementPanel.Visibility = Visibility.Visible;
                PrimaryButton.Content = "계속";
                // IsChecked is a nullable bool, so comparing with true treats an indeterminate box
                // as unchecked.
                PrimaryButton.IsEnabled = AgreementCheckBox.IsChecked == true;
                SecondaryButton.Content = "닫기";
                break;
            case InstallerPage.Components:
                StepText.Text = "2 / 4";
                TitleText.Text = "설치 구성";
                ArtworkImage.Source = _planArtwork;
                ComponentsPanel.Visibility = Visibility.Visible;
                PrimaryButton.Content = "설치";
                PrimaryButton.IsEnabled = true;
                SecondaryButton.Content = "뒤로";
                break;
            case InstallerPage.Installing:
                StepText.Text = "3 / 4";
                TitleText.Text = "DORVARIX CAD 설치 중";
                ArtworkImage.Source = _renderArtwork;
                InstallingPanel.Visibility = Visibility.Visible;
                PrimaryButton.Visibility = Visibility.Collapsed;
                SecondaryButton.Visibility = Visibility.Collapsed;
                // The title-bar close is disabled during installation, in addition to the guards
                // in the close handlers.
                CloseButton.IsEnabled = false;
                StartProgressAnimation();
                break;
            case InstallerPage.Done:
                StepText.Text = "4 / 4";
                TitleText.Text = "DORVARIX CAD가 준비되었습니다";
                TitleText.FontSize = 28;
                ArtworkImage.Source = _renderArtwork;
                DonePanel.Visibility = Visibility.Visible;
                // AutoCAD is checked once, when the page is shown, not again after that.
                AcadRunningText.Visibility = CadInstallerEngine.IsAutoCadRunning() ? Visibility.Visible : Visibility.Collapsed;
                PrimaryButton.Content = "완료";
                PrimaryButton.IsEnabled = true;
                SecondaryButton.Visibility = Visibility.Collapsed;
                break;
            case InstallerPage.Error:
                StepText.Text = "설치 중단";
                TitleText.Text = "설치를 완료하지 못했습니다";
                TitleText.FontSize = 28;
                ArtworkImage.Source = _spaceArtwork;
                ErrorPanel.Visibility = Visibility.Visible;
                PrimaryButton.Content = "다시 시도";
                PrimaryButton.IsEnabled = true;
                SecondaryButton.Content = "닫기";
                break;
        }
    }

    private void OnAgreementChanged(object sender, RoutedEventArgs e)
    {
        // The checkbox only controls the primary button on the agreement page, where that button
        // means "continue".
        if (_page == InstallerPage.Agreement)
        {
            PrimaryButton.IsEnabled = AgreementCheckBox.IsChecked == true;
        }
    }

    private async void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        switch (_page)
        {
            case InstallerPage.Agreement:
                ShowPage(InstallerPage.Components);
                break;
            // Retrying from the Error page runs the whole install again.
            case InstallerPage.Components or InstallerPage.Error:
                await RunInstallAsync();
                break;
            case InstallerPage.Done:
                // _allowClose must be set before Close, or OnWindowClosing cancels the close.
                _allowClose = true;
                Close();
                break;
        }
    }

    private void OnSecondaryClick(object sender, RoutedEventArgs e)
    {
        switch (_page)
        {
            case InstallerPage.Agreement or InstallerPage.Error:
                _allowClose = true;
                Close();
                break;
            case InstallerPage.Components:
                ShowPage(InstallerPage.Agreement);
                break;
        }
    }

    private async Task RunInstallAsync()
    {
        // Stops a second run if the click arrives while an install is already in progress.
        if (_installing)
        {
            return;
        }

        _installing = true;
        var progressStopwatch = Stopwatch.StartNew();
        PrimaryButton.IsEnabled = false;
        ErrorText.Text = string.Empty;
        ShowPage(InstallerPage.Installing);

        try
        {
            await _engine.InstallAsync(CancellationToken.None);
            // Keeps the installing page up for at least 2200 ms: an install that takes 500 ms
            // waits another 1700 ms, while one that takes 3 s waits no longer.
            var remainingProgress = TimeSpan.FromMilliseconds(2200) - progressStopwatch.Elapsed;
            if (remainingProgress > TimeSpan.Zero)
            {
                await Task.Delay(remainingProgress);
            }
            StopProgressAnimation(completed: true);
            ShowPage(InstallerPage.Done);
        }
        catch (Exception error)
        {
            StopProgressAnimation(completed: false);
            // The error message is shown on the Error page, where the primary button retries.
            ErrorText.Text = error.Message;
            ShowPage(InstallerPage.Error);
        }
        finally
        {
            // Cleared on success and on failure alike, so retry and close work again afterwards.
            _installing = false;
        }
    }

    private void StartProgressAnimation()
    {
        // The 82-wide fill slides between 0 and 308 and back; 308 plus 82 equals 390, the fill
        // width used on completion, so the block reaches the far end.
        ProgressFill.Width = 82;
        ProgressTransform.X = 0;
        _progressAnimation = new DoubleAnimation
        {
            From = 0,
            To = 308,
            Duration = TimeSpan.FromSeconds(1.25),
            RepeatBehavior = RepeatBehavior.Forever,
            AutoReverse = true,
        };
        ProgressTransform.BeginAnimation(TranslateTransform.XProperty, _progressAnimation);
    }

    private void StopProgressAnimation(bool completed)
    {
        // Passing null removes the running animation, so the local X value set next takes effect
        // again.
        ProgressTransform.BeginAnimation(TranslateTransform.XProperty, null);
        ProgressTransform.X = 0;
        // On success the fill is drawn full width; on failure it is emptied.
        ProgressFill.Width = completed ? 390 : 0;
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // DragMove only works while the left button is held down, so it is called only in that
            // case.
            DragMove();
        }
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        if (!_installing)
        {
            _allowClose = true;
            Close();
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the window on any page except during installation.
        if (e.Key == Key.Escape && !_installing)
        {
            _allowClose = true;
            Close();
        }
    }

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        if (_installing || !_allowClose)
        {
            // Cancels every close made while installing, or made without an explicit close action
            // first.
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Shows a page without running the engine. Step 0 pre-checks the agreement so Continue is
    /// enabled, step 2 shows the installing page with a fixed status, and any other value,
    /// negatives included, shows Done.
    /// </summary>
    internal void ApplyPreviewState(int step)
    {
        switch (step)
        {
            case 0:
                AgreementCheckBox.IsChecked = true;
                ShowPage(InstallerPage.Agreement);
                break;
            case 1:
                ShowPage(InstallerPage.Components);
                break;
            case 2:
                ShowPage(InstallerPage.Installing);
                InstallStatusText.Text = "Windows 관리자 승인을 기다리고 있습니다";
                break;
            default:
                ShowPage(InstallerPage.Done);
                break;
        }
    }

    internal void AllowPreviewClose()
    {
        // Clearing both flags lets the next Close pass OnWindowClosing whatever page is showing.
        _installing = false;
        _allowClose = true;
    }
}
