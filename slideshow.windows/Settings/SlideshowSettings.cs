/*
 * Holds the persisted settings with defaults: empty customer GUID, zoom factor 1, the constant
 * base URL, and a default LastCheck.
 */
using System;
using slideshow.dto;

namespace slideshow.windows.Settings
{
    public class SlideshowSettings
    {
        public string CustomerGuid { get; set; } = string.Empty;
        public double ZoomFactor { get; set; } = 1;
        public string BaseUrl { get; set; } = Constants.BaseUrl;
        public DateTimeOffset LastCheck { get; set; }
       
    }
}
