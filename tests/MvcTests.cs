/*
 * Drives the example web app through an in-process client and checks the rendered list and edit
 * pages. It covers sorting, paging, the session keeping list settings between requests, the helper
 * markup, form binding under a foreign culture, and validation messages. Assertions read the HTML
 * directly, with a regex that pulls item names out in display order.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using FENVOZO.Example.Models;
using FENVOZO.Example.Services;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace FENVOZO.Tests;

public class MvcTests(ExampleFactory factory) : IClassFixture<ExampleFactory>
{
    /// <summary>
    /// Returns the text of each edit link, which gives the item names in the order the table shows
    /// them.
    /// </summary>
    private static List<string> Names(string html) =>
        Regex.Matches(html, @"<a href=""/Home/Edit/\d+"">([^<]+)</a>").Select(x => x.Groups[1].Value).ToList();

    /// <summary>
    /// A form that passes validation; Created uses day.month.year and Updated an ISO timestamp, so
    /// both date formats get bound.
    /// </summary>
    private static Dictionary<string, string> ValidItem() => new()
    {
        ["Name"] = "Drill", ["Price"] = "2.5", ["Weight"] = "1.5", ["Created"] = "05.03.2024",
        ["Updated"] = "2024-03-05T10:30:00", ["Kind"] = "Kit", ["Quantity"] = "4",
    };

    private async Task<HttpResponseMessage> Post(int id, Dictionary<string, string> fields, params (string, string)[] more)
    {
        var content = new FormUrlEncodedContent(fields.Select(x => KeyValuePair.Create(x.Key, x.Value))
            .Concat(more.Select(x => KeyValuePair.Create(x.Item1, x.Item2))));
        // Redirects are not followed, so a successful save shows up as a redirect status instead
        // of the list page.
        var client = factory.CreateClient(new() { AllowAutoRedirect = false });
        // Loads the form on the same client first, so any cookies it sets are sent with the post.
        await client.GetStringAsync($"/Home/Edit/{id}");
        return await client.PostAsync($"/Home/Edit/{id}", content);
    }

    [Fact]
    public async Task Index_SortsAndPagesTheList()
    {
        var html = await factory.CreateClient().GetStringAsync("/?sort=name&asc=false&page=2");

        // With 30 items at 10 per page, page 2 sorted by name descending holds Item 20 down to
        // Item 11.
        Assert.Equal(Enumerable.Range(11, 10).Reverse().Select(i => $"Item {i:00}"), Names(html));
        // The column already sorted descending links to ascending, and another column starts
        // ascending.
        Assert.Contains(@"href=""/?sort=name&amp;asc=true""", html);
        Assert.Contains(@"href=""/?sort=price&amp;asc=true""", html);
        Assert.Contains(@"<li class=""active page-item""><span class=""page-link"">2</span></li>", html);
        Assert.Contains("30 items in 3 pages", html);
    }

    [Fact]
    public async Task Index_KeepsSortAndPageInTheSession()
    {
        var client = factory.CreateClient();
        await client.GetStringAsync("/?sort=price&asc=false&page=3");
        // This request has no query, so sort and page must come from the session; price descending
        // on page 3 lists Item 10 down to Item 01, so the seeded prices rise with the item number.
        var html = await client.GetStringAsync("/");

        Assert.Equal(Enumerable.Range(1, 10).Reverse().Select(i => $"Item {i:00}"), Names(html));
        Assert.Contains(@"<span class=""page-link"">3</span>", html);
    }

    [Fact]
    public async Task Index_RendersHelpers()
    {
        var html = await factory.CreateClient().GetStringAsync("/");

        Assert.Contains(@"<a class=""nav-link active"" href=""/"">", html);
        Assert.Contains(@"<a class=""selected"" href=""/?page=1"">All items</a>", html);
        // Each image gets jpeg and webp sources, while the img element itself points to the avif
        // file.
        Assert.Contains(@"<source srcset=""/images/item-1.jpg"" type=""image/jpeg"" /><source srcset=""/images/item-1.webp"" type=""image/webp"" />", html);
        Assert.Contains(@"src=""/images/item-1.avif""", html);
        // Dates render as day.month.year, and flag tags render as a comma-separated list.
        Assert.Contains("<td>02.01.2026</td>", html);
        Assert.Contains("<td>A, B</td>", html);
        Assert.Contains(@"href=""/css/site.css""", html);
    }

    [Fact]
    public async Task Edit_RendersTheForm()
    {
        var html = await factory.CreateClient().GetStringAsync("/Home/Edit/3");

        Assert.Contains(@"disabled=""disabled"" id=""Id""", html);
        Assert.Contains(@"<option selected=""selected"" value=""Tool"">Tool</option>", html);
        Assert.Contains(@"type=""text"" value=""04.01.2026""", html);
        // One checkbox per tag and indexed Notes[n] inputs let the post bind these values back.
        Assert.Contains(@"name=""Tags"" value=""B"" checked=""checked""", html);
        Assert.Contains(@"name=""Notes[0]"" value=""Note 3""", html);
        Assert.Contains(@"data-val-equalto=""CodeConfirm must be the same as Code.""", html);
        Assert.Contains(@"<a href=""/?page=1"">All items</a>", html);
    }

    [Fact]
    public async Task Edit_BindsInvariantValuesFlagsAndRows()
    {
        var culture = CultureInfo.CurrentCulture;
        // German culture uses a comma as the decimal separator, so reading "2.5" as 2.5 shows that
        // values are parsed invariantly; the culture is restored in finally so other tests keep
        // theirs.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // Repeated Tags values combine into one flags value, and Notes.index lists arbitrary
            // row keys (7 and x) that bind into a list in posted order.
            var response = await Post(5, ValidItem(), ("Tags", "A"), ("Tags", "B"),
                ("Notes.index", "7"), ("Notes[7]", "first"), ("Notes.index", "x"), ("Notes[x]", "second"));
            // A redirect means the item passed validation and was saved.
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        var item = factory.Service<InMemoryRepository<Item, int>>().Find(5)!;
        Assert.Equal((1.5, 2.5m, new DateTime(2024, 3, 5)), (item.Weight, item.Price, item.Created));
        Assert.Equal(Tags.A | Tags.B, item.Tags);
        Assert.Equal(Kinds.Kit, item.Kind);
        Assert.Equal(["first", "second"], item.Notes);
    }

    [Fact]
    public async Task Edit_ShowsTheValidationMessages()
    {
        var fields = ValidItem();
        fields["Name"] = "ab";
        fields["Price"] = "abc";
        fields["Quantity"] = "500";
        // Messages are HTML-encoded in the page, so the body is decoded before matching.
        var html = WebUtility.HtmlDecode(await (await Post(6, fields, ("Code", "x1"), ("CodeConfirm", "x2"))).Content.ReadAsStringAsync());

        Assert.Contains("abc is not a valid Price.", html);
        Assert.Contains("Name must be from 3 to 40 characters long.", html);
        Assert.Contains("Quantity must be from 1 to 100.", html);
        Assert.Contains("CodeConfirm must be the same as Code.", html);
        // The invalid Name input also carries the is-invalid class.
        Assert.Matches(@"class=""form-control is-invalid[^""]*""[^>]*id=""Name""", html);

        fields = ValidItem();
        fields["Name"] = "";
        html = WebUtility.HtmlDecode(await (await Post(6, fields)).Content.ReadAsStringAsync());
        Assert.Contains("Please enter Name.", html);
        // A rejected post leaves the stored item unchanged.
        Assert.Equal("Item 06", factory.Service<InMemoryRepository<Item, int>>().Find(6)!.Name);
    }

    [Fact]
    public void AdditionalMetadata_ReachesTheModelMetadata()
    {
        var metadata = factory.Service<IModelMetadataProvider>().GetMetadataForProperty(typeof(Item), nameof(Item.Name));
        // A value set in the property's additional metadata appears in AdditionalValues under its
        // key.
        Assert.Equal("Three to forty letters", metadata.AdditionalValues["Hint"]);
    }
}
