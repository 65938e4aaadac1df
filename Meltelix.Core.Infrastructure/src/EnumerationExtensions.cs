/*
 * Lets a string be turned into an Enumeration subtype by its display name.
 */
using Meltelix.Core.Domain.Common;

namespace Meltelix.Core.Infrastructure
{
    public static class EnumerationExtensions
    {
        public static T ToEnumeration<T>(this string value) where T : Enumeration, new() => Enumeration.FromDisplayName<T>(value);
    }
}
