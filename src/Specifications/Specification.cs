using System.Linq.Dynamic.Core;

#nullable enable

namespace FENVOZO.Specifications;

public interface ISpecification<T>
{
    /// <summary>
    /// Applies the specification to a query; without order and paging it selects what is counted.
    /// </summary>
    IQueryable<T> Apply(IQueryable<T> query, bool orderAndPaging = true);
}

/// <summary>
/// Orders by a dynamic order string such as "Name desc, Id" and takes one page.
/// </summary>
public class Specification<T> : ISpecification<T>
{
    private string? _orderBy;
    private int? _skip;
    private int? _take;

    public void OrderBy(string orderBy)
    {
        _orderBy = orderBy;
    }

    public void ApplyPaging(int skip, int take)
    {
        _skip = skip;
        _take = take;
    }

    public virtual IQueryable<T> Apply(IQueryable<T> query, bool orderAndPaging = true)
    {
        if (!orderAndPaging)
        {
            return query;
        }

        if (!string.IsNullOrWhiteSpace(_orderBy))
        {
            query = query.OrderBy(_orderBy);
        }

        if (_skip.HasValue)
        {
            query = query.Skip(_skip.Value);
        }

        return _take.HasValue ? query.Take(_take.Value) : query;
    }
}
