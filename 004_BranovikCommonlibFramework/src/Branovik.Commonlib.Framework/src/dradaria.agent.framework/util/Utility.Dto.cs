using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace dradaria.agent.framework.util
{
    public static partial class Utility
    {
        private static readonly string[] SecretKeyParts = { "password", "passwd", "pwd", "community", "secret", "privatekey" };

        /// <summary>The value of a task parameter as it may be logged: values of secret keys are masked.</summary>
        public static object ParamObfuscator(IAgentLog logger, object key, object value)
        {
            if (key != null && value != null)
            {
                string name = key.ToString().ToLowerInvariant();
                foreach (string part in SecretKeyParts)
                {
                    if (name.Contains(part))
                    {
                        return "********";
                    }
                }
            }
            return value;
        }

        /// <summary>A threshold value from the server: read in the agent's culture, else invariantly; null when empty or unreadable.</summary>
        public static decimal? LocalizedDecimalTryParse(string value, IAgentLog logger)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            decimal result;
            if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out result) ||
                decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            if (logger != null && logger.IsDebugEnabled)
            {
                logger.DebugFormat("LocalizedDecimalTryParse: '{0}' is not a number", value);
            }
            return null;
        }

        /// <summary>Logs at debug level the public fields and properties of an object, or of each item of a collection.</summary>
        public static void LogObjectVerbosely(object obj, IAgentLog logger)
        {
            if (logger == null || !logger.IsDebugEnabled)
            {
                return;
            }
            IEnumerable items = obj as IEnumerable;
            if (items != null && !(obj is string))
            {
                foreach (object item in items)
                {
                    logger.Debug(DescribeObject(item));
                }
            }
            else
            {
                logger.Debug(DescribeObject(obj));
            }
        }

        private static string DescribeObject(object obj)
        {
            if (obj == null)
            {
                return "(null)";
            }
            Type type = obj.GetType();
            if (type.IsPrimitive || obj is string || obj is DictionaryEntry)
            {
                return obj.ToString();
            }
            StringBuilder sb = new StringBuilder(type.Name).Append(": ");
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                sb.AppendFormat("{0}={1}; ", field.Name, ParamObfuscator(null, field.Name, field.GetValue(obj)));
            }
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanRead && property.GetIndexParameters().Length == 0)
                {
                    object value;
                    try
                    {
                        value = property.GetValue(obj, null);
                    }
                    catch (Exception e)
                    {
                        value = "(" + e.GetType().Name + ")";
                    }
                    sb.AppendFormat("{0}={1}; ", property.Name, ParamObfuscator(null, property.Name, value));
                }
            }
            return sb.ToString();
        }
    }
}
