// A small stand-in for the object-relational mapper, written from this project's calls.
using System;

namespace Nolics.ORMapper.Exceptions
{
    /// <summary>
    /// Thrown when the mapping of a class or a query can't be used as asked.
    /// </summary>
    public class MetadataException : Exception
    {
        public MetadataException(string format, object[] args)
            : base(string.Format(format, args))
        {
        }
    }
}
