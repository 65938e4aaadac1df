/*
 * Attribute, for classes only, storing one name string that is passed to its constructor and
 * exposed through the settable Name property.
 */
using System;

namespace Meltelix.Core.Infrastructure.Repository.Mongo
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CollectionNameAttribute : Attribute
    {
        public string Name { get; set; }
        public CollectionNameAttribute(string name)
        {
            Name = name;
        }
    }


}
