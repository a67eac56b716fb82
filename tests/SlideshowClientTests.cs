using System.Text.Json;
using Serilog;
using slideshow.dto;
using slideshow.windows.Client;
using slideshow.windows.Settings;
using Xunit;

namespace slideshow.tests
{
    /// <summary>
    /// Runs against stubs/server and Azurite as test.sh starts them. The tests share settings.json
    /// and the cache files, so they stay in this one class and run one after another.
    /// </summary>
    public class SlideshowClientTests
    {
        private const string CustomerGuid = "6b1f0c2e-4a8d-4f3b-9c7e-2d5a8e91b4f0";
        private static readonly string MediaDirectory = Path.Combine(FindRoot(), "stubs", "server", "media");

        /// <summary>
        /// Builds the client as MainWindow does, with settings.json pointing at the stub service and
        /// holding the customer guid, as after an accepted licence.
        /// </summary>
        private static SlideshowClient CreateClient(string customerGuid = CustomerGuid)
        {
            SettingsManager.InitializeSettings();
            File.WriteAllText(SettingsManager.SettingsFile, JsonSerializer.Serialize(new SlideshowSettings
            {
                BaseUrl = Environment.GetEnvironmentVariable("SLIDESHOW_STUB_URL") ?? "http://127.0.0.1:5080"
            }));
            SettingsManager.SetCustomerGuid(customerGuid);

            var httpClient = new HttpClient { BaseAddress = new Uri(SettingsManager.GetBaseUrl()) };
            return new SlideshowClient(httpClient, new LoggerConfiguration().CreateLogger());
        }

        private static string FindRoot()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "slideshow.sln")))
            {
                directory = directory.Parent!;
            }
            return directory.FullName;
        }

        [Fact]
        public async Task GetCurrentSlideshowAsync_LoadsActiveShowWithSlidesInOrder_AndDownloadsMedia()
        {
            var client = CreateClient();

            var slideshow = await client.GetCurrentSlideshowAsync();

            Assert.NotNull(slideshow);
            Assert.Equal(1, slideshow.Id);
            Assert.Equal(new[] { 1, 2, 3, 4 }, slideshow.Slides.Select(s => s.Order));
            foreach (var file in new[] { "Slide-1.png", "Slide-2.pdf" })
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(MediaDirectory, file)),
                    File.ReadAllBytes(Path.Combine(SettingsManager.DownloadDirectory, file)));
            }
        }
    }
}
