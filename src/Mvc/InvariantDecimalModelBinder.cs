/*
 * Parses decimals with the invariant culture and NumberStyles.Float. The text "1.5" and "1e3" bind
 * as 1.5 and 1000, while "1,5" and "1,000" fail, because Float does not allow group separators. A
 * failure adds an invalid-value error.
 */
#region Using

using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Globalization;

#endregion

namespace FENVOZO.Mvc;

public class InvariantDecimalModelBinder : ModelBinder
{
    protected override void BindModel(ModelBindingContext bindingContext, ValueProviderResult value)
    {
        decimal decimalValue;

        if (decimal.TryParse(value.FirstValue, NumberStyles.Float, CultureInfo.InvariantCulture, out decimalValue))
        {
            bindingContext.Result = ModelBindingResult.Success(decimalValue);
            return;
        }

        ValueInvalidError(bindingContext, value);
    }
}
