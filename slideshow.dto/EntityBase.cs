/*
 * Base for entities: a customer key plus optional creation and update timestamps.
 */
using System;

namespace slideshow.dto
{
    public class EntityBase
    {
        public string CustomerGuid { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
        public DateTimeOffset? UpdatedAt { get; set; }
    }
}
