/*
 * Runs a full-screen slideshow in a WebView2 control, with two scrolling marquee bars. The
 * constructor sets up logging, settings, the HTTP client and two timers. Window_Loaded then
 * prepares the web view, shows a license panel if no customer GUID is stored, fetches the current
 * slideshow and loops over its slides without end. Each slide is shown by pointing the web view at
 * a local HTML template filled with the slide's file or id, at a PDF, or at a web link; video
 * slides wait until the page posts "video_ended". A 30-second timer refreshes the marquee texts
 * and restarts the process when the server reports a new show, while a 1-second timer moves the
 * marquees.
 */
using Microsoft.Web.WebView2.Core;
using slideshow.dto;
using slideshow.windows.Client;
using slideshow.windows.Helpers;
using slideshow.windows.Settings;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Serilog;
using Serilog.Core;

namespace slideshow.windows;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Win32 call; the constructor passes int.MaxValue for both coordinates to move the mouse
    /// pointer away from the slides.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetCursorPos")]
    private static extern bool SetCursorPos(int X, int Y);

    /// <summary>
    /// Set before a video or YouTube slide plays and cleared by WebView_WebMessageReceived on
    /// "video_ended"; the playback loop polls it every 250 ms.
    /// </summary>
    private bool _isVideoPlaying;
    /// <summary>
    /// UpdateTimer_Tick treats an Id of 0 as "no slideshow loaded yet" and skips the new-show
    /// check.
    /// </summary>
    private Slideshow _slideshow = new();
    /// <summary>
    /// Read by WebView_NavigationCompleted to pick the script to run, so it must be assigned before
    /// the web view navigates to the slide.
    /// </summary>
    private Slide _currentSlide = new();
    private readonly SlideshowClient _slideshowClient;
    private readonly DispatcherTimer _marqueeTimer;
    private readonly DispatcherTimer _updateTimer;
    private readonly Logger _logger;

    public MainWindow()
    {

        InitializeComponent();
        var logFile = Path.Combine(SettingsManager.BasePath, "log.txt");
        // Logs at Verbose level to the debug output and to a daily rolling file. Each file is
        // capped at 1 GiB (1024 × 1024 × 1024 bytes), and five files are kept.
        _logger = new LoggerConfiguration()
            .WriteTo.Debug(
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                logFile,
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024L * 1024L * 1024L,
                retainedFileCountLimit: 5)
            .CreateLogger();
        
        // The "-mini" argument keeps an ordinary window and leaves the mouse pointer where it is.
        if (!Environment.GetCommandLineArgs().Any(a => a == "-mini"))
        {
            SetFullScreen();
            SetCursorPos(int.MaxValue, int.MaxValue);
        }

        // Must run before GetBaseUrl is read for the HTTP client below.
        SettingsManager.InitializeSettings();

        var httpClient = new HttpClient { BaseAddress = new Uri(SettingsManager.GetBaseUrl()) };
        _slideshowClient = new SlideshowClient(httpClient, _logger);

        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _updateTimer.Tick += UpdateTimer_Tick;

        _marqueeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
        _marqueeTimer.Tick += MarqueeTimer_Tick;
    }

    /// <summary>
    /// The restart starts a new copy of the executable, then shuts this one down.
    /// Environment.ProcessPath can be null, so it is checked before Process.Start.
    /// </summary>
    private async void UpdateTimer_Tick(object? sender, EventArgs e)
    {
        if (_slideshow.Id != 0)
        {
            var showChanged = await _slideshowClient.CheckForNewShowAsync(_slideshow.Id);
            if (showChanged && !string.IsNullOrEmpty(Environment.ProcessPath))
            {
                Process.Start(Environment.ProcessPath);
                Application.Current.Shutdown();
            }
        }

        // Runs on every tick, even while no slideshow is loaded.
        await SetMarqueeTextsAsync();
    }

    /// <summary>
    /// Moves each marquee one step per second. MoveMarquee animates that step over one second, so
    /// the text appears to scroll continuously.
    /// </summary>
    private void MarqueeTimer_Tick(object? sender, EventArgs e)
    {
        topMarquee.Dispatcher.Invoke(() => topMarquee.MoveMarquee());
        bottomMarquee.Dispatcher.Invoke(() => bottomMarquee.MoveMarquee());
    }

    private async void Window_Loaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            // CoreWebView2 exists only after this await, so its Settings and events can be used
            // only from here on.
            await webView.EnsureCoreWebView2Async();
            webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
            webView.WebMessageReceived += WebView_WebMessageReceived;
            webView.NavigationCompleted += WebView_NavigationCompleted;

            var zoom = SettingsManager.GetZoomFactor();
            if (zoom != 1)
            {
                webView.ZoomFactor = zoom;
            }

            // check for customer guid
            if (string.IsNullOrEmpty(SettingsManager.GetCustomerGuid()))
            {
                // licensing needed, show input panel
                licensePanel.Visibility = Visibility.Visible;
                // Returns before the timers and the slide loop start. LicenseButton_Click restarts
                // the process once a valid license has been entered.
                return;
            }

            progressBar.Visibility = Visibility.Visible;

            // get slideshow
            var slideshow = await _slideshowClient.GetCurrentSlideshowAsync()
                            ?? throw new Exception("Cannot get current slideshow");
            _slideshow = slideshow;

            progressBar.Visibility = Visibility.Collapsed;
            webView.Visibility = Visibility.Visible;

            // Filled before the timers start, so the first marquee move already has text.
            await SetMarqueeTextsAsync();
            _updateTimer.Start();
            _marqueeTimer.Start();

            // Endless loop: the finally block resets i to -1 after the last slide, so i++ brings
            // it back to 0, and waits briefly so that a pass in which every slide is skipped does
            // not block the window.
            for (var i = 0; i < _slideshow?.Slides.Count; i++)
            {
                // The per-slide try logs an error, such as a missing file, and the loop moves on
                // to the next slide.
                try
                {
                    _currentSlide = _slideshow.Slides[i];
                    // Each slide plays Repeats times; a value of 0 or less skips the slide.
                    for (var j = 1; j <= _currentSlide.Repeats; j++)
                    {
                        // Play Slide
                        if (_currentSlide.Type == SlideTypes.Image)
                        {
                            await PlayLocalHtmlFile(_currentSlide);
                            await Task.Delay(GetSlideDuration(_currentSlide));
                        }
                        else if (_currentSlide.Type == SlideTypes.PDF)
                        {
                            PlayPdfFile(_currentSlide);
                            await Task.Delay(GetSlideDuration(_currentSlide));
                        }
                        else if (_currentSlide.Type == SlideTypes.Video)
                        {
                            await PlayLocalHtmlFile(_currentSlide);
                            _isVideoPlaying = true;
                            // Blocks this slide until the page reports "video_ended"; no timeout
                            // is applied.
                            while (_isVideoPlaying)
                            {
                                await Task.Delay(250);
                            }
                        }
                        else if (_currentSlide.Type == SlideTypes.YouTube)
                        {
                            if (!NetworkHelper.IsOnline())
                            {
                                // Skips only this repeat, so offline each repeat ends at once
                                // without any delay.
                                continue;
                            }

                            await PlayYoutube(_currentSlide);
                            _isVideoPlaying = true;
                            while (_isVideoPlaying)
                            {
                                await Task.Delay(250);
                            }
                        }
                        else if (_currentSlide.Type == SlideTypes.Link)
                        {
                            if (!NetworkHelper.IsOnline())
                            {
                                continue;
                            }

                            PlayLink(_currentSlide);
                            await Task.Delay(GetSlideDuration(_currentSlide));
                        }
                        else
                        {
                            _logger.Warning($"Unknown Slide Type {_currentSlide.Type}");
                        }
                    }
                }
                catch (Exception exception)
                {
                    _logger.Error(exception.ToString());
                }
                finally
                {
                    // The finally block also runs after a failed slide, so the loop still wraps
                    // around. With 3 slides, i = 2 becomes -1, then i++ gives 0.
                    if (i == _slideshow?.Slides.Count - 1)
                    {
                        i = -1;
                        await Task.Delay(250);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Failures outside the per-slide try, such as web view setup or fetching the
            // slideshow, end the application.
            _logger.Error(ex.ToString());
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// First navigates to blank.html to clear the previous slide. It then reads "{type}.html", puts
    /// the slide's file path in place of the placeholder, writes the result to "{type}_play.html"
    /// and navigates there. For example, type "Video" uses video.html and writes video_play.html.
    /// </summary>
    private async Task PlayLocalHtmlFile(Slide slide)
    {
        webView.Source = new Uri(Path.Combine(SettingsManager.SlidesDirectory, "blank.html"));
        var type = slide.Type.ToLower();
        var playFile = Path.Combine(SettingsManager.SlidesDirectory, $"{type}_play.html");
        var slidePath = GetPathToSlide(slide);
        // The file is checked before the template is written, so a missing slide throws and leaves
        // the blank page showing.
        if (!File.Exists(slidePath))
        {
            throw new Exception($"Cannot find file {slidePath}");
        }

        var htmlContent = await File.ReadAllTextAsync(Path.Combine(SettingsManager.SlidesDirectory, $"{type}.html"));
        htmlContent = htmlContent.Replace("%%HERECOMESTHEFILE%%", slidePath);
        await File.WriteAllTextAsync(playFile, htmlContent);
        webView.Source = new Uri(playFile);
    }

    /// <summary>
    /// Same template scheme as PlayLocalHtmlFile, but with the slide's ExternalId inserted into
    /// youtube.html.
    /// </summary>
    private async Task PlayYoutube(Slide slide)
    {
        webView.Source = new Uri(Path.Combine(SettingsManager.SlidesDirectory, "blank.html"));
        var playFile = Path.Combine(SettingsManager.SlidesDirectory, "youtube_play.html");

        var htmlContent = await File.ReadAllTextAsync(Path.Combine(SettingsManager.SlidesDirectory, "youtube.html"));
        htmlContent = htmlContent.Replace("%%HERECOMESTHEID%%", slide.ExternalId);
        await File.WriteAllTextAsync(playFile, htmlContent);
        webView.Source = new Uri(playFile);
    }

    private void PlayPdfFile(Slide slide)
    {
        var slidePath = GetPathToSlide(slide);
        if (!File.Exists(slidePath))
        {
            throw new Exception($"Cannot find file {slidePath}");
        }

        // PDF viewer URL fragment: fit the page to the height and hide the toolbar.
        slidePath += "#view=fitV&toolbar=0";

        webView.Source = new Uri($"file://{slidePath}");
    }

    private void PlayLink(Slide slide)
    {
        var link = slide.Link;
        if (!link.StartsWith("http"))
        {
            link = $"http://{link}";
        }

        webView.Source = new Uri(link);
    }

    private async void WebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Matches the text anywhere in the raw JSON of the message.
        if (e.WebMessageAsJson.Contains("video_ended"))
        {
            _isVideoPlaying = false;
        }

        if (e.WebMessageAsJson.Contains("video_loaded"))
        {
            // Starts playback once the page reports that the video has loaded.
            await webView.ExecuteScriptAsync("playVideo();");
        }
    }

    private async void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            return;
        }

        if (_currentSlide.Type == SlideTypes.Video)
        {
            await webView.ExecuteScriptAsync("playVideo();");
        }

        // Link slides are outside pages, so the overflow change is applied after each load.
        if (_currentSlide.Type == SlideTypes.Link)
        {
            // Scrolling is neither wanted nor possible. Lock the page while rendering
            await webView.ExecuteScriptAsync("document.querySelector('body').style.overflow='hidden'");
        }


    }

    private TimeSpan GetSlideDuration(Slide slide)
    {
        // Slides with no duration show for 5 seconds.
        return slide.Duration ?? TimeSpan.FromSeconds(5);
    }

    private string GetPathToSlide(Slide slide)
    {
        // Local slides use their own path. Downloaded slides are stored as "Slide-{Id}{FileType}",
        // so Id 12 and FileType ".jpg" give "Slide-12.jpg".
        if (slide.IsLocalFile)
        {
            return slide.LocalFilePath;
        }
        return Path.Combine(SettingsManager.DownloadDirectory, $"Slide-{slide.Id}{slide.FileType}");
    }

    private async Task SetMarqueeTextsAsync()
    {
        var bustimes = await _slideshowClient.GetCurrentBustimesAsync();
        // Item1 goes to the top marquee and Item2 to the bottom one.
        var marqueeTexts = _slideshowClient.GetMarqueeTexts(_slideshow, bustimes);
        topMarquee.SetMarqueeText(marqueeTexts.Item1);
        bottomMarquee.SetMarqueeText(marqueeTexts.Item2);
    }

    private void SetFullScreen()
    {
        WindowState = WindowState.Maximized;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
    }


    /// <summary>
    /// Disables the panel while the GUID is checked. On success it stores the GUID and restarts the
    /// process. Otherwise it shows an error in red and enables the panel again for another try.
    /// </summary>
    private async void LicenseButton_Click(object sender, RoutedEventArgs e)
    {
        licensePanel.IsEnabled = false;
        var license = licenseText.Text.Trim();
        var isValid = await _slideshowClient.CheckCustomerGuidAsync(license);
        if (isValid)
        {
            SettingsManager.SetCustomerGuid(license);
            Process.Start(Environment.ProcessPath);
            Application.Current.Shutdown();
            _logger.Information("Entered valid license, restarting.");
        }
        else
        {
            licenseLabel.Content = "Die eingegebene Lizenz ist ungültig!";
            licenseLabel.Foreground = new SolidColorBrush(Colors.Red);
            licensePanel.IsEnabled = true;
        }
    }
}
