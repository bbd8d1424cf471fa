/*
 * Binds the model to every form value posted under the model name followed by ".index", returned
 * as a string array, and always reports success.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Threading.Tasks;

namespace FENVOZO.Mvc;

public class CollectionIndexModelBinder : IModelBinder
{
    public Task BindModelAsync(ModelBindingContext bindingContext)
    {
        var key = bindingContext.ModelName + ".index";
        var result = bindingContext.HttpContext.Request.Form[key];
        bindingContext.Result = ModelBindingResult.Success(result.ToArray());
        return Task.CompletedTask;
    }
}
