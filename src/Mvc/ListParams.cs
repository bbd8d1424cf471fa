/*
 * Binds list request parameters for entities of type T. Update merges them with saved parameters
 * and defaults, and GetSpecification turns them into a sorted, paged specification. Apply runs
 * that specification against a repository and fills the counts, the page count and the items.
 * Update should run first, because paging applies only when Page and Size both have values.
 */
using FENVOZO.Entities;
using FENVOZO.Interfaces;
using FENVOZO.Specifications;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Reflection;

namespace FENVOZO.Mvc
{
  public class ListParams<T> : IPagerParams, ISortParams where T : class
  {
    public virtual string DefaultSort => "Id";

    public virtual bool DefaultAsc => true;

    public virtual int DefaultSize => 50;

    public virtual string Key => null;

    // Sorting options

    public string Sort { get; set; }

    public bool? Asc { get; set; }

    // Paging options

    public int? Page { get; set; }

    public int? Size { get; set; }

    // Results

    [JsonIgnore]
    public int TotalCount { get; set; }

    [JsonIgnore]
    public int FilteredCount { get; set; }

    [JsonIgnore]
    public int PagesCount { get; set; }

    [JsonIgnore]
    public PagerOptions PagerOptions { get; set; }

    [JsonIgnore]
    public IReadOnlyList<T> Items { get; set; }

    public virtual void Update(ListParams<T> savedParams, bool post)
    {
      if (string.IsNullOrEmpty(Sort))
        Sort = savedParams?.Sort ?? DefaultSort;

      Asc ??= savedParams?.Asc ?? DefaultAsc;

      // A posted form or an explicit Size starts again at page 1; otherwise a saved Page is kept,
      // so a saved Page 3 with no Size gives 3.
      Page ??= (post || Size != null ? null : savedParams?.Page) ?? 1;

      Size ??= savedParams?.Size ?? DefaultSize;

      // A non-positive size or page resets both, so Page 0 with Size 20 becomes Page 1 with
      // DefaultSize.
      if (Size <= 0 || Page <= 0)
      {
        Page = 1;
        Size = DefaultSize;
      }
    }

    public virtual ISpecification<T> GetSpecification()
    {
      var spec = new Specification<T>();
      spec.OrderBy(OrderBy());

      // Page 3 with Size 50 skips 100 rows and takes 50.
      if (Page.HasValue && Size.HasValue)
        spec.ApplyPaging((Page.Value - 1) * Size.Value, Size.Value);

      return spec;
    }

    public virtual string OrderBy()
    {
      // A sort name that is not a property path falls back to DefaultSort, and any other sort gets
      // DefaultSort appended as a tiebreaker, so Sort "Name" with Asc false gives "Name desc, Id".
      var sort = IsSortProperty(Sort) ? Sort : DefaultSort;
      var result = sort;

      if (!(Asc ?? DefaultAsc))
        result += " desc";

      if (sort != DefaultSort)
      {
        result += ", " + DefaultSort;

        if (!DefaultAsc)
          result += " desc";
      }

      return result;
    }

    private static bool IsSortProperty(string sort)
    {
      if (string.IsNullOrWhiteSpace(sort))
        return false;

      var type = typeof(T);
      // Walks a dotted path one segment at a time, matching public instance properties without
      // regard to case.
      foreach (var name in sort.Split('.'))
      {
        var property = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
          .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (property == null)
          return false;
        type = property.PropertyType;
      }

      return true;
    }

    public virtual async Task Apply<TEntity, TId>(IRepository<TEntity, TId> repository,
      ISpecification<T> countSpec = null) where TEntity : class, IEntity<TId>
    {
      var spec = GetSpecification();

      TotalCount = await repository.Count(countSpec);
      FilteredCount = await repository.Count(spec);
      // Rounds up, so 101 filtered rows at size 50 give 3 pages.
      PagesCount = Size > 0 ? (int)Math.Ceiling((double)FilteredCount / Size.Value) : 0;

      Items = await repository.List(spec);
    }
  }
}
