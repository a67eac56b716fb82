/*
 * Carries a shared access token, its container and container token, and the time through which it
 * is valid.
 */
using System;

namespace slideshow.dto
{
    public class SASToken
    {
        public string Token { get; set; }
        public string Container { get; set; }
        public string ContainerToken { get; set; }
        public DateTimeOffset ValidThrough { get; set; }
    }
}
