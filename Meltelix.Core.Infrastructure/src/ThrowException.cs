/*
 * Guard helpers that throw when an argument is null, blank, default or not positive. The null,
 * blank and default checks throw ArgumentNullException with fieldName as the parameter name. The
 * numeric checks throw ArgumentException with a message built from fieldName, or from "Value" when
 * fieldName is null. Within each group the overloads differ only in the type they test.
 */
namespace Meltelix.Core.Infrastructure;

public static class ThrowException
{
    public static void IfNullOrWhiteSpace(string valueToValidate, string fieldName = null, string message = null)
    {
        // When message is null, the throw expression on the right of ?? fires first and raises
        // ArgumentNullException with only the parameter name. When a message is given, the next
        // line throws with it instead. The same two-step throw recurs in every null and default
        // check below.
        if (string.IsNullOrWhiteSpace(valueToValidate))
        {
            // ReSharper disable once ExpressionIsAlwaysNull
            message = message ?? throw new ArgumentNullException(fieldName);
            throw new ArgumentNullException(fieldName, message);
        }
    }

    public static void IfNull(object valueToValidate, string fieldName = null, string message = null)
    {
        if (valueToValidate == null)
        {
            // ReSharper disable once ExpressionIsAlwaysNull
            message = message ?? throw new ArgumentNullException(fieldName);
            throw new ArgumentNullException(fieldName, message);
        }
    }

    /// <summary>
    /// Guid.Empty is default(Guid), so an empty Guid is rejected.
    /// </summary>
    public static void IfDefault(Guid valueToValidate, string fieldName = null, string message = null)
    {
        if (valueToValidate.Equals(default(Guid)))
        {
            // ReSharper disable once ExpressionIsAlwaysNull
            message = message ?? throw new ArgumentNullException(fieldName);
            throw new ArgumentNullException(fieldName, message);
        }
    }

    /// <summary>
    /// default(DateTime) is DateTime.MinValue, the value an unset DateTime field holds.
    /// </summary>
    public static void IfDefault(DateTime valueToValidate, string fieldName = null, string message = null)
    {
        if (valueToValidate.Equals(default(DateTime)))
        {
            // ReSharper disable once ExpressionIsAlwaysNull
            message = message ?? throw new ArgumentNullException(fieldName);
            throw new ArgumentNullException(fieldName, message);
        }
    }

    /// <summary>
    /// For reference types this rejects null; for value types it rejects zero or an all-default
    /// struct, so IfDefault(0) throws ArgumentNullException even though 0 is not null.
    /// </summary>
    public static void IfDefault<T>(T valueToValidate, string fieldName = null, string message = null)
    {
        if (EqualityComparer<T>.Default.Equals(valueToValidate, default(T)))
        {
            // ReSharper disable once ExpressionIsAlwaysNull
            message = message ?? throw new ArgumentNullException(fieldName);
            throw new ArgumentNullException(fieldName, message);
        }
    }

    /// <summary>
    /// Zero passes here. A fieldName of "Amount" yields the message "Amount cannot be less than
    /// zero", and the exception carries no parameter name.
    /// </summary>
    public static void IfLessThanZero(decimal valueToValidate, string fieldName = null, string message = null)
    {
        if (valueToValidate < 0)
        {
            // ReSharper disable once ExpressionIsAlwaysNull
            message = message ?? (fieldName ?? "Value") + " cannot be less than zero";
            throw new ArgumentException(message);
        }
    }

    /// <summary>
    /// Rejects zero as well, so only strictly positive values pass.
    /// </summary>
    public static void IfLessThanOrEqualToZero(decimal valueToValidate, string fieldName = null, string message = null)
    {
        if (valueToValidate <= 0)
        {
            // ReSharper disable once ExpressionIsAlwaysNull
            message = message ?? (fieldName ?? "Value") + " cannot be less than zero or equal to zero";
            throw new ArgumentException(message);
        }
    }

    /// <summary>
    /// The int overloads follow the same rules, and so do the long overloads below.
    /// </summary>
    public static void IfLessThanZero(int valueToValidate, string fieldName = null, string message = null)
    {
        if (valueToValidate < 0)
        {
            // ReSharper disable once ExpressionIsAlwaysNull
            message = message ?? (fieldName ?? "Value") + " cannot be less than zero";
            throw new ArgumentException(message);
        }
    }

    public static void IfLessThanOrEqualToZero(int valueToValidate, string fieldName = null, string message = null)
    {
        if (valueToValidate <= 0)
        {
            // ReSharper disable once ExpressionIsAlwaysNull
            message = message ?? (fieldName ?? "Value") + " cannot be less than zero or equal to zero";
            throw new ArgumentException(message);
        }
    }

    /// <summary>
    /// NaN compares false with 0, so it passes this check and the one below.
    /// </summary>
    public static void IfLessThanZero(double valueToValidate, string fieldName = null, string message = null)
    {
        if (valueToValidate < 0)
        {
            // ReSharper disable once ExpressionIsAlwaysNull
            message = message ?? (fieldName ?? "Value") + " cannot be less than zero";
            throw new ArgumentException(message);
        }
    }

    public static void IfLessThanOrEqualToZero(double valueToValidate, string fieldName = null, string message = null)
    {
        if (valueToValidate <= 0)
        {
            // ReSharper disable once ExpressionIsAlwaysNull
            message = message ?? (fieldName ?? "Value") + " cannot be less than zero or equal to zero";
            throw new ArgumentException(message);
        }
    }

    public static void IfLessThanZero(long valueToValidate, string fieldName = null, string message = null)
    {
        if (valueToValidate < 0)
        {
            // ReSharper disable once ExpressionIsAlwaysNull
            message = message ?? (fieldName ?? "Value") + " cannot be less than zero";
            throw new ArgumentException(message);
        }
    }

    public static void IfLessThanOrEqualToZero(long valueToValidate, string fieldName = null, string message = null)
    {
        if (valueToValidate <= 0)
        {
            // ReSharper disable once ExpressionIsAlwaysNull
            message = message ?? (fieldName ?? "Value") + " cannot be less than zero or equal to zero";
            throw new ArgumentException(message);
        }
    }
}
