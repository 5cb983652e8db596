/*
 * Extension that turns an enum value into display text: the Description attribute on the matching
 * member if there is one, otherwise the value's ToString. The struct constraint also admits
 * non-enum value types, so the enum check happens at run time and throws ArgumentException.
 */
using System;
using System.ComponentModel;

namespace EEHx
{
    public static class EnumHelper
    {
        public static string GetDescription<T>(this T enumerationValue)
                where T : struct
        {
            Type type = enumerationValue.GetType();
            if (!type.IsEnum)
            {
                throw new ArgumentException("EnumerationValue must be of Enum type", "enumerationValue");
            }

            //Tries to find a DescriptionAttribute for a potential friendly name
            //for the enum
            var memberInfo = type.GetMember(enumerationValue.ToString());
            // A value that names no member produces ToString text that GetMember cannot find, so
            // the method falls back to that text.
            if (memberInfo != null && memberInfo.Length > 0)
            {
                var _Attribs = memberInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (_Attribs != null && _Attribs.Length > 0)
                {
                    //Pull out the description value
                    return ((DescriptionAttribute)_Attribs[0]).Description;
                }
            }
            //If we have no description attribute, just return the ToString of the enum
            return enumerationValue.ToString();
        }
    }
}
