/*
 * Holds one measured value with its time, quantity name and string tags as public fields, marked
 * Serializable; the tests read posted measures by the same names Value, PhysicalQuantity and Tags.
 */
using System;
using System.Collections.Generic;

namespace Library.Logic
{
    [Serializable]
    public class SingleMetricValue
    {
        public DateTime Time;
        public double Value;
        public string PhysicalQuantity;
        public Dictionary<string, string> Tags;

        public SingleMetricValue(DateTime time, double value, string physicalQuantity, Dictionary<string, string> tags)
        {
            Time = time;
            Value = value;
            PhysicalQuantity = physicalQuantity;
            Tags = tags;
        }
    }
}
