/*
 * Checks how list parameters merge with values saved from an earlier request, and how a sort name
 * becomes an ordering clause, covering defaults, page resets and rejected sort text.
 */
using FENVOZO.Example.Models;
using FENVOZO.Mvc;

namespace FENVOZO.Tests;

public class ListParamsTests
{
    /// <summary>
    /// Values kept from a previous visit: sorted by Name descending, on page 3, with 20 rows.
    /// </summary>
    private static readonly ItemListParams Saved = new() { Sort = "Name", Asc = false, Page = 3, Size = 20 };

    [Fact]
    public void Update_MergesSavedParams()
    {
        var plain = new ItemListParams();
        plain.Update(Saved, false);
        Assert.Equal(("Name", false, 3, 20), (plain.Sort, plain.Asc, plain.Page, plain.Size));

        var explicitPage = new ItemListParams { Page = 2 };
        explicitPage.Update(Saved, true);
        Assert.Equal(2, explicitPage.Page);

        var post = new ItemListParams();
        post.Update(Saved, true);
        Assert.Equal((1, 20), (post.Page, post.Size));

        // A size that differs from the saved one starts again at page 1.
        var newSize = new ItemListParams { Size = 5 };
        newSize.Update(Saved, false);
        Assert.Equal((1, 5), (newSize.Page, newSize.Size));

        // A size of 0 counts as unset and falls back to 10, and the page goes back to 1.
        var zero = new ItemListParams { Size = 0, Page = 4 };
        zero.Update(Saved, false);
        Assert.Equal((1, 10), (zero.Page, zero.Size));

        var first = new ItemListParams();
        // Null saved params, as on a first visit, leave the defaults: Id ascending, page 1, size
        // 10.
        first.Update(null!, false);
        Assert.Equal(("Id", true, 1, 10), (first.Sort, first.Asc, first.Page, first.Size));
    }

    [Fact]
    public void OrderBy_AcceptsOnlyPropertyPaths()
    {
        Assert.Equal("Name desc, Id", new ItemListParams { Sort = "Name", Asc = false }.OrderBy());
        // Text that is not a property path falls back to Id with the requested direction, and Id
        // then needs no second key.
        Assert.Equal("Id", new ItemListParams { Sort = "Name; drop table", Asc = true }.OrderBy());
        Assert.Equal("Id desc", new ItemListParams { Sort = "Unknown", Asc = false }.OrderBy());
        Assert.Equal("Created.Year, Id", new ItemListParams { Sort = "Created.Year", Asc = true }.OrderBy());
        Assert.Equal("Id", new ItemListParams { Sort = "Created.Nothing", Asc = true }.OrderBy());
    }
}
