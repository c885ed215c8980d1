using System;
using System.Collections.Generic;

namespace dradaria.agent.framework
{
    /// <summary>One threshold band of a scan detail: the value range (or string test) that puts it in 'state'.</summary>
    [Serializable]
    public class Threshold
    {
        public decimal? valueHigh;
        public decimal? valueLow;
        public int state;
        public string valueString;
        public string valueStringEval;
    }

    /// <summary>The thresholds the server configured for one scan detail of a task.</summary>
    [Serializable]
    public class ThresholdParams
    {
        public enum ThresholdType
        {
            NumericValue,
            ValueString
        }

        /// <summary>Whether the scan detail is evaluated at all.</summary>
        public bool Monitoringtypeon { get; set; }
        /// <summary>Whether the scan detail's state counts for the task's state.</summary>
        public bool Processforstate { get; set; }
        public string ScanDetail_Name { get; set; }
        public int CookID { get; set; }
        public ThresholdType ThresholdTypeSelection { get; set; }
        public List<Threshold> ThresholdValues { get; set; }
    }
}
