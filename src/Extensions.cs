using System.Management.Automation;

namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// Helpers for reading PowerShell result properties without casting.
    /// </summary>
    internal static class Extensions
    {
        /// <summary>
        /// Extension method to get string value of PSObject by Property, or null if it does not exist
        /// </summary>
        /// <param name="pso"></param>
        /// <param name="property"></param>
        /// <returns>Values of PSObject by Property</returns>
        public static string GetPropertyValue(this PSObject pso, string property)
        {
            return GetPropertyValue<string>(pso, property);
        }

        /// <summary>
        /// Extension method to get value of PSObject by Property, or default T if it does not exist
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="pso"></param>
        /// <param name="property"></param>
        /// <returns>Values of PSObject by Property</returns>
        public static T GetPropertyValue<T>(this PSObject pso, string property)
        {
            var retVal = default(T);
            if (!string.IsNullOrEmpty(property))
            {
                var p = pso?.Properties[property];
                // A value of another type gives default(T) instead of throwing. For example, an
                // int property read as string returns null.
                if (p?.Value != null && p.Value is T)
                {
                    retVal = (T)p.Value;
                }
            }

            return retVal;
        }
        /// <summary>
        /// GetEnumValue
        /// </summary>
        /// <param name="pso"></param>
        /// <param name="property"></param>
        /// <returns></returns>
        public static string GetEnumValue(this PSObject pso, string property)
        {
            string val = null;

            // Unlike GetPropertyValue, this returns any non-null value as its ToString() text, so
            // enum values come back as their names.
            if (!string.IsNullOrEmpty(property))
            {
                var p = pso?.Properties[property];
                if (p?.Value != null)
                {
                    val = p.Value.ToString();
                }
            }

            return val;
        }
    }
}
