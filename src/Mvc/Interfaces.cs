/*
 * Contracts for request parameters that carry the sort field and direction, or the page, the page
 * size and the pager output.
 */
namespace FENVOZO.Mvc
{
  public interface ISortParams
  {
    string Sort { get; set; }
    bool? Asc { get; set; }
  }

  public interface IPagerParams
  {
    int? Page { get; set; }
    int? Size { get; set; }
    int PagesCount { get; set; }
    PagerOptions PagerOptions { get; set; }
  }
}
