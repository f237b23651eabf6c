/*
 * Mutable pair of times; the setters accept To earlier than From.
 */
using System;

namespace Vms.Common {
    public class Range {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
    }
}
