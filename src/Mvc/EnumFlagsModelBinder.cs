/*
 * Binds enums marked with the Flags attribute from one or more submitted values.
 */
#region Using

using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.Linq;

#endregion

namespace FENVOZO.Mvc;

public class EnumFlagsModelBinder : ModelBinder
{
    protected override void BindModel(ModelBindingContext bindingContext, ValueProviderResult value)
    {
        // All values are joined with commas and parsed together, so the checked values "Read" and
        // "Write" become Read | Write. If parsing fails, Result stays unset and no error is added.
        if (Enum.TryParse(bindingContext.ModelType, string.Join(',', value.Values.ToArray()), out object result))
        {
            bindingContext.Result = ModelBindingResult.Success(result);
        }
    }
}
