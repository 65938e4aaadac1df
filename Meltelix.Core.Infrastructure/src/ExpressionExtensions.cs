/*
 * Combines two predicate expressions into one with OR or AND, and the result stays an expression
 * tree rather than a compiled delegate. A null on either side returns the other unchanged, and two
 * nulls return null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace Meltelix.Core.Infrastructure
{
    public static class ExpressionExtensions
    {
        public static Expression<Func<T,bool>> OrElse<T>(
            [AllowNull]
            this Expression<Func<T, bool>> firstCondition,
            Expression<Func<T, bool>> conditionToBeIncluded)
        {
            // The null checks come first so a chain can start from a null predicate and add
            // conditions one at a time.
            if (conditionToBeIncluded == null)
            {
                return firstCondition;
            }

            if (firstCondition == null)
            {
                return conditionToBeIncluded;
            }

            // The second lambda is invoked with the first one's parameter, so both share it.
            return Expression.Lambda<Func<T, bool>>(Expression.OrElse(firstCondition.Body, Expression.Invoke(conditionToBeIncluded, firstCondition.Parameters[0])),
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

            // As in OrElse, the second lambda is invoked with the first one's parameter; AndAlso
            // evaluates it only when the first is true.
            return Expression.Lambda<Func<T, bool>>(
                Expression.AndAlso(firstCondition.Body, Expression.Invoke(conditionToBeIncluded, firstCondition.Parameters[0])),
                firstCondition.Parameters[0]);
        }
    }
}
