/*
 * Describes one item of a slideshow: its kind, position, source as a link or file, display
 * duration and repeat count. It refers back to its slideshow both by id and by reference. Equality
 * requires Id and SlideshowId to match, while the hash uses Id alone, which stays consistent
 * because equal slides share an Id.
 */
using System;

namespace slideshow.dto
{
    public class Slide : EntityBase
    {
        public int Id { get; set; }
        public int SlideshowId { get; set; }
        public Slideshow Slideshow { get; set; }
        public int Order { get; set; }
        public string Type { get; set; }  // Image, Video, Link, PDF
        public string Link { get; set; }
        public string Filename { get; set; }
        public string FileType { get; set; }
        public string UniqueFilename { get; set; }
        public TimeSpan? Duration { get; set; }
        public int Repeats { get; set; }
        public bool IsLocalFile { get; set; }
        public string LocalFilePath { get; set; }
        public string ExternalId { get; set; }
        public string ThumbnailUrl { get; set; }

        public override string ToString()
        {
            // For example, a slide with Type Image, Order 3, Id 12, null Link and Filename
            // logo.png gives "Image Nr. 3 Id 12  logo.png", with a double space.
            string result = $"{Type} Nr. {Order} Id {Id} {Link} {Filename}";
            if (IsLocalFile)
            {
                result += " [LocalFile]";
            }
            return result;
        }

        public override bool Equals(object obj)
        {
            var result = false;
            var other = obj as Slide;
            if (other != null)
            {
                result = Id.Equals(other.Id) && SlideshowId.Equals(other.SlideshowId);
            }
            return result;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
