/*
 * Picks a binder from the model type. Complex types go through ListParams detection. Double,
 * decimal, DateTime and DateTimeOffset, with their nullable forms, get invariant-culture binders,
 * and enums with the Flags attribute get the flag binder. Returning null lets MVC fall back to its
 * other providers.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.Reflection;

namespace FENVOZO.Mvc;

public class ModelBinderProvider : IModelBinderProvider
{
    public IModelBinder GetBinder(ModelBinderProviderContext context)
    {
        if (context.Metadata.IsComplexType)
        {
            // The object type argument only gives access to the static TryCreate, which returns
            // null for complex types that are not ListParams<>.
            return ListParamsModelBinder<object>.TryCreate(context);
        }
        else if (context.Metadata.ModelType == typeof(double) || context.Metadata.ModelType == typeof(double?))
        {
            return new InvariantDoubleModelBinder();
        }
        else if (context.Metadata.ModelType == typeof(decimal) || context.Metadata.ModelType == typeof(decimal?))
        {
            return new InvariantDecimalModelBinder();
        }
        else if (context.Metadata.ModelType == typeof(DateTime) || context.Metadata.ModelType == typeof(DateTime?))
        {
            return new InvariantDateTimeModelBinder();
        }
        else if (context.Metadata.ModelType == typeof(DateTimeOffset) || context.Metadata.ModelType == typeof(DateTimeOffset?))
        {
            return new InvariantDateTimeOffsetModelBinder();
        }
        else if (context.Metadata.ModelType.IsEnum && Attribute.GetCustomAttribute(context.Metadata.ModelType, typeof(FlagsAttribute)) != null)
        {
            return new EnumFlagsModelBinder();
        }

        return null;
    }
}
