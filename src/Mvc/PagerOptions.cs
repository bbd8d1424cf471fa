/*
 * Holds the display settings for a pager: how many page numbers to show, which navigation links
 * appear, and the CSS classes put on list items and links, each with a default.
 */
namespace FENVOZO.Mvc
{
  public class PagerOptions
  {
    public int? MaximumPageNumbersToDisplay { get; set; } = 4;

    public bool DisplayLinkToIndividualPages { get; set; } = true;

    public IEnumerable<string> LiElementClasses { get; set; } = new List<string>() { "page-item" };

    public IEnumerable<string> PageClasses { get; set; } = new List<string>() { "page-link" };

    public bool DisplayLinkToNextPage { get; set; } = true;

    public bool DisplayLinkToPreviousPage { get; set; } = true;

    public bool DisplayLinkToLastPage { get; set; } = true;

    public bool DisplayLinkToFirstPage { get; set; } = true;
  }
}
