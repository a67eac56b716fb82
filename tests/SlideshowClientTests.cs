/*
 * Drives SlideshowClient end to end against the stub service, with its media files in blob
 * storage. Each test first calls CreateClient, which rewrites settings.json, so a client only sees
 * the base URL and guid given to it. The expected ids, orders and texts follow from the stub's
 * data file and its routes.
 */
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
        /// <summary>
        /// Must match a CustomerGuid in the stub's data, or its SASToken route answers NotFound and
        /// no slideshow is found.
        /// </summary>
        private const string CustomerGuid = "6b1f0c2e-4a8d-4f3b-9c7e-2d5a8e91b4f0";
        /// <summary>
        /// The files the stub uploads to its "slides" container at startup, so that downloads can
        /// be compared byte for byte.
        /// </summary>
        private static readonly string MediaDirectory = Path.Combine(FindRoot(), "stubs", "server", "media");

        /// <summary>
        /// Builds the client as MainWindow does, with settings.json pointing at the stub service and
        /// holding the customer guid, as after an accepted licence.
        /// </summary>
        private static SlideshowClient CreateClient(string customerGuid = CustomerGuid, string? baseUrl = null)
        {
            SettingsManager.InitializeSettings();
            // The file is written whole, so settings from an earlier test are dropped and the guid
            // is stored afresh afterwards.
            File.WriteAllText(SettingsManager.SettingsFile, JsonSerializer.Serialize(new SlideshowSettings
            {
                BaseUrl = baseUrl ?? Environment.GetEnvironmentVariable("SLIDESHOW_STUB_URL") ?? "http://127.0.0.1:5080"
            }));
            SettingsManager.SetCustomerGuid(customerGuid);

            var httpClient = new HttpClient { BaseAddress = new Uri(SettingsManager.GetBaseUrl()) };
            // A Serilog logger built with no sinks discards every event.
            return new SlideshowClient(httpClient, new LoggerConfiguration().CreateLogger());
        }

        private static string FindRoot()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // If no ancestor directory holds the solution file, Parent eventually gives null and
            // the loop ends in a NullReferenceException.
            while (!File.Exists(Path.Combine(directory.FullName, "slideshow.sln")))
            {
                directory = directory.Parent!;
            }
            return directory.FullName;
        }

        [Fact]
        public async Task GetCurrentSlideshowAsync_LoadsActiveShow_DownloadsMediaOnce_AndCachesIt()
        {
            var client = CreateClient();
            File.Delete(Path.Combine(SettingsManager.CacheDirectory, "slideshow.json"));
            // Read before loading, so the test can show that loading moves the stored last check
            // forward.
            var lastCheck = SettingsManager.GetLastCheck();

            var slideshow = await client.GetCurrentSlideshowAsync();

            Assert.NotNull(slideshow);
            Assert.Equal(1, slideshow.Id);
            Assert.Equal(new[] { 1, 2, 3, 4 }, slideshow.Slides.Select(s => s.Order));
            foreach (var file in new[] { "Slide-1.png", "Slide-2.pdf" })
            {
                // Downloads are named "Slide-" plus Id plus FileType, as the missing-blob test
                // also expects with Slide-999.png.
                Assert.Equal(File.ReadAllBytes(Path.Combine(MediaDirectory, file)),
                    File.ReadAllBytes(Path.Combine(SettingsManager.DownloadDirectory, file)));
            }
            Assert.Equal(slideshow, client.GetSlideshowFromCache());
            Assert.True(SettingsManager.GetLastCheck() > lastCheck);

            // A current local copy is not downloaded again.
            var image = Path.Combine(SettingsManager.DownloadDirectory, "Slide-1.png");
            var written = File.GetLastWriteTimeUtc(image);
            await client.GetCurrentSlideshowAsync();
            // An unchanged write time shows that the second call skipped the download.
            Assert.Equal(written, File.GetLastWriteTimeUtc(image));
        }

        [Fact]
        public async Task DownloadMediaFilesForSlideshowAsync_ReportsMissingBlob_AndWritesNoFile()
        {
            var client = CreateClient();
            // No media file with this name is uploaded, so its blob does not exist.
            var missing = new Slide { Id = 999, SlideshowId = 1, Type = SlideTypes.Image, FileType = ".png", Repeats = 1 };

            var error = await client.DownloadMediaFilesForSlideshowAsync(new Slideshow { Id = 1, Slides = new List<Slide> { missing } });

            Assert.True(error);
            Assert.False(File.Exists(Path.Combine(SettingsManager.DownloadDirectory, "Slide-999.png")));
        }

        [Fact]
        public async Task GetCurrentSlideshowAsync_FallsBackToCachedShow_WhenServiceYieldsNone()
        {
            // Loading with the real guid fills the cache that the next two clients are expected to
            // fall back on.
            var cached = await CreateClient().GetCurrentSlideshowAsync();

            // For an unknown guid the stub finds no active show and answers 0.
            var slideshow = await CreateClient(Guid.NewGuid().ToString()).GetCurrentSlideshowAsync();

            Assert.NotNull(cached);
            Assert.Equal(cached, slideshow);

            // A service that cannot be reached while the machine is online gives no error either.
            var unreachable = CreateClient(baseUrl: "http://127.0.0.1:1");
            Assert.Equal(cached, await unreachable.GetCurrentSlideshowAsync());
            // Unlike the slideshow, the bustimes call is expected to give null here rather than
            // cached data.
            Assert.Null(await unreachable.GetCurrentBustimesAsync());
        }

        [Fact]
        public async Task CheckForNewShowAsync_IsTrueForAnotherId_AndFalseForTheShowJustLoaded()
        {
            var changed = CreateClient();
            // Id 2 differs from the active show 1, so the stub answers 1 whatever lastCheck is
            // sent, and the second call is true as well.
            Assert.True(await changed.CheckForNewShowAsync(2));
            Assert.True(await changed.CheckForNewShowAsync(2));

            var client = CreateClient();
            var slideshow = await client.GetCurrentSlideshowAsync();
            // The id matches, and UpdatedAt is not after the last check that loading just stored,
            // so the stub answers 0.
            Assert.False(await client.CheckForNewShowAsync(slideshow!.Id));
        }

        [Fact]
        public async Task Tickers_GetBustimesAndBuildMarqueeTexts()
        {
            var client = CreateClient();
            File.Delete(Path.Combine(SettingsManager.CacheDirectory, "bustimes.json"));

            var bustimes = await client.GetCurrentBustimesAsync();

            Assert.NotNull(bustimes);
            // The stub sorts bustimes by Departure, which gives this order of ids.
            Assert.Equal(new[] { 3, 5, 2, 4, 1, 6 }, bustimes.Select(b => b.Id));
            Assert.Equal(bustimes, client.GetBustimesFromCache());

            // Monday 08:00: 07:45 has left, 08:05 does not run on Mondays, 09:15 and 10:20 come later.
            Assert.Equal("   Nächster Bus nach Bahnhof um 08:15 Uhr - Nächster Bus nach Zentrum um 08:20 Uhr",
                client.GetCurrentBusString(bustimes, new DateTimeOffset(2026, 12, 14, 8, 0, 0, TimeSpan.Zero)));

            var slideshow = new Slideshow { MarqueeTop = "Oben", ShowBusScheduleTop = true, MarqueeBottom = "Unten" };
            // The day's last departure is still ahead at almost any time the test runs, since
            // GetMarqueeTexts takes no time of its own, and the seconds are dropped from the text.
            var lastBus = new List<Bustime> { new Bustime { Departure = new TimeSpan(23, 59, 59), Destination = "Depot" } };
            // Only the top text gets bus times, since ShowBusScheduleBottom is left unset.
            Assert.Equal(("Oben   Nächster Bus nach Depot um 23:59 Uhr", "Unten"), client.GetMarqueeTexts(slideshow, lastBus));
        }

        [Fact]
        public async Task CheckCustomerGuidAsync_IsFalseForBlankAndRefusedEntries()
        {
            var client = CreateClient();

            Assert.False(await client.CheckCustomerGuidAsync(" "));
            // The stub's licence check answers Unauthorized for every guid, so even the valid one
            // is refused.
            Assert.False(await client.CheckCustomerGuidAsync(CustomerGuid));
        }
    }
}
