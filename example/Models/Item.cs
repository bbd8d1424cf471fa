/*
 * A sample entity keyed by an int, carrying the validation and display attributes that the MVC
 * forms render. It also provides a seed of thirty items and list parameters with a default size of
 * ten.
 */
using System.ComponentModel.DataAnnotations;
using FENVOZO.Entities;
using FENVOZO.Mvc;

namespace FENVOZO.Example.Models;

public enum Kinds
{
    Tool = 1,
    Part = 2,
    Kit = 3,
}

[Flags]
public enum Tags
{
    None = 0,
    A = 1,
    B = 2,
    C = 4,
}

public class Item : IEntity<int>
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Name needs 3 to 40 characters. The Hint value reaches the views through the
    /// AdditionalMetadataProvider registered in Program.
    /// </summary>
    [Required]
    [StringLength(40, MinimumLength = 3)]
    [AdditionalMetadata("Hint", "Three to forty letters")]
    public string Name { get; set; } = string.Empty;

    public decimal Price { get; set; }

    public double Weight { get; set; }

    [DisplayFormat(DataFormatString = "{0:dd.MM.yyyy}", ApplyFormatInEditMode = true)]
    public DateTime Created { get; set; }

    public DateTimeOffset Updated { get; set; }

    public Kinds Kind { get; set; }

    public Tags Tags { get; set; }

    public string? Image { get; set; }

    [Range(1, 100)]
    public int Quantity { get; set; }

    public string? Code { get; set; }

    /// <summary>
    /// Valid only when CodeConfirm equals Code, which includes both being null.
    /// </summary>
    [Compare(nameof(Code))]
    public string? CodeConfirm { get; set; }

    public List<string> Notes { get; set; } = [];

    /// <summary>
    /// Seeds items 1 to 30. For i = 5 this gives "Item 05", price 15, weight 1.25, Kind 5 % 3 + 1 =
    /// 3 (Kit) and Tags 5 = A | C. Across the items, Kind cycles through Part, Kit and Tool, Tags
    /// runs through all eight combinations, and Quantity = i stays inside Range(1, 100).
    /// </summary>
    public static IEnumerable<Item> Seed() => Enumerable.Range(1, 30).Select(i => new Item
    {
        Id = i,
        Name = $"Item {i:00}",
        Price = 10m + i,
        Weight = i / 4.0,
        Created = new DateTime(2026, 1, 1).AddDays(i),
        Updated = new DateTimeOffset(2026, 6, 1, 12, 0, 0, TimeSpan.Zero).AddHours(i),
        Kind = (Kinds)(i % 3 + 1),
        Tags = (Tags)(i % 8),
        Image = $"/images/item-{i}.jpg",
        Quantity = i,
        Notes = [$"Note {i}"],
    });
}

public class ItemListParams : ListParams<Item>
{
    public override int DefaultSize => 10;
}
