/*
 * A start and end time pair for automatic live tracking.
 */
using System;

namespace com.ralsarix.ralsarix
{
    public class AutoLiveTrackingData
    {
        public DateTime startTime { get; set; }
        public DateTime endTime { get; set; }
    }
}
