/*
 * Talks to the slideshow web API and to Azure blob storage on behalf of the customer GUID held in
 * settings, and keeps JSON caches so the screen can run offline. GetCurrentSlideshowAsync asks the
 * API for the current show id, loads the show and its slides, and downloads changed media blobs.
 * It then writes the cache and the last-check time only when every step succeeded, and otherwise
 * falls back to the cached show. CheckForNewShowAsync polls with the shown id and uses
 * _isRefreshing to turn away overlapping runs. Bus times follow the same online-or-cache pattern
 * and feed the marquee texts. Every blob access goes through GetSASTokenAsync, which reuses one
 * token until it expires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using slideshow.dto;
using slideshow.windows.Settings;
using Serilog.Core;
using Serilog;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Xml.Schema;
using slideshow.windows.Helpers;
using System.Runtime.CompilerServices;


namespace slideshow.windows.Client
{
    public class SlideshowClient
    {
        /// <summary>
        /// Cached token whose Token string is used as the container URI for every blob call;
        /// replaced only after ValidThrough has passed.
        /// </summary>
        private SASToken _sasToken;
        private readonly HttpClient _httpClient;
        private readonly Logger _logger;
        /// <summary>
        /// True while CheckForNewShowAsync is running, so a second call made before the first
        /// finishes returns false at once instead of loading again.
        /// </summary>
        private bool _isRefreshing = false;


        /// <summary>
        /// Returns true when at least one media blob was missing, so true means failure. Only
        /// non-local Image, Video and PDF slides are handled. Exceptions from the token, property
        /// or download calls are not caught here and reach the caller.
        /// </summary>
        public async Task<bool> DownloadMediaFilesForSlideshowAsync(Slideshow slideshow)
        {
            var error = false;

            foreach (var slide in slideshow.Slides.Where(s => !s.IsLocalFile))
            {
                if (slide.Type == SlideTypes.Image || slide.Type == SlideTypes.Video || slide.Type == SlideTypes.PDF)
                {
                    var localPath = GetLocalSlideFilepath(slide);
                    // A missing blob gives null props: an error, and no local file is written.
                    var props = await GetBlobPropertiesAsync(GetBlobPathFromSlide(slide));

                    if (props == null)
                    {
                        error = true;
                        continue;
                    }

                    // The FileInfo values are read only when the file exists, so building it for a
                    // missing path is harmless.
                    var localFileInfo = new FileInfo(localPath);

                    if (File.Exists(localPath))
                    {
                        // The download is skipped when the local copy is at least as new as the
                        // blob and has the same length. For example, a blob modified at 10:00 UTC
                        // with 2048 bytes and a local file written at 10:05 with 2048 bytes is
                        // kept. A 2000-byte local file would be fetched again.
                        if (props.LastModified.UtcDateTime <= localFileInfo.LastWriteTimeUtc && props.Length == localFileInfo.Length)
                        {

                            continue;
                        }
                    }

                    // FileMode.Create truncates any existing file before the blob content is
                    // written into it.
                    using (var stream = new FileStream(localPath, FileMode.Create))
                    {
                        
                        await DownloadToStreamAsync(GetBlobPathFromSlide(slide), stream);
                    }

                }
            }

            return error;
        }

        /// <summary>
        /// Returns null when the blob does not exist. Otherwise it fetches the attributes first, so
        /// LastModified and Length hold the stored values rather than defaults.
        /// </summary>
        public async Task<CloudBlobProperties?> GetBlobPropertiesAsync(string blobPath)
        {
            var blob = await GetBlockBlobReferenceAsync(blobPath);

            if(await blob.ExistsAsync())
            {
                await blob.FetchAttributesAsync();
                return new CloudBlobProperties() { LastModified = (DateTimeOffset)blob.Properties.LastModified, Length = blob.Properties.Length };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the container from the SAS URI on every call and writes nothing to the stream
        /// when the blob is absent.
        /// </summary>
        public async Task DownloadToStreamAsync(string blobPath, Stream stream)
        {
            var token = await GetSASTokenAsync();
            var container = new CloudBlobContainer(new Uri(token.Token));
            var blockBlob = container.GetBlockBlobReference(blobPath);

            if (await blockBlob.ExistsAsync())
            {
                await blockBlob.DownloadToStreamAsync(stream);
            }

        }

        /// <summary>
        /// Requests a new token only when none is cached or the cached one is no longer valid. It
        /// throws when the response is unsuccessful or deserializes to null, and puts the status
        /// code in the message. Exceptions from GetAsync itself pass through.
        /// </summary>
        public async Task<SASToken> GetSASTokenAsync()
        {
            var customerGuid = SettingsManager.GetCustomerGuid();

            if (_sasToken == null || _sasToken.ValidThrough < DateTime.UtcNow)
            {

                SASToken sasToken = null;

                var response = await _httpClient.GetAsync($"/api/SASToken?customerGuid={customerGuid}");

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    sasToken = JsonSerializer.Deserialize<SASToken>(json);
                }

                if (sasToken == null)
                {
                    throw new Exception($"Cannot get SAS token {response.StatusCode}");
                }

                _sasToken = sasToken;
            }

            return _sasToken;
        }

        /// <summary>
        /// Local file and blob share the same name, so a slide with Id 7 and FileType ".jpg" maps
        /// to Slide-7.jpg in the download directory.
        /// </summary>
        string GetLocalSlideFilepath(Slide slide)
        {
            var file = $"Slide-{slide.Id}{slide.FileType}";
            return Path.Combine(SettingsManager.DownloadDirectory, file);
        }

        public string GetBlobPathFromSlide(Slide slide)
        {
            return $"Slide-{slide.Id}{slide.FileType}";
        }

        /// <summary>
        /// Returns a reference even for a missing blob. Attributes are fetched only when it exists,
        /// so callers must check existence before trusting Properties.
        /// </summary>
        public async Task<ICloudBlob?> GetBlockBlobReferenceAsync(string blobPath)
        {
            var token = await GetSASTokenAsync();
            var container = new CloudBlobContainer(new Uri(token.Token));
            var blob = container.GetBlockBlobReference(blobPath);

            if (await blob.ExistsAsync())
            {
                await blob.FetchAttributesAsync();
            }

         

            return blob;
        }

   
        /// <summary>
        /// When offline, the cached list is returned, which is null if no cache file exists.
        /// </summary>
        public async Task<List<Bustime>?> GetCurrentBustimesAsync()
        {
            if (NetworkHelper.IsOnline())
            {
                return await GetBustimesOnlineAsync();
            }
            else
            {
                return GetBustimesFromCache();
            }
        }


        /// <summary>
        /// Returns null after a request exception, a non-success status or JSON that deserializes
        /// to null. Any non-null list overwrites the cache file, even an empty one. JSON parse
        /// errors are not caught.
        /// </summary>
        public async Task<List<Bustime>?> GetBustimesOnlineAsync()
        {
            List<Bustime>? bustimes = null;
            var customerGuid = SettingsManager.GetCustomerGuid();
            HttpResponseMessage response;
            try
            {
                response = await _httpClient.GetAsync($"/Bustime/CurrentBustimes?customerGuid={customerGuid}");
            }
            catch (HttpRequestException exception)
            {
                // An unreachable service is a request error too.
                _logger.Error($"Cannot get bustimes {exception.Message}");
                return bustimes;
            }

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                bustimes = JsonSerializer.Deserialize<List<Bustime>>(json);

            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.Error($"Cannot get bustimes {response.StatusCode} {error}");
            }

            if(bustimes != null)
            {
                await WriteBustimesToCacheAsync(bustimes);
            }
      
            return bustimes;
        }

        /// <summary>
        /// Null when the cache file is missing; malformed JSON throws.
        /// </summary>
        public List<Bustime>? GetBustimesFromCache()
        {
            List<Bustime>? bustimes = null;

            string filename = Path.Combine(SettingsManager.CacheDirectory, "bustimes.json");

            if (File.Exists(filename))
            {
                bustimes =  JsonSerializer.Deserialize<List<Bustime>>(File.ReadAllText(filename));
            }

            return bustimes;
        }

        /// <summary>
        /// Builds one marquee line from the next departure per destination, using now when no time
        /// is given. The first phrase is prefixed by three spaces and later ones are joined with "
        /// - ". The result is empty when nothing departs later today.
        /// </summary>
        public string GetCurrentBusString(List<Bustime> bustimes, DateTimeOffset? dateTime = null)
        {
            DateTimeOffset dateTimeOffset;

            if (dateTime.HasValue)
            {
                dateTimeOffset = dateTime.Value;
            }
            else
            {
                dateTimeOffset = DateTimeOffset.Now;
            }

            // Keeps entries that run on the given weekday and leave strictly after the given time
            // of day, so a departure at exactly the current second is dropped. For example, at
            // Monday 14:30:00 a Monday 14:45 entry stays and a 14:30 entry does not.
            var filter = bustimes.Where(p => p.GetDaysOfWeek().Contains(dateTimeOffset.DayOfWeek) && p.Departure > new TimeSpan(dateTimeOffset.Hour, dateTimeOffset.Minute, dateTimeOffset.Second));
            // First() takes the earliest remaining departure per destination only if the input is
            // ordered by time. Otherwise it takes whichever comes first in the list.
            var nextDepartures = filter.GroupBy(p => p.Destination, p => p.Departure).Select(g => new { Destination = g.Key, Departure = g.First() }).ToList();
            
            var marqueeText = string.Empty;

            foreach (var bustime in nextDepartures)
            {
                if (!string.IsNullOrEmpty(marqueeText))
                {
                    marqueeText += " - ";
                }
                else
                {
                    marqueeText += "   ";
                }

                // The hh\:mm TimeSpan format renders a departure of 7 h 5 min as 07:05.
                marqueeText += $"Nächster Bus nach {bustime.Destination} um {bustime.Departure.ToString("hh\\:mm")} Uhr";
            }

            return marqueeText;
        }


        /// <summary>
        /// Overwrites bustimes.json in CacheDirectory; the directory must already exist.
        /// </summary>
        public async Task WriteBustimesToCacheAsync(List<Bustime> bustimes)
        {
            var json = JsonSerializer.Serialize(bustimes);
            await File.WriteAllTextAsync(Path.Combine(SettingsManager.CacheDirectory, "bustimes.json"), json);
        }

        /// <summary>
        /// Requests use relative URLs, so the HttpClient must come with a BaseAddress. The JSON
        /// Accept header is added to the client's shared defaults. TLS 1.1 and 1.2 are ORed into
        /// the process-wide protocol setting, and protocols already enabled stay on.
        /// </summary>
        public SlideshowClient(HttpClient httpClient, Logger logger)
        {
            _httpClient = httpClient;
            _httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            _logger = logger;
        }

        /// <summary>
        /// Blank input returns false without a request. Otherwise the result is true only on a
        /// success status, and network exceptions pass through.
        /// </summary>
        public async Task<bool> CheckCustomerGuidAsync(string customerGuid)
        {
            if(string.IsNullOrWhiteSpace(customerGuid))
            {
                return false;
            }

            var response = await _httpClient.GetAsync($"/Account/CheckCustomerGuid?customerGuid={customerGuid}");

            return response.IsSuccessStatusCode;
        }


        public async Task<Slideshow?> GetCurrentSlideshowAsync()
        {
            Slideshow slideshow = null;

            if (NetworkHelper.IsOnline())
            {
                _logger.Information($"Loading current slideshow ...");
                // Passes 0 as the current id together with the stored last-check time. A failed id
                // lookup returns 0, which is still passed on to the show request.
                var id = await GetCurrentSlideshowIdAsync(0, SettingsManager.GetLastCheck());
                slideshow = await GetSlideshowAndMediaByIdAsync(id);
                _logger.Information($"Done loading the current slideshow!");
            }
            
            // Reached when offline or when the online load returned no show.
            if(slideshow == null)
            {
                slideshow = GetSlideshowFromCache();
            }

            return slideshow;
        }

        /// <summary>
        /// Null when slideshow.json is missing; malformed JSON throws.
        /// </summary>
        public Slideshow? GetSlideshowFromCache()
        {
            Slideshow? slideshow = null;

            string filename = Path.Combine(SettingsManager.CacheDirectory, "slideshow.json");

            if (File.Exists(filename))
            {
                slideshow = JsonSerializer.Deserialize<Slideshow>(File.ReadAllText(filename));
            }

            return slideshow;
        }

        /// <summary>
        /// Returns true only when the API reports a positive new id and reloading yields a show.
        /// That show may come from the cache if the online load failed. The loaded show itself is
        /// discarded here, but a successful load has already updated the cache and the last-check
        /// time.
        /// </summary>
        public async Task<bool> CheckForNewShowAsync(int currentShowId)
		{
            if (_isRefreshing)
            {
                return false;
            }

            if (!NetworkHelper.IsOnline())
            {                
                return false;
            }

            // The flag is cleared on every way out, so a later call checks again.
            _isRefreshing = true;
            try
            {
				var id = await GetCurrentSlideshowIdAsync(currentShowId, SettingsManager.GetLastCheck());

				if (id > 0)
				{
					_logger.Information("Show was changed, new id: " + id.ToString());

                    var result = await GetCurrentSlideshowAsync();

                    if (result != null)
                    {
                        return true;
                    }
				}

				return false;
            }
            finally
            {
				_isRefreshing = false;
            }
		}

        /// <summary>
        /// Sends updatedAt converted to UTC in the yyyy-MM-ddTHH:mm:ssZ form. Returns 0 on request
        /// exceptions and error statuses, so callers treat only positive ids as a change.
        /// Deserialization errors are not caught.
        /// </summary>
        public async Task<int> GetCurrentSlideshowIdAsync(int id, DateTimeOffset updatedAt)
        {
            var customerGuid = SettingsManager.GetCustomerGuid();
            var lastCheck = updatedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
       
            HttpResponseMessage response;
            try
            {
                response = await _httpClient.GetAsync($"/Slideshow/CurrentSlideshowId?customerGuid={customerGuid}&id={id}&lastCheck={lastCheck}");
            }
            catch (HttpRequestException exception)
            {
                // An unreachable service is a request error too.
                _logger.Error($"Cannot get current show Id {exception.Message}");
                return 0;
            }

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<int>(json);
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.Error($"Cannot get current show Id {response.StatusCode} {error}");

                return 0;
            }
        }

        /// <summary>
        /// Never returns null: an error status or null JSON both give an empty list.
        /// </summary>
        public async Task<List<Slide>> GetSlidesBySlideshowIdAsync(int slideshowId)
        {
            List<Slide>? slides = new List<Slide>();

            var response = await _httpClient.GetAsync($"/Slide/SlidesBySlideshowId?id={slideshowId}");

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                slides = JsonSerializer.Deserialize<List<Slide>>(json);
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.Error($"Cannot get slides {response.StatusCode} {error}");
            }

            return slides ?? new List<Slide>();
        }

        /// <summary>
        /// Loads the show, replaces its Slides with the list from the slide endpoint, then
        /// downloads media. Any exception, including a token failure, is logged and counts as an
        /// error. A show is still returned after an error, but neither the last-check time nor the
        /// cache is updated then.
        /// </summary>
        public async Task<Slideshow?> GetSlideshowAndMediaByIdAsync(int slideshowId)
        {
            Slideshow? slideshow = null;
            bool error;

            try
            {
                var customerGuid = SettingsManager.GetCustomerGuid();

                var response = await _httpClient.GetAsync($"/Slideshow/SlideshowById?customerGuid={customerGuid}&id={slideshowId}");

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    slideshow = JsonSerializer.Deserialize<Slideshow>(json);
                }
                else
                {
                    var message = await response.Content.ReadAsStringAsync();
                    _logger.Error($"Cannot get show by id {response.StatusCode} {message}");
                }

                // Returning here skips the last-check and cache updates, so a missing show leaves
                // the previous state untouched.
                if (slideshow == null)
                {
                    return slideshow;
                }

                slideshow.Slides = await GetSlidesBySlideshowIdAsync(slideshow.Id);
                error = await DownloadMediaFilesForSlideshowAsync(slideshow);

            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                error = true;
            }
            

            if (!error)
            {
                // Stored in local time; GetCurrentSlideshowIdAsync converts it to UTC before
                // sending.
                SettingsManager.SetLastCheck(DateTimeOffset.Now);

                if (slideshow != null)
                {
                    await WriteSlideshowToCacheAsync(slideshow);
                }
            }

            return slideshow;
        }


        /// <summary>
        /// Overwrites slideshow.json, including the downloaded slide list, in CacheDirectory.
        /// </summary>
        public async Task WriteSlideshowToCacheAsync(Slideshow slideshow)
        {
            var json = JsonSerializer.Serialize(slideshow);
            await File.WriteAllTextAsync(Path.Combine(SettingsManager.CacheDirectory, "slideshow.json"), json);
        }

        /// <summary>
        /// A null show gives two empty strings. Otherwise each marquee starts from its configured
        /// text, left empty when blank, and the bus line is appended when its flag is set and bus
        /// times are present.
        /// </summary>
        public (string,string) GetMarqueeTexts(Slideshow slideshow, List<Bustime>? bustimes)
        {
            var marqueeTop = string.Empty;
            var marqueeBottom = string.Empty;

            if (slideshow != null)
            {

                if (!string.IsNullOrWhiteSpace(slideshow.MarqueeTop))
                {
                    marqueeTop = slideshow.MarqueeTop;
                }

                if (slideshow.ShowBusScheduleTop && bustimes != null)
                {
                    marqueeTop += GetCurrentBusString(bustimes);
                }

                if (!string.IsNullOrWhiteSpace(slideshow.MarqueeBottom))
                {
                    marqueeBottom = slideshow.MarqueeBottom;
                }

                if (slideshow.ShowBusScheduleBottom && bustimes != null)
                {
                    marqueeBottom += GetCurrentBusString(bustimes);
                }
            }

            return (marqueeTop, marqueeBottom);
        }

    }
}
