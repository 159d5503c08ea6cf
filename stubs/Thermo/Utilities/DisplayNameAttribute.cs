// Stand-in of the host SDK (not the host's code): display names of enum members.
using System;
using System.Reflection;

namespace Thermo.Magellan.Utilities
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class)]
    public partial class DisplayNameAttribute : Attribute
    {
        public DisplayNameAttribute(string displayName) { DisplayName = displayName; }
        public string DisplayName { get; }
    }

    public static partial class EnumExtensions
    {
        /// <summary>The DisplayName of the enum member, else its name.</summary>
        public static string GetDisplayName(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? value.ToString();
        }
    }
}
