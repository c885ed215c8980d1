namespace dradaria.agent.framework.util
{
    public static partial class NLocalMsg
    {
        /// <summary>
        /// The text of an exception message given by its message id (AG_ERR_...) or by its text.
        /// The probe ships no localized message catalog, so the id or text itself is the message.
        /// </summary>
        public static string Get_Exception_String(string messageId)
        {
            return Get_Exception_String(messageId, 0);
        }

        public static string Get_Exception_String(string messageId, int severity)
        {
            return messageId ?? string.Empty;
        }
    }
}
