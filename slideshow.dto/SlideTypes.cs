/*
 * String names for slide kinds, matched against Slide.Type; public static fields, so they can be
 * reassigned.
 */
namespace slideshow.dto
{
    public static class SlideTypes
    {        
        public static string Unknown = "Unknown";
        public static string Image = "Image";
        public static string Video = "Video";
        public static string PDF = "PDF";
        public static string Link = "Link";
        public static string YouTube = "YouTube";
    }
}
