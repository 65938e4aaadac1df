/*
 * Exception type that takes a message, optionally with an inner exception, and adds no members.
 */
using System;

namespace Meltelix.Core.Infrastructure.Exceptions;

public class TransientException : Exception
{
    public TransientException(string message) : base(message)
    {
    }

    public TransientException(string message, Exception innerException) : base(message, innerException)
    {

    }
}
