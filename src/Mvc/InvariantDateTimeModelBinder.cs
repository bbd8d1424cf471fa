/*
 * Parses DateTime values with the invariant culture. The base ModelBinder deals with absent and
 * empty input and calls BindModel only for non-empty text. A failed parse in either branch adds an
 * invalid-value error.
 */
#region Using

using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.Globalization;

#endregion

namespace FENVOZO.Mvc;

public class InvariantDateTimeModelBinder : ModelBinder
{
    protected override void BindModel(ModelBindingContext bindingContext, ValueProviderResult value)
    {
        if (!string.IsNullOrEmpty(bindingContext.ModelMetadata.DisplayFormatString))
        {
            // A display format such as "{0:dd.MM.yyyy}" becomes "dd.MM.yyyy". The value must match
            // it exactly or match the fixed "yyyy-MM-dd" pattern.
            string[] formats =
                [bindingContext.ModelMetadata.DisplayFormatString?.Replace("{0:", string.Empty).Replace("}", string.Empty) ?? string.Empty, "yyyy-MM-dd"];

            if (DateTime.TryParseExact(value.FirstValue, formats, CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out DateTime dateTimeValue))
            {
                bindingContext.Result = ModelBindingResult.Success(dateTimeValue);
                return;
            }

            ValueInvalidError(bindingContext, value);
        }
        else
        {
            // Without a display format, any date text the invariant culture understands is
            // accepted.
            if (DateTime.TryParse(value.FirstValue, CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out DateTime dateTimeValue))
            {
                bindingContext.Result = ModelBindingResult.Success(dateTimeValue);
                return;
            }

            ValueInvalidError(bindingContext, value);
        }
    }
}
