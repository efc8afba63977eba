using System;
using System.Collections.Generic;
using System.Linq;

namespace DracalMetricsExporter
{
    // Channel for Sonda specifically
    public class Channel
    {
        /// <summary>
        /// Keys are matched exactly and case-sensitively against the unit the tool reports. Units
        /// not listed pass through unchanged and are only sanitised later, in the metric name.
        /// </summary>
        public static Dictionary<string, string> CONVERTED_VALUES = new Dictionary<string, string>
        {
            { "%", "Percent" },
            { "C", "Celcius" }
        };
        public bool IsVirtual { get; set; }
        public int Index { get; set; }
        public string Description { get; set; }
        public string MeasureType { get; set; } // row info
        public string Unit { get; set; } //  Same as row, but without the '[ ]' /!\

        // Unit used in exported metrics name, some values need to be converted/normalize
        public string ConvertedUnit
        {
            get
            {
                // Unit must not be null, because the dictionary lookup throws on a null key. The
                // constructor sets it to "Unknown" until the unit query fills it in.
                if (!CONVERTED_VALUES.TryGetValue(Unit, out string converted))
                {
                    return Unit; // base on default unit
                }
                return converted;
            }
        }
        public string MetricType { get { return "gauge"; } }

        public Channel(bool isVirtual, int index, string description, string type)
        {
            this.IsVirtual = isVirtual;
            this.Index = index;
            this.Description = description;
            this.MeasureType = type;
            this.Unit = "Unknown";
        }

        // Format like this :
        //Virtual Channel 1: Wind Strength[ll/s]
        //Virtual Channel 2: Wind Direction[°]
        //Virtual Channel 3: Wind Temperature[C]
        public static Channel FromString(string info)
        {
            // For "Virtual Channel 3: Wind Temperature[C]" this gives isVirtual true, index 3,
            // description "Wind Temperature" and type "C". A line with no '[' or no trailing
            // number throws.
            var components = info.Split(':');

            var isVirtual = components[0].Contains("Virtual");
            var indexComponents = components[0].Split(' ');
            var index = int.Parse(indexComponents[indexComponents.Length - 1]);

            // Only the last colon-separated part is used, so any text before an extra colon in the
            // description is dropped.
            var descAndType = components[components.Length - 1].Split('[');

            var description = descAndType[0].Trim();
            var type = descAndType[1].Replace("]", "").Trim();
            
            return new Channel(isVirtual, index, description, type);
        }
    }
}
