/*
 * Parses doubles with the invariant culture and NumberStyles.Float. The text "-2.5E-3" binds,
 * while the comma forms "2,5" and "1,000" fail with an invalid-value error, because Float does not
 * allow group separators.
 */
#region Using

using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Globalization;

#endregion

namespace FENVOZO.Mvc;

public class InvariantDoubleModelBinder : ModelBinder
{
    protected override void BindModel(ModelBindingContext bindingContext, ValueProviderResult value)
    {
        double doubleValue;

        if (double.TryParse(value.FirstValue, NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
        {
            bindingContext.Result = ModelBindingResult.Success(doubleValue);
            return;
        }

        ValueInvalidError(bindingContext, value);
    }
}
