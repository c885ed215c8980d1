using System.Collections.Generic;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
    /// <summary>A config item of one level of complex values (key = value), as ComponentStatusUpdate sends it.</summary>
    public class OneDeepComplexTConfig
    {
        private readonly string key;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public OneDeepComplexTConfig(string key)
        {
            this.key = key;
        }

        public void AddComplexValue(string valueKey, object value)
        {
            values[valueKey] = value == null ? null : value.ToString();
        }

        public IEnumerable<KeyValuePair<string, string>> GetValues()
        {
            return values;
        }

        public T_Config[] ToArray()
        {
            List<T_Config> complexValues = new List<T_Config>();
            foreach (KeyValuePair<string, string> value in values)
            {
                complexValues.Add(new T_Config { Key1 = value.Key, Values = new[] { value.Value } });
            }
            return new[] { new T_Config { Key1 = key, ComplexValues = complexValues.ToArray() } };
        }
    }
}
