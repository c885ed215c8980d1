using System;
using System.Collections.Generic;

namespace dradaria.agent.framework
{
    /// <summary>One threshold of a scan detail: the state of values in [valueLow, valueHigh] (an open end
    /// when null), or, when valueString is set, of strings matching it by valueStringEval.</summary>
    [Serializable]
    public class Threshold
    {
        public decimal? valueLow;
        public decimal? valueHigh;
        public int state;
        public string valueString;
        public string valueStringEval;
    }

    /// <summary>The thresholds of one scan detail of a task (from T_ThresholdConfiguration).</summary>
    [Serializable]
    public class ThresholdParams
    {
        public enum ThresholdType
        {
            NumericValue,
            ValueString
        }

        public string ScanDetail_Name;
        public int CookID;
        /// <summary>Whether the scan detail is evaluated at all.</summary>
        public bool Monitoringtypeon;
        /// <summary>Whether the scan detail's state counts for the task's state.</summary>
        public bool Processforstate;
        public ThresholdType ThresholdTypeSelection;
        public List<Threshold> ThresholdValues = new List<Threshold>();
    }
}
