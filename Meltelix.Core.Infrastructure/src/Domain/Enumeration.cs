using System.Reflection;

namespace Meltelix.Core.Domain.Common
{
    /// <summary>
    /// Base of enumeration classes: each value is a public static field of the derived type with a display name.
    /// </summary>
    public abstract class Enumeration
    {
        protected Enumeration()
        {
        }

        protected Enumeration(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }

        public static IEnumerable<T> GetAll<T>() where T : Enumeration, new() =>
            typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Select(field => field.GetValue(null)).OfType<T>();

        public static T FromDisplayName<T>(string displayName) where T : Enumeration, new() =>
            GetAll<T>().FirstOrDefault(item => item.DisplayName == displayName)
            ?? throw new InvalidOperationException($"'{displayName}' is not a valid display name in {typeof(T)}");
    }
}
