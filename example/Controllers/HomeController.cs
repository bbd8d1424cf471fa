/*
 * MVC pages for the in-memory items: Index pages through them with ItemListParams, and Edit either
 * shows one item or saves a posted one over the item with that id.
 */
using FENVOZO.Example.Models;
using FENVOZO.Example.Services;
using FENVOZO.Mvc;
using Microsoft.AspNetCore.Mvc;

namespace FENVOZO.Example.Controllers;

public class HomeController(InMemoryRepository<Item, int> items) : Controller
{
    public async Task<IActionResult> Index(ItemListParams list)
    {
        await list.Apply(items);
        return View(list);
    }

    [HttpGet]
    public IActionResult Edit(int id) => items.Find(id) is { } item ? View(item) : NotFound();

    [HttpPost]
    public IActionResult Edit(int id, Item item, [ModelBinder(typeof(CollectionIndexModelBinder))] string[] notes)
    {
        if (!ModelState.IsValid)
        {
            return View(item);
        }

        item.Id = id;
        // notes holds the row keys the binder found, and each key reads the form field Notes[key];
        // rows 0 and 3 with texts "a" and "" save just ["a"].
        item.Notes = notes.Select(row => Request.Form[$"Notes[{row}]"].ToString()).Where(x => x.Length > 0).ToList();
        items.Save(item);
        return RedirectToAction(nameof(Index));
    }
}
