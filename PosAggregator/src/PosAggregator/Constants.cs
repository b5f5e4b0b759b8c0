using System;

namespace PosAggregator
{
    internal static class Constants
    {
        /// <summary>Back-off steps after failed collections, ascending.</summary>
        public static readonly TimeSpan[] TIMEOUTS =
        {
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(15),
        };

        /// <summary>Interval between collections of a source whose timeout is 0.</summary>
        public static readonly TimeSpan DEFAULT_AGGREGATION_DELAY = TimeSpan.FromMinutes(5);

        /// <summary>Delay of the timer for sources already due, and for re-checks when none can start.</summary>
        public static readonly TimeSpan MINIMUM_TIMER_DELAY = TimeSpan.FromSeconds(1);
    }
}
