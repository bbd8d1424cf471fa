/*
 * The shared base for the scalar binders. BindModelAsync reads the value under the model name,
 * records it in ModelState, handles absent and empty input, and only then passes a non-empty value
 * to the subclass's BindModel. The two helpers add the framework's standard error messages.
 */
#region Using

using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Threading.Tasks;

#endregion

namespace FENVOZO.Mvc;

public abstract class ModelBinder : IModelBinder
{
    #region IModelBinder Members

    public Task BindModelAsync(ModelBindingContext bindingContext)
    {
        var value = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
        // When no value is supplied at all, Result stays unset and no error is recorded.
        if (value == ValueProviderResult.None)
        {
            return Task.CompletedTask;
        }

        // The raw value is recorded before parsing, so a redisplayed form still shows what the
        // user typed when parsing fails.
        bindingContext.ModelState.SetModelValue(bindingContext.ModelName, value);

        if (string.IsNullOrEmpty(value.FirstValue))
        {
            // Empty input is allowed for reference and nullable types, leaving them unbound. For a
            // plain double or DateTime it adds a required-value error.
            if (!bindingContext.ModelMetadata.IsReferenceOrNullableType)
            {
                ValueRequiredError(bindingContext, value);
            }

            return Task.CompletedTask;
        }

        BindModel(bindingContext, value);

        return Task.CompletedTask;
    }

    #endregion

    protected abstract void BindModel(ModelBindingContext bindingContext,
        ValueProviderResult value);

    protected void ValueRequiredError(ModelBindingContext bindingContext, ValueProviderResult value)
    {
        bindingContext.ModelState.TryAddModelError(bindingContext.ModelName,
            bindingContext.ModelMetadata.ModelBindingMessageProvider.ValueMustNotBeNullAccessor(value.ToString()));
    }

    protected void ValueInvalidError(ModelBindingContext bindingContext, ValueProviderResult value)
    {
        bindingContext.ModelState.TryAddModelError(bindingContext.ModelName,
            bindingContext.ModelMetadata.ModelBindingMessageProvider.AttemptedValueIsInvalidAccessor(
                value.ToString(), bindingContext.ModelMetadata.DisplayName ?? bindingContext.ModelMetadata.Name ??
                                   string.Empty));
    }
}
