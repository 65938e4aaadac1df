/*
 * Declares read-only queries over a class type T: paged and capped lists, a first match, counts
 * and maxima. Queries are filtered by expression predicates and ordered by maps from property name
 * to sort direction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Meltelix.Core.Infrastructure.Repository;

public interface IReadOnlyRepositoryService<T> where T : class
{
    /// <summary>
    /// Defaults are page 1 and 1000 items per page; dynamicPredicates maps each string to an object
    /// array and is passed alongside the typed filter.
    /// </summary>
    Task<PagedList<T>> GetPagedListAsync(int pageNumber = 1, int pageSize = 1000,
        Expression<Func<T, bool>> filterPredicate = null,
        IDictionary<string, object[]> dynamicPredicates = null,
        IDictionary<string, ListSortDirection> sorting = null);

    Task<List<T>> GetAllAsync(int topCount = 1000, IDictionary<string, ListSortDirection> sorting = null);

    Task<List<T>> GetAsync(Expression<Func<T, bool>> whereCondition, int topCount = 1000,
        IDictionary<string, ListSortDirection> sorting = null);

    Task<T> FindFirstAsync(Expression<Func<T, bool>> filterPredicate = null,
        IDictionary<string, ListSortDirection> sorting = null);

    /// <summary>
    /// Count and max each come as a synchronous and a Task-returning pair, and the where expression
    /// defaults to null.
    /// </summary>
    int GetCount(Expression<Func<T, bool>> whereExpression = null);
    Task<int> GetCountAsync(Expression<Func<T, bool>> whereExpression = null);

    TResult GetMax<TResult>(Expression<Func<T, TResult>> maxPropertySelector,
        Expression<Func<T, bool>> whereExpression = null);

    Task<TResult> GetMaxAsync<TResult>(Expression<Func<T, TResult>> maxPropertySelector,
        Expression<Func<T, bool>> whereExpression = null);
}
