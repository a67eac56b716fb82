/*
 * Tests that the Bustime, Slide and Slideshow types in slideshow.dto keep their equality, hash and
 * text rules. Each test builds objects with object initializers and leaves most properties at
 * their defaults, so the assertions also pin down those defaults.
 */
using slideshow.dto;
using Xunit;

namespace slideshow.tests
{
    public class RecordTests
    {
        [Fact]
        public void GetDaysOfWeek_IsMondayFirst_AndEmptyWhenEveryDayIsOff()
        {
            // Only Tuesday and Saturday are set, yet the other five days appear in the result, so
            // every day flag is expected to default to true.
            var bustime = new Bustime { Tuesday = false, Saturday = false };
            // Sunday comes last here, although DayOfWeek.Sunday is 0 in the enum, so GetDaysOfWeek
            // must not simply sort by enum value.
            Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Sunday },
                bustime.GetDaysOfWeek());

            var never = new Bustime
            {
                Monday = false, Tuesday = false, Wednesday = false, Thursday = false,
                Friday = false, Saturday = false, Sunday = false
            };
            Assert.Empty(never.GetDaysOfWeek());
        }

        [Fact]
        public void Bustime_Equality_CountsCustomerGuid()
        {
            var a = new Bustime { Id = 1, Departure = new TimeSpan(8, 15, 0), Destination = "A", CustomerGuid = "c1" };
            // This one differs from a only by Monday, so equality is expected to ignore the day
            // flags.
            var same = new Bustime { Id = 1, Departure = new TimeSpan(8, 15, 0), Destination = "A", CustomerGuid = "c1", Monday = false };
            var otherCustomer = new Bustime { Id = 1, Departure = new TimeSpan(8, 15, 0), Destination = "A", CustomerGuid = "c2" };

            Assert.Equal(a, same);
            // Objects that are equal must give equal hash codes, or hash sets and dictionaries
            // would hold both of them.
            Assert.Equal(a.GetHashCode(), same.GetHashCode());
            Assert.NotEqual(a, otherCustomer);
        }

        [Fact]
        public void Slide_Equality_UsesIdAndSlideshowIdOnly_AndToStringMarksLocalFiles()
        {
            var a = new Slide { Id = 3, SlideshowId = 1, Order = 1, Type = SlideTypes.Image };
            // Order, Type and Filename all differ from a, and the two are still expected to be
            // equal.
            var same = new Slide { Id = 3, SlideshowId = 1, Order = 9, Type = SlideTypes.PDF, Filename = "x.pdf" };
            var otherShow = new Slide { Id = 3, SlideshowId = 2 };

            Assert.Equal(a, same);
            Assert.NotEqual(a, otherShow);

            Assert.DoesNotContain("[LocalFile]", a.ToString());
            a.IsLocalFile = true;
            Assert.EndsWith(" [LocalFile]", a.ToString());
        }

        [Fact]
        public void Slideshow_Equality_ComparesSlidesInOrder_AndNullListsOnlyWithNull()
        {
            var one = new Slide { Id = 1, SlideshowId = 5 };
            var two = new Slide { Id = 2, SlideshowId = 5 };

            // Slides are compared one by one in list order, so the same two slides in swapped
            // order count as different.
            Assert.Equal(new Slideshow { Id = 5, Name = "S", Slides = new List<Slide> { one, two } },
                new Slideshow { Id = 5, Name = "S", Slides = new List<Slide> { one, two } });
            Assert.NotEqual(new Slideshow { Id = 5, Name = "S", Slides = new List<Slide> { one, two } },
                new Slideshow { Id = 5, Name = "S", Slides = new List<Slide> { two, one } });

            Assert.Equal(new Slideshow { Id = 5, Name = "S" }, new Slideshow { Id = 5, Name = "S" });
            // A null Slides list equals only another null list, not an empty one.
            Assert.NotEqual(new Slideshow { Id = 5, Name = "S" }, new Slideshow { Id = 5, Name = "S", Slides = new List<Slide>() });
        }
    }
}
