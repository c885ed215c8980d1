using System;
using System.Globalization;
using System.Text.RegularExpressions;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.StateEvaluation
{
    /// <summary>
    /// Gives a scan result its states: each scan detail (T_CookedWithState) with thresholds gets the state of the
    /// threshold its value falls in (numeric range, or string match); the task state (T_DataWithState.TaskState,
    /// and the request's CurrentState) is the state of highest priority (StatePriority) among the details that
    /// count for it. Details without thresholds, and results without such details, keep the module's states.
    /// </summary>
    public class ThresholdEngine
    {
        private static readonly AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ThresholdEngine)));

        public void ProcessCooked(DTORequest request, DTOResponse response)
        {
            T_DataWithState[] data = response.GetDataWithState();
            if (data == null || data.Length == 0)
            {
                return;
            }

            bool requestStateSet = false;
            int requestState = 0;
            foreach (T_DataWithState item in data)
            {
                if (item == null)
                {
                    continue;
                }
                if (item.Cooked != null)
                {
                    bool taskStateSet = false;
                    int taskState = 0;
                    foreach (T_CookedWithState cooked in item.Cooked)
                    {
                        ThresholdParams thresholds = request.getThresholdParam(cooked.ScanDetail);
                        if (thresholds == null || !thresholds.Monitoringtypeon)
                        {
                            continue;
                        }

                        int? state = Evaluate(thresholds, cooked.CookedData);
                        if (!state.HasValue)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("Task {0}: no threshold of {1} matches '{2}'", request.TaskID, cooked.ScanDetail, cooked.CookedData);
                            }
                            continue;
                        }

                        cooked.State = state.Value;
                        if (thresholds.Processforstate && (!taskStateSet || IsWorse(state.Value, taskState)))
                        {
                            taskState = state.Value;
                            taskStateSet = true;
                        }
                    }
                    if (taskStateSet)
                    {
                        item.TaskState = taskState;
                    }
                }

                if (!requestStateSet || IsWorse(item.TaskState, requestState))
                {
                    requestState = item.TaskState;
                    requestStateSet = true;
                }
            }

            if (requestStateSet)
            {
                request.CurrentState = requestState;
            }
            response.setTdataWithState(data);

            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("Task {0}: state {1}", request.TaskID, request.CurrentState);
            }
        }

        private static bool IsWorse(int state, int than)
        {
            return StatePriority.Instance.GetPriority(state) > StatePriority.Instance.GetPriority(than);
        }

        /// <returns>the state of the matching threshold (of highest priority when several match), or null</returns>
        private static int? Evaluate(ThresholdParams thresholds, string value)
        {
            if (value == null || thresholds.ThresholdValues == null)
            {
                return null;
            }

            decimal number;
            bool isNumber = TryParseNumber(value, out number);
            int? result = null;
            foreach (Threshold threshold in thresholds.ThresholdValues)
            {
                bool match;
                if (thresholds.ThresholdTypeSelection == ThresholdParams.ThresholdType.ValueString && !string.IsNullOrEmpty(threshold.valueString))
                {
                    match = MatchString(value.Trim(), threshold.valueString, threshold.valueStringEval);
                }
                else
                {
                    match = isNumber
                            && (!threshold.valueLow.HasValue || number >= threshold.valueLow.Value)
                            && (!threshold.valueHigh.HasValue || number <= threshold.valueHigh.Value);
                }

                if (match && (!result.HasValue || IsWorse(threshold.state, result.Value)))
                {
                    result = threshold.state;
                }
            }
            return result;
        }

        private static bool TryParseNumber(string value, out decimal number)
        {
            return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                   || decimal.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out number);
        }

        /// <summary>Compares a value with a threshold string by the evaluation named in valueStringEval
        /// (equals, notequals, contains, notcontains, startswith, endswith, regex; case-insensitive).</summary>
        private static bool MatchString(string value, string expected, string evaluation)
        {
            string eval = (evaluation ?? "equals").Replace(" ", "").Replace("_", "").ToLowerInvariant();
            switch (eval)
            {
                case "=":
                case "==":
                case "equal":
                case "equals":
                    return string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
                case "!=":
                case "<>":
                case "notequal":
                case "notequals":
                    return !string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
                case "contain":
                case "contains":
                    return value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                case "notcontain":
                case "notcontains":
                case "doesnotcontain":
                    return value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) < 0;
                case "startswith":
                case "beginswith":
                    return value.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                case "endswith":
                    return value.EndsWith(expected, StringComparison.OrdinalIgnoreCase);
                case "regex":
                case "matches":
                    return Regex.IsMatch(value, expected, RegexOptions.IgnoreCase);
                default:
                    if (logger.IsWarnEnabled)
                    {
                        logger.WarnFormat("Unknown string evaluation '{0}', comparing for equality.", evaluation);
                    }
                    return string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
