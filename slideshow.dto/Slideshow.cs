/*
 * A named slideshow with top and bottom marquee texts, flags for showing the bus schedule in
 * either place, an active flag and its slides.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace slideshow.dto
{
    public class Slideshow : EntityBase
    {        
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public string MarqueeTop { get; set; }
        public bool ShowBusScheduleTop { get; set; }
        public string MarqueeBottom { get; set; }
        public bool ShowBusScheduleBottom { get; set; }
        public int Temp { get; set; }
        public List<Slide> Slides { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as Slideshow;
            if (other != null)
            {
                // Two shows are equal when Id and Name match and Slides are both null or hold
                // equal slides in the same order, compared by Slide.Equals; hashing by Id alone
                // agrees with this.
                return Id.Equals(other.Id) &&
                       string.Equals(Name, other.Name) &&
                       (Slides == null
                           ? other.Slides == null
                           : other.Slides != null && Slides.SequenceEqual(other.Slides));
            }
            return false;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
