using System;
using System.Reflection;

namespace TalveVo
{
    public class StringValueAttribute : System.Attribute
    {
        public string StringValue
        {
            get;
            protected set;
        }

        public StringValueAttribute(string value)
        {
            StringValue = value;
        }
    }

    public static class MyExtentions
    {
        /// <summary>
        /// Reads the StringValueAttribute on the enum member; returns null when the member has
        /// none, and also null for a value that matches no named member.
        /// </summary>
        public static string GetStringValue(this Enum value)
        {
            // Get the type
            Type type = value.GetType();

            // Get fieldinfo for this type
            FieldInfo fieldInfo = type.GetField(value.ToString());
            if (fieldInfo == null) { return null; }


            // Get the stringvalue attributes
            StringValueAttribute[] attribs = fieldInfo.GetCustomAttributes(
                typeof(StringValueAttribute), false) as StringValueAttribute[];

            // Return the first if there was a match.
            return attribs.Length > 0 ? attribs[0].StringValue : null;
        }
    }
}
