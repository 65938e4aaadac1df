using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace Meltelix.Core.Infrastructure
{
    /// <summary>
    /// A null on either side returns the other predicate unchanged, so callers can fold conditions
    /// starting from null.
    /// </summary>
    public static class ExpressionExtensions
    {
        public static Expression<Func<T,bool>> OrElse<T>(
            [AllowNull]
            this Expression<Func<T, bool>> firstCondition,
            Expression<Func<T, bool>> conditionToBeIncluded)
        {
            if (conditionToBeIncluded == null)
            {
                return firstCondition;
            }

            if (firstCondition == null)
            {
                return conditionToBeIncluded;
            }

            // Only the first lambda's parameter is declared. Both lambdas must share the same
            // ParameterExpression, or the second body refers to a parameter outside scope.
            return Expression.Lambda<Func<T, bool>>(Expression.OrElse(firstCondition.Body, conditionToBeIncluded.Body),
                firstCondition.Parameters[0]);
        }

        public static Expression<Func<T,bool>> AndAlso<T>(
            [AllowNull]
            this Expression<Func<T, bool>> firstCondition,
            Expression<Func<T, bool>> conditionToBeIncluded)
        {
            if (conditionToBeIncluded == null)
            {
                return firstCondition;
            }

            if (firstCondition == null)
            {
                return conditionToBeIncluded;
            }

            return Expression.Lambda<Func<T, bool>>(
                Expression.AndAlso(firstCondition.Body, conditionToBeIncluded.Body),
                firstCondition.Parameters[0]);
        }
    }
}
