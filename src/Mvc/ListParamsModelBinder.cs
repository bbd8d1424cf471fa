/*
 * Binds ListParams<T> models and keeps their settings in session. The complex-object binder first
 * fills the model from the request. Then the copy saved under the same key is read, merged in
 * through Update, and the merged result is serialized back into session. TryCreate finds the
 * ListParams<> type in the model's type hierarchy and builds the matching closed generic binder by
 * reflection.
 */
using FENVOZO.Interfaces;
using FENVOZO.Models;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;

namespace FENVOZO.Mvc;

public class ListParamsModelBinder<T> : IModelBinder where T : class
{
    private readonly ComplexObjectModelBinder _binder;

    public ListParamsModelBinder(ComplexObjectModelBinder binder)
    {
        _binder = binder;
    }

    public async Task BindModelAsync(ModelBindingContext bindingContext)
    {
        HttpContext httpContext = bindingContext.HttpContext;
        await _binder.BindModelAsync(bindingContext);
        // If the inner binder produced no ListParams<T>, the session is not touched.
        if (bindingContext.Model is not ListParams<T> listParams)
        {
            return;
        }

        ISerializer serializer = httpContext.RequestServices.GetRequiredService<ISerializer>();
        // Because ?? binds looser than +, a null Key falls back to "controller.action", such as
        // "Orders.Index". This gives each action its own session slot.
        string key = listParams.Key ?? httpContext.GetRouteData().Values["controller"]?.ToString() + "." + httpContext.GetRouteData().Values["action"]?.ToString();
        ListParams<T> savedParams = serializer.FromString(httpContext.Session.GetString(key), listParams.GetType()) as ListParams<T>;

        // Update receives the stored copy and a flag that is true only for POST requests. Whatever
        // it leaves in listParams is what gets saved.
        listParams.Update(savedParams, httpContext.Request.Method == "POST");
        httpContext.Session.SetString(key, serializer.ToString(listParams));
    }

    public static IModelBinder TryCreate(ModelBinderProviderContext context)
    {
        Type listParamsType = FindGenericType(context.Metadata.ModelType, typeof(ListParams<>));
        if (listParamsType == null)
        {
            return null;
        }

        // T is taken from the found ListParams<> type, so a subclass of ListParams<Order> gets
        // ListParamsModelBinder<Order>.
        Type binderType = typeof(ListParamsModelBinder<>).MakeGenericType(listParamsType.GetGenericArguments());
        return Activator.CreateInstance(binderType, new ComplexObjectModelBinderProvider().GetBinder(context)) as IModelBinder;
    }

    private static Type FindGenericType(Type givenType, Type genericType)
    {
        if (givenType.IsGenericType && givenType.GetGenericTypeDefinition() == genericType)
        {
            return givenType;
        }

        // Generic interfaces are tried next, and then the base types recursively. A null result
        // makes TryCreate return null, so MVC moves on to other providers.
        Type type = givenType.GetInterfaces().FirstOrDefault(x => x.IsGenericType && x.GetGenericTypeDefinition() == genericType);
        if (type != null)
        {
            return type;
        }

        if (givenType.BaseType != null)
        {
            return FindGenericType(givenType.BaseType, genericType);
        }

        return null;
    }
}
