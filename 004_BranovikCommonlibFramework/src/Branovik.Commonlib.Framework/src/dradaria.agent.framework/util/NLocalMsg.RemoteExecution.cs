namespace dradaria.agent.framework.util
{
    public static partial class NLocalMsg
    {
        // message ids passed to Get_Exception_String by the automation policy task
        public const string AG_CPP_REMO_030 = "AG_CPP_REMO_030";
        public const string AG_ERR_REMO_033 = "AG_ERR_REMO_033";
        public const string AG_ERR_REMO_040 = "AG_ERR_REMO_040";
        public const string AG_ERR_REMO_041 = "AG_ERR_REMO_041";
        public const string AG_ERR_REMO_047 = "AG_ERR_REMO_047";
        public const string AG_ERR_REMO_050 = "AG_ERR_REMO_050";
        public const string AG_ERR_REMO_054 = "AG_ERR_REMO_054";
        public const string AG_ERR_REMO_058 = "AG_ERR_REMO_058";

        /// <summary>An exception text as one line (line breaks become spaces) for a device result message.</summary>
        public static string Get_MultilineException_String(string message)
        {
            return (message ?? string.Empty).Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
        }
    }
}

namespace dradaria.agent.framework.util
{
    public static partial class NLocalMsg
    {
        /// <summary>The message with its arguments appended (the probe has no message catalog to place them in).</summary>
        public static string Get_Exception_String(string messageId, string[] args)
        {
            return args == null || args.Length == 0 ? Get_Exception_String(messageId) : messageId + " " + string.Join(", ", args);
        }
    }
}
