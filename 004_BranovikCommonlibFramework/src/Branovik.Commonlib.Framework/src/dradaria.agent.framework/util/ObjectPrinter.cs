using System;
using System.Collections;
using System.Reflection;
using System.Text;

namespace dradaria.agent.framework.util
{
    /// <summary>Prints an object's public fields and properties (nested objects and collections indented) for logs.</summary>
    public static class ObjectPrinter
    {
        private const string IndentStep = "    ";
        private const int MaxDepth = 6;

        public static string PrintObjectValues(object value, string indent)
        {
            StringBuilder text = new StringBuilder();
            Print(text, value, indent ?? string.Empty, 0);
            return text.ToString();
        }

        private static void Print(StringBuilder text, object value, string indent, int depth)
        {
            if (IsSimple(value))
            {
                text.Append(indent).AppendLine(value == null ? "(null)" : value.ToString());
                return;
            }

            if (depth >= MaxDepth)
            {
                text.Append(indent).AppendLine(value.GetType().Name + " {...}");
                return;
            }

            IEnumerable collection = value as IEnumerable;
            if (collection != null)
            {
                int index = 0;
                text.Append(indent).AppendLine(value.GetType().Name);
                foreach (object item in collection)
                {
                    text.Append(indent).Append('[').Append(index++).AppendLine("]");
                    Print(text, item, indent + IndentStep, depth + 1);
                }
                return;
            }

            Type type = value.GetType();
            text.Append(indent).AppendLine(type.Name);
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                PrintMember(text, field.Name, field.GetValue(value), indent, depth);
            }

            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length > 0 || !property.CanRead)
                {
                    continue;
                }

                object memberValue;
                try
                {
                    memberValue = property.GetValue(value, null);
                }
                catch (Exception e)
                {
                    memberValue = "(" + e.GetBaseException().Message + ")";
                }

                PrintMember(text, property.Name, memberValue, indent, depth);
            }
        }

        private static void PrintMember(StringBuilder text, string name, object memberValue, string indent, int depth)
        {
            if (IsSimple(memberValue))
            {
                object shown = memberValue == null ? "(null)" : Utility.ParamObfuscator(null, name, memberValue);
                text.Append(indent).Append(IndentStep).Append(name).Append(": ").AppendLine(shown.ToString());
            }
            else
            {
                text.Append(indent).Append(IndentStep).Append(name).AppendLine(":");
                Print(text, memberValue, indent + IndentStep + IndentStep, depth + 1);
            }
        }

        private static bool IsSimple(object value)
        {
            return value == null || value is string || value is DateTime || value is decimal ||
                   value is Enum || value.GetType().IsPrimitive;
        }
    }
}
