using System;
using System.Collections;
using System.Linq;

namespace TempReportCore.UnitTests
{
    /// <summary>
    /// Marks a static method that checks the library with UnitTestEngine.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class TestAttribute : Attribute
    {
    }

    public static class UnitTestEngine
    {
        /// <summary>
        /// Throws when the two differ; lists are compared element by element.
        /// </summary>
        public static void AssertEquals(object expected, object actual)
        {
            bool equal;
            if (expected is IEnumerable && actual is IEnumerable && !(expected is string))
                equal = ((IEnumerable)expected).Cast<object>().SequenceEqual(((IEnumerable)actual).Cast<object>());
            else
                equal = Equals(expected, actual);
            if (!equal)
                throw new Exception(string.Format("Expected {0} but was {1}", Show(expected), Show(actual)));
        }

        static string Show(object value)
        {
            if (value is IEnumerable && !(value is string))
                return "{ " + string.Join(", ", ((IEnumerable)value).Cast<object>()) + " }";
            return value == null ? "null" : value.ToString();
        }
    }
}
