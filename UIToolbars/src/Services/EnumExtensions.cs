/*
 * Returns an enum value's DataAnnotations Display name when its member carries one with a Name,
 * and the value's ToString() text otherwise.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace UIToolbars.Services
{
    public static class EnumExtensions
    {
        public static string GetDisplayName(this System.Enum enumValue)
        {
            var attr = enumValue
                .GetType()
                .GetMember(enumValue.ToString())[0]
                .GetCustomAttribute<DisplayAttribute>();

            return attr?.Name ?? enumValue.ToString();
        }
    }
}
