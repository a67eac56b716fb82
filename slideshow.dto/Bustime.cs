/*
 * Represents a bus departure to a destination, with one flag per weekday for the days it runs. A
 * new instance runs every day until flags are cleared. GetDaysOfWeek turns the flags into a list,
 * and equality combines id, time, destination and the inherited customer key.
 */
using System;
using System.Collections.Generic;

namespace slideshow.dto
{
    public class Bustime : EntityBase
    {
        /// <summary>
        /// All seven flags start true, so a departure whose days are never set counts as running
        /// daily.
        /// </summary>
        public Bustime()
        {
            Monday = true;
            Tuesday = true;
            Wednesday = true;
            Thursday = true;
            Friday = true;
            Saturday = true;
            Sunday = true;
        }
        public int Id { get; set; }
        public TimeSpan Departure { get; set; }
        public string Destination { get; set; }
        public bool Monday { get; set; }
        public bool Tuesday { get; set; }
        public bool Wednesday { get; set; }
        public bool Thursday { get; set; }
        public bool Friday { get; set; }
        public bool Saturday { get; set; }
        public bool Sunday { get; set; }

        /// <summary>
        /// Days are added Monday first and Sunday last, unlike the enum's numeric order where
        /// Sunday is 0; all flags false gives an empty list.
        /// </summary>
        public List<DayOfWeek> GetDaysOfWeek()
        {
            var days = new List<DayOfWeek>();
            if (Monday) days.Add(DayOfWeek.Monday);
            if (Tuesday) days.Add(DayOfWeek.Tuesday);
            if (Wednesday) days.Add(DayOfWeek.Wednesday);
            if (Thursday) days.Add(DayOfWeek.Thursday);
            if (Friday) days.Add(DayOfWeek.Friday);
            if (Saturday) days.Add(DayOfWeek.Saturday);
            if (Sunday) days.Add(DayOfWeek.Sunday);
            return days;
        }

        public override string ToString()
        {
            return $"{Departure.ToString()} {Destination}";
        }

        public override bool Equals(object obj)
        {
            var other = obj as Bustime;
            if (other != null)
            {
                return Id.Equals(other.Id) &&
                       Departure.Equals(other.Departure) &&
                       string.Equals(Destination, other.Destination) &&
                       string.Equals(CustomerGuid, other.CustomerGuid);
            }
            return false;
        }

        /// <summary>
        /// Hashing only Id stays consistent with Equals, because equal instances always share an
        /// Id.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }   
}
