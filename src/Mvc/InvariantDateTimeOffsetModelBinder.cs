/*
 * Parses DateTimeOffset values with the invariant culture, in the same way as the DateTime binder.
 * With DateTimeStyles.None, text that has no offset gets the local time zone's offset. A failed
 * parse adds an invalid-value error.
 */
#region Using

using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.Globalization;

#endregion

namespace FENVOZO.Mvc;

public class InvariantDateTimeOffsetModelBinder : ModelBinder
{
    protected override void BindModel(ModelBindingContext bindingContext, ValueProviderResult value)
    {
        if (!string.IsNullOrEmpty(bindingContext.ModelMetadata.DisplayFormatString))
        {
            // "{0:dd.MM.yyyy}" is stripped to "dd.MM.yyyy". The value must match that format or
            // "yyyy-MM-dd" exactly.
            string[] formats =
                [ bindingContext.ModelMetadata.DisplayFormatString?.Replace("{0:", string.Empty).Replace("}", string.Empty) ?? string.Empty, "yyyy-MM-dd" ];

            if (DateTimeOffset.TryParseExact(value.FirstValue, formats, CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out DateTimeOffset dateTimeValue))
            {
                bindingContext.Result = ModelBindingResult.Success(dateTimeValue);
                return;
            }

            ValueInvalidError(bindingContext, value);
        }
        else
        {
            // Without a display format, any invariant-culture date and time text is accepted.
            if (DateTimeOffset.TryParse(value.FirstValue, CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out DateTimeOffset dateTimeValue))
            {
                bindingContext.Result = ModelBindingResult.Success(dateTimeValue);
                return;
            }

            ValueInvalidError(bindingContext, value);
        }
    }
}
