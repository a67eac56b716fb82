/*
 * Carries a blob's last-modified time and byte length for comparison with local files.
 */
using System;

namespace slideshow.windows.Client
{
    public class CloudBlobProperties
    {
        public DateTimeOffset LastModified { get; set; }
        public long Length { get; set; }
    }
}
