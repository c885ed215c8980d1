namespace dradaria.agent.framework.util
{
    public static partial class Keys
    {
        public const string TARGET_URI = "TARGET_URI";

        /// <summary>The message reported when execution credentials fail validation (spelling as the callers use it).</summary>
        public const string ERRRO_INVALID_CREDENTIALS = "Invalid credentials: the user name or password is incorrect, or the account cannot log on.";
    }
}
