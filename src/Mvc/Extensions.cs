/*
 * Builds HTML for Razor views through extension methods on IHtmlHelper and HttpContext. These
 * cover navigation items and links that mark the current route, Bootstrap-style form groups with
 * label, editor, hidden field and validation message, sortable table headers, picture elements
 * with alternative sources, select lists and a pager. Most helpers turn attribute objects into
 * dictionaries through ObjectToHtmlAttributes and get URLs from an IUrlHelper resolved from the
 * request's services. Route data, ModelState and the output writer all come from the current
 * ViewContext, so the helpers only work while a view is rendering. The nested PagerRenderer builds
 * its list items as TagBuilders and flattens them to strings before wrapping them in ul and div
 * elements.
 */
using FENVOZO.Entities;
using FENVOZO.Interfaces;
using FENVOZO.Models;
using FENVOZO.Utils;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;

namespace FENVOZO.Mvc
{
    public static class Extensions
    {        
        #region Menu
        /// <summary>
        /// Returns an li.nav-item that wraps an a.nav-link holding an icon and the encoded text, or
        /// empty content when visible is false. Because ignoreAction defaults to true here, the
        /// item counts as current whenever the controller matches, whatever the action.
        /// </summary>
        public static IHtmlContent MenuItem(this IHtmlHelper htmlHelper, string cssClass, string actionName, string controllerName, string displayText = null, string routeName = null, object routeValues = null, object htmlAttributes = null, bool ignoreAction = true, bool visible = true)
        {
            if (!visible) return HtmlString.Empty;

            // The i element is emitted even when no icon class is given, so the text is then
            // preceded by an empty icon and a space.
            var icon = new TagBuilder("i");
            if (!String.IsNullOrWhiteSpace(cssClass))
                icon.AddCssClass("nav-icon " + cssClass);

            var p = new TagBuilder("p");
            // With no display text the controller name is shown instead; either one is
            // HTML-encoded before it goes into the p element.
            p.InnerHtml.AppendHtml(htmlHelper.Encode(displayText ?? controllerName));            

            var link = new TagBuilder("a");
            link.AddCssClass("nav-link");

            var url = String.Empty;

            // Find the URL for the menu item:
            var urlHelper = htmlHelper.UrlHelper();
            if (!String.IsNullOrWhiteSpace(routeName))
            {
                // A named route takes precedence over the action and controller pair, and both
                // lookups receive the same routeValues. For example, a route URL of
                // /docs/intro?page=2 is cut to /docs/intro by the stripping below.
                url = urlHelper.RouteUrl(new UrlRouteContext() { RouteName = routeName, Values = routeValues });

                // Strip any query string from the route URL:
                if (url != null && url.Contains('?'))
                    url = url.Substring(0, url.IndexOf('?'));
            }

            // This also covers a named route that could not be resolved, where RouteUrl returns
            // null or an empty string.
            if (String.IsNullOrWhiteSpace(url))
                url = urlHelper.Action(actionName, controllerName, routeValues);

            link.Attributes.Add("href", url);
            link.InnerHtml.AppendHtml(icon).Append(" ").AppendHtml(p);

            var listItem = new TagBuilder("li");
            listItem.AddCssClass("nav-item");
            listItem.InnerHtml.AppendHtml(link);
            // The caller's attributes go on the li, not on the a. A dictionary that is passed in
            // is used as the same instance.
            var attrsDict = htmlHelper.ObjectToHtmlAttributes(htmlAttributes);
            if (IsCurrentAction(htmlHelper, actionName, controllerName, ignoreAction))
            {
                // A current item's link gets the active class. If the attributes carry a class,
                // that value is copied onto the link too, so class "open" gives the link "nav-link
                // open active".
                link.AddCssClass(attrsDict.TryGetValue("class", out object @class) ? @class?.ToString() + " active" : "active");
                // MergeAttributes without the replace flag keeps existing keys, so a caller's
                // class never displaces nav-item on the li. Other keys, such as an id, are added.
                listItem.MergeAttributes(attrsDict);
            }
            else
                listItem.MergeAttributes(attrsDict);

            return listItem;
        }
        #endregion

        #region Form
        /// <summary>
        /// Turns the lambda into a ModelExpression against the current ViewData and delegates to
        /// the ModelExpression overload below. The cast gives null when the view data is not typed
        /// for TModel.
        /// </summary>
        public static IHtmlContent ErrorClassFor<TModel, TProperty>(
            this IHtmlHelper<TModel> htmlHelper,
            Expression<Func<TModel, TProperty>> expression,
            string errorClass = "is-invalid")
        {            
            var provider = htmlHelper.ModelExpressionProvider();
            var viewData = htmlHelper.ViewContext.ViewData as ViewDataDictionary<TModel>;
            var modelExpression = provider.CreateModelExpression(viewData, expression);

            return ErrorClassFor(htmlHelper, modelExpression, errorClass);
        }

        public static IHtmlContent ErrorClassFor(
            this IHtmlHelper htmlHelper,
            ModelExpression expression,
            string errorClass = "is-invalid")
        {
            // Prefixes the expression name with the current template prefix. Inside an editor
            // template for Address, a property City is therefore looked up as "Address.City", the
            // same key model binding writes errors under.
            var fullBindingName = htmlHelper.ViewContext.ViewData.TemplateInfo.GetFullHtmlFieldName(expression.Name);
            // A field with no ModelState entry yields null, and null > 0 is false, so such fields
            // count as valid.
            var hasError = htmlHelper.ViewData.ModelState[fullBindingName]?.Errors.Count > 0;
            return hasError ? new HtmlString(errorClass) : HtmlString.Empty;
        }

        /// <summary>
        /// Typed entry point: builds ModelExpressions for the property and for the optional entity
        /// lambda, converts htmlAttributes to a dictionary, and passes everything on unchanged.
        /// </summary>
        public static IHtmlContent FormGroupFor<TModel, TProperty>(
            this IHtmlHelper<TModel> htmlHelper,
            Expression<Func<TModel, TProperty>> expr,
            MultiSelectList selectList = null,
            Expression<Func<TModel, IEntity>> entityExpr = null,
            object htmlAttributes = null,
            string groupCssClass = null,
            bool inRow = true,
            int labelSize = 2,
            int editorSize = 10,
            bool plainText = false,
            IHtmlContent content = null)
        {
            var provider = htmlHelper.ModelExpressionProvider();
            var viewData = htmlHelper.ViewContext.ViewData as ViewDataDictionary<TModel>;

            var expression = provider.CreateModelExpression(viewData, expr);
            var entity = entityExpr != null
                ? provider.CreateModelExpression<TModel, IEntity>(viewData, entityExpr)
                : null;

            var attrsDict = htmlHelper.ObjectToHtmlAttributes(htmlAttributes);

            return htmlHelper.FormGroupFor(
                expression,
                selectList,
                entity,
                attrsDict,
                groupCssClass,
                inRow,
                labelSize,
                editorSize,
                plainText,
                content);

        }

        /// <summary>
        /// Composes a form-group div. An editorSize above zero turns on grid classes,
        /// col-sm-editorSize on the editor column and col-sm-labelSize on the label. With
        /// editorSize 0, neither grid class nor row is added.
        /// </summary>
        public static IHtmlContent FormGroupFor(
            this IHtmlHelper htmlHelper,
            ModelExpression expr,
            MultiSelectList selectList = null,
            ModelExpression entityExpr = null,
            IDictionary<string, object> attrs = null,
            string groupCssClass = null,
            bool inRow = true,
            int labelSize = 2,
            int editorSize = 10,
            bool plainText = false,
            IHtmlContent content = null)
        {

            var useGridLayout = editorSize > 0;
            // Only a plain bool counts as a checkbox; a bool? goes through the editor path.
            var isCheckBox = expr.ModelExplorer.ModelType == typeof(bool);
            var hasEntity = entityExpr != null;

            // Attributes:
            if (attrs == null)
                attrs = new Dictionary<string, object>();

            if (!isCheckBox)
                AddCssClass(attrs, "form-control");

            // When the field is valid, ErrorClassFor returns empty content whose string is empty,
            // so no class is added.
            var errorClass = htmlHelper.ErrorClassFor(expr)?.ToString();
            if (!String.IsNullOrEmpty(errorClass))
                AddCssClass(attrs, errorClass);

            // check key and read-only attributes:
            var metadata = expr.Metadata;
            // Reflection on the container type finds the CLR property behind the metadata.
            // Expressions without a property name yield null, and such fields are never disabled.
            var property = !String.IsNullOrEmpty(metadata.PropertyName)
                ? metadata.ContainerType?.GetProperty(metadata.PropertyName)
                : null;

            // A property with KeyAttribute is always disabled. Any other property is disabled only
            // when its ReadOnlyAttribute reports IsReadOnly. For example, [Key] int Id is
            // disabled, while [ReadOnly(false)] string Name is not.
            var disabled = property is null || !property.GetCustomAttributes(typeof(KeyAttribute), true).Any()
                ? property?.GetCustomAttributes(typeof(ReadOnlyAttribute), true).OfType<ReadOnlyAttribute>().FirstOrDefault()?.IsReadOnly == true
                : true;

            // Browsers do not submit disabled inputs, which is why a hidden field with the same
            // name is added further down for these fields.
            if (disabled) attrs["disabled"] = "disabled";

            var column = new TagBuilder("div");
            if (useGridLayout)
                column.AddCssClass($"col-sm-{editorSize}");

            // Label:
            var labelAttributes = isCheckBox 
                ? new { @class = "form-check-label" }
                : useGridLayout ? new { @class = $"col-sm-{labelSize} col-form-label" } : null;

            // With an entity expression, the label's for attribute is the entity's generated id
            // followed by _LocalizedTokens_0__Text; an entity id of Title gives
            // Title_LocalizedTokens_0__Text. The caption is the property's display name, or its
            // name when there is none.
            var label = !hasEntity
                ? htmlHelper.Label(expr.Name, null, labelAttributes)
                : htmlHelper.Label(
                    $"{htmlHelper.Id(entityExpr.Name)}_LocalizedTokens_0__Text",
                    metadata.DisplayName ?? metadata.Name, labelAttributes);

            // Exactly one body is chosen, in this order: plain text, checkbox, editor for the
            // entity, default editor when no list is given, drop-down for a SelectList, and list
            // box for any other MultiSelectList.
            if (plainText)
            {
                var inputPlaceholder = new TagBuilder("p");
                inputPlaceholder.AddCssClass("form-control-plaintext");
                // Plain-text mode shows the given content, or else the display template, in a
                // read-only paragraph; no validation message is added in this mode.
                inputPlaceholder.InnerHtml.AppendHtml(content ?? htmlHelper.Display(expr.Name));
                column.InnerHtml.AppendHtml(inputPlaceholder);
            }
            // Editor:
            else if (isCheckBox)
            {
                // The checkbox column is shifted right by the label width so the box lines up with
                // editors in other rows. The label is placed after the box inside the column, not
                // in front of it.
                if (labelSize > 0)
                    column.AddCssClass($"offset-sm-{labelSize}");
                column.InnerHtml
                    .AppendHtml(htmlHelper.CheckBox(expr.Name, attrs))
                    .AppendHtml("&nbsp;")
                    .AppendHtml(label);
            }
            else if (hasEntity)
                column.InnerHtml
                    .AppendHtml(htmlHelper.Editor(entityExpr.Name, new { htmlAttributes = attrs }));
            else if (selectList == null)
                column.InnerHtml
                    .AppendHtml(htmlHelper.Editor(expr.Name, new { htmlAttributes = attrs }));
            else if (selectList is SelectList)
                column.InnerHtml
                    .AppendHtml(htmlHelper.DropDownList(expr.Name, selectList, attrs));
            else
                column.InnerHtml
                    .AppendHtml(htmlHelper.ListBox(expr.Name, selectList, attrs));

            // Disabled fields are not posted, and an entity-backed field's editor is bound to the
            // entity rather than to expr. In both cases a hidden input carries the property's own
            // value.
            if (disabled || hasEntity)
                column.InnerHtml
                    .AppendHtml(htmlHelper.Hidden(expr.Name));

            // Validation:
            if (!plainText)
                column.InnerHtml
                    .AppendHtml(htmlHelper.ValidationMessage(expr.Name, isCheckBox ? new { @class = "d-block" } : null));


            // Group:
            var container = new TagBuilder("div");
            // The validation message above gets d-block for checkboxes so that it shows on its own
            // line below the box.
            container.AddCssClass("form-group");

            if (useGridLayout)
                container.AddCssClass("row");

            if (!String.IsNullOrEmpty(groupCssClass))
                container.AddCssClass(groupCssClass);

            // For checkboxes the label already sits inside the column, so it is added here only
            // for other inputs, in front of the column.
            if (!isCheckBox)
                container.InnerHtml
                    .AppendHtml(label);

            container.InnerHtml.AppendHtml(column);

            // With inRow false, only the label and column are returned without the form-group
            // wrapper, so a caller can place them inside its own container.
            return inRow ? container : container.InnerHtml;
        }

        /// <summary>
        /// Appends the class after any existing value, separated by a space, without checking for
        /// duplicates. For example, "form-control" followed by "is-invalid" gives "form-control
        /// is-invalid".
        /// </summary>
        private static void AddCssClass(IDictionary<string, object> attrs, string @class)
        {
            if (attrs.ContainsKey("class"))
                attrs["class"] = attrs["class"]?.ToString() + " " + @class;
            else
                attrs.Add("class", @class);
        }
        #endregion

        #region TagBuilder
        public static MvcTag BeginTag(this IHtmlHelper htmlHelper, string tagName, object htmlAttributes)
        {
            return htmlHelper.BeginTag(tagName, htmlHelper.ObjectToHtmlAttributes(htmlAttributes));
        }

        public static MvcTag BeginTag(this IHtmlHelper htmlHelper, string tagName, IDictionary<string, object> htmlAttributes)
        {
            // Writes only the opening tag, immediately, to the view's output writer, so content
            // the view writes after the call lands inside it. The MvcTag receives the view context
            // and the tag name.
            var tag = new TagBuilder(tagName) { TagRenderMode = TagRenderMode.StartTag };
            tag.MergeAttributes(htmlAttributes);
            tag.WriteTo(htmlHelper.ViewContext.Writer, HtmlEncoder.Default);
            return new MvcTag(htmlHelper.ViewContext, tagName);
        }
        #endregion

        #region ActionLink
        public static MvcTag BeginActionLink(
            this IHtmlHelper htmlHelper,
            string actionName,
            string controllerName,
            object routeValues = null,
            object htmlAttributes = null)
        {
            var urlHelper = htmlHelper.UrlHelper();

            var url = urlHelper.Action(actionName, controllerName, routeValues);

            var attrsDict = htmlHelper.ObjectToHtmlAttributes(htmlAttributes);

            // Add rejects an existing href key on the dictionary types used here. With a
            // dictionary passed in, the caller's own dictionary gains the href.
            attrsDict.Add("href", url);

            return htmlHelper.BeginTag("a", attrsDict);
        }
        #endregion

        #region MenuLink
        /// <summary>
        /// Compares the route values "action" and "controller" case-insensitively, so route
        /// Home/Index matches ("index", "HOME"). With ignoreAction true, actionName is never read.
        /// A missing route value compares unequal, and a null controllerName throws.
        /// </summary>
        public static bool IsCurrentAction(this IHtmlHelper htmlHelper, string actionName, string controllerName, bool ignoreAction = false)
        {
            var currentAction = htmlHelper.ViewContext.RouteData.Values["action"] as string;
            var currentController = htmlHelper.ViewContext.RouteData.Values["controller"] as string;

            return
                (ignoreAction || actionName.Equals(currentAction, StringComparison.InvariantCultureIgnoreCase))
                && controllerName.Equals(currentController, StringComparison.InvariantCultureIgnoreCase);
        }

        public static IHtmlContent MenuLink(
            this IHtmlHelper htmlHelper,
            string linkText,
            string actionName,
            string controllerName,
            bool ignoreAction = false,
            object routeValues = null)
        {
            // The current route's link gets the class "selected"; every other link is rendered
            // without extra attributes.
            if (htmlHelper.IsCurrentAction(actionName, controllerName, ignoreAction))
                return htmlHelper.ActionLink(linkText, actionName, controllerName, routeValues: routeValues, htmlAttributes: new { @class = "selected" });
            else
                return htmlHelper.ActionLink(linkText, actionName, controllerName, routeValues: routeValues);
        }
        /// <summary>
        /// Block form of MenuLink: it writes an opening a tag through BeginActionLink, and the view
        /// supplies the link content.
        /// </summary>
        public static MvcTag BeginMenuLink(
            this IHtmlHelper htmlHelper,
            string actionName,
            string controllerName,
            bool ignoreAction = false,
            object routeValues = null)
        {
            // If the current action equals the action specified in the method arguments, apply a "selected" class to the underlying <a> tag:
            if (htmlHelper.IsCurrentAction(actionName, controllerName, ignoreAction))
                return htmlHelper.BeginActionLink(actionName, controllerName, routeValues, new { @class = "selected" });
            else
                return htmlHelper.BeginActionLink(actionName, controllerName, routeValues, null);
        }
        #endregion

        #region SelectList
        /// <summary>
        /// Lists every member of value's enum type, not only value itself; calling it on any member
        /// of an enum yields all of its members. The optional filter receives the full sequence and
        /// may drop or reorder items. Each option's value comes from GetEnumName, and its text is
        /// the member.
        /// </summary>
        public static SelectList ToSelectList<T>(this T value, string optionalLabel = null, string optionalValue = null, Func<IEnumerable<T>, IEnumerable<T>> expr = null) where T : Enum
        {
            var items = Enum.GetValues(value.GetType()).OfType<T>();

            if (expr != null)
                items = expr(items);

            SelectList selectList = new SelectList(
                items.Select(x => new { Value = x.GetEnumName(), Text = x }), "Value", "Text");

            if (String.IsNullOrEmpty(optionalLabel))
                return selectList;

            // Adding a leading option needs a rebuild. The items are expanded to SelectListItems,
            // the label item is inserted at index 0, and a new SelectList is made from their Value
            // and Text properties.
            var list = selectList.ToList();
            list.Insert(0, new SelectListItem() { Text = optionalLabel, Value = optionalValue });
            return new SelectList(list, "Value", "Text");
        }
        /// <summary>
        /// Reads each item's valueField and textField properties, Id and Name by default. A
        /// non-empty optionalLabel inserts a first option with optionalValue, the same way as the
        /// enum overload.
        /// </summary>
        public static SelectList ToSelectList<T>(this IEnumerable<T> items, string textField = "Name", string valueField = "Id", string optionalLabel = null, string optionalValue = null)
        {
            var selectList = new SelectList(items, valueField, textField);
            if (String.IsNullOrEmpty(optionalLabel))
                return selectList;

            var list = selectList.ToList();
            list.Insert(0, new SelectListItem() { Text = optionalLabel, Value = optionalValue });
            return new SelectList(list, "Value", "Text");
        }
        #endregion

        #region Attributes
        public static IDictionary<string, object> ObjectToHtmlAttributes(this IHtmlHelper htmlHelper, object htmlAttributes)
        {
            // A dictionary passed in is returned as the same instance, so callers that add keys
            // change it. Any other object is converted property by property, with underscores in
            // names becoming hyphens, so data_id becomes data-id.
            if (!(htmlAttributes is IDictionary<string, object> attrsDict))
            {
                attrsDict = HtmlHelper.AnonymousObjectToHtmlAttributes(htmlAttributes);
            }

            return attrsDict;
        }
        #endregion

        #region UrlHelper
        public static IUrlHelper UrlHelper(this IHtmlHelper htmlHelper)
        {
            // The factory is resolved from the request's services on each call, so this needs a
            // live HttpContext.
            var urlHelperFactory = htmlHelper.ViewContext.HttpContext.RequestServices.GetRequiredService<IUrlHelperFactory>();
            return urlHelperFactory.GetUrlHelper(htmlHelper.ViewContext);
        }
        #endregion

        #region Extensions
        public static IHtmlContent Min(this IHtmlHelper htmlHelper)
        {
            var env = htmlHelper.ViewContext.HttpContext.RequestServices.GetRequiredService<IWebHostEnvironment>();
            return env.IsDevelopment() ? HtmlString.Empty : new HtmlString(".min");
        }
        #endregion

        #region Picture
        /// <summary>
        /// Returns an img, or a picture element when there is more than one URL, optionally
        /// followed by a meta tag for the image. The list starts with defaultImageUrl when given,
        /// followed by whatever ImageTemplates returns for imageUrl in AVIF, original and WebP
        /// types. A null imageSize is passed as 0, and with neither URL set the result is empty.
        /// </summary>
        public static IHtmlContent Picture(
            this IHtmlHelper htmlHelper,
            string imageUrl,
            object htmlAttributes = null,
            string defaultImageUrl = null,
            int? imageSize = null,
            bool withMeta = false)
        {
            var imageUrls = new List<string>();
            if (!String.IsNullOrWhiteSpace(defaultImageUrl)) imageUrls.Add(defaultImageUrl);
            if (!String.IsNullOrWhiteSpace(imageUrl)) imageUrls.AddRange(imageUrl.ImageTemplates(new[] { imageSize.GetValueOrDefault() }, ImageTypes.AVIF, ImageTypes.Original, ImageTypes.WebP));
            if (!imageUrls.Any()) return HtmlString.Empty;

            var builder = new HtmlContentBuilder();

            var img = new TagBuilder("img") { TagRenderMode = TagRenderMode.SelfClosing };
            img.Attributes.Add("src", imageUrls.FirstOrDefault());
            // With several URLs, the img gets an onerror handler that removes the first child of
            // its parent whenever that parent has more than one child.
            if (imageUrls.Count > 1) img.Attributes.Add("onerror", "if (this.parentNode.children.length > 1) this.parentNode.removeChild(this.parentNode.children[0]);");            

            var attrs = htmlHelper.ObjectToHtmlAttributes(htmlAttributes);
            // Caller attributes are merged after src and onerror. Because MergeAttributes does not
            // replace existing keys, they cannot override either attribute.
            img.MergeAttributes(attrs);

            AppendPicture(builder, img, imageUrls);

            if (withMeta)
            {
                var meta = new TagBuilder("meta") { TagRenderMode = TagRenderMode.SelfClosing };
                var url = !String.IsNullOrWhiteSpace(defaultImageUrl) && !String.IsNullOrWhiteSpace(imageUrl) && imageUrls.Count > 1 ? imageUrls[1] : imageUrls[0];
                var host = $"{htmlHelper.ViewContext.HttpContext.Request.Scheme}://{htmlHelper.ViewContext.HttpContext.Request.Host}";
                meta.MergeAttribute("itemprop", "image");
                meta.MergeAttribute("content", host + url);
                builder.AppendHtml(meta);
            }
            return builder;
        }

        /// <summary>
        /// A single URL becomes a bare img. Otherwise urls[1] onward each become a source, in list
        /// order, with a type from IImageService.MimeType, followed by the img that holds urls[0].
        /// Browsers use the first source they support, so list order matters.
        /// </summary>
        private static void AppendPicture(HtmlContentBuilder builder, TagBuilder img, List<string> urls)
        {                    
            if (urls.Count == 1)
                builder.AppendHtml(img);
            else
            {
                var picture = new TagBuilder("picture");

                for (int i = 1; i < urls.Count; i++)
                {
                    var source = new TagBuilder("source") { TagRenderMode = TagRenderMode.SelfClosing };
                    var url = urls[i];
                    source.Attributes.Add("srcset", url);
                    source.Attributes.Add("type", IImageService.MimeType(url));
                    picture.InnerHtml.AppendHtml(source);
                }
                picture.InnerHtml.AppendHtml(img);
                builder.AppendHtml(picture);
            }
        }
        #endregion

        #region HttpContext
        public static IPAddress ClientIpAddress(this HttpContext context)
        {
            // Takes the first present header of CF-Connecting-IP and X-Forwarded-For, splits it on
            // commas and semicolons, and parses the first entry; "a, b" parses "a". If the first
            // header is present but does not parse, X-Forwarded-For is not tried, and the
            // connection's remote address is used instead.
            return IPAddress.TryParse((context.Request.Headers["CF-Connecting-IP"].FirstOrDefault() ?? context.Request.Headers["X-Forwarded-For"].FirstOrDefault())?
                                                             .Split(new[] { ',', ';' }).FirstOrDefault(), out var ipAddress) 
                ? ipAddress
                : context.Connection.RemoteIpAddress;
        }
        #endregion

        #region TagBuilder
        /// <summary>
        /// Serializes the complete tag with the given encoder and returns it as a string.
        /// </summary>
        public static string RawHtml(this TagBuilder tagBuilder, HtmlEncoder encoder)
        {
            var content = string.Empty;
            using (var writer = new StringWriter())
            {
                tagBuilder.WriteTo(writer, encoder);
                content = writer.ToString();
            }

            return content;
        }
        #endregion

        #region ModelExpressionProvider
        public static ModelExpressionProvider ModelExpressionProvider(this IHtmlHelper htmlHelper)
        {
            // Resolved from the request's services on each call, like UrlHelper above.
            return htmlHelper.ViewContext.HttpContext.RequestServices.GetRequiredService<ModelExpressionProvider>();
        }
        #endregion

        #region DisplayFor
        /// <summary>
        /// The four public overloads fix the value type to DateTime, DateTime?, DateTimeOffset or
        /// DateTimeOffset? and forward to the private generic method. The extra bool sets them
        /// apart from the built-in DisplayFor.
        /// </summary>
        public static IHtmlContent DisplayFor<TModel>(
                    this IHtmlHelper<TModel> htmlHelper,
                    Expression<Func<TModel, DateTime>> expression,
                    bool toLocalTime)
        {
            return htmlHelper.DisplayFor<TModel, DateTime>(expression, toLocalTime);
        }

        public static IHtmlContent DisplayFor<TModel>(
                    this IHtmlHelper<TModel> htmlHelper,
                    Expression<Func<TModel, DateTime?>> expression,
                    bool toLocalTime)
        {
            return htmlHelper.DisplayFor<TModel, DateTime?>(expression, toLocalTime);
        }

        public static IHtmlContent DisplayFor<TModel>(
                    this IHtmlHelper<TModel> htmlHelper,
                    Expression<Func<TModel, DateTimeOffset>> expression,
                    bool toLocalTime)
        {
            return htmlHelper.DisplayFor<TModel, DateTimeOffset>(expression, toLocalTime);
        }

        public static IHtmlContent DisplayFor<TModel>(
                    this IHtmlHelper<TModel> htmlHelper,
                    Expression<Func<TModel, DateTimeOffset?>> expression,
                    bool toLocalTime)
        {
            return htmlHelper.DisplayFor<TModel, DateTimeOffset?>(expression, toLocalTime);
        }

        /// <summary>
        /// Formats with the metadata's DisplayFormatString, such as "{0:yyyy-MM-dd}", through
        /// String.Format in the current culture, and falls back to ToString otherwise. A non-null
        /// nullable boxes to its underlying type and matches the same branch; null gives empty
        /// content. The text is written with Raw, so it is not encoded.
        /// </summary>
        private static IHtmlContent DisplayFor<TModel, TValue>(
            this IHtmlHelper<TModel> htmlHelper,
            Expression<Func<TModel, TValue>> expression,
            bool toLocalTime)
        {
            var expr = htmlHelper.ModelExpressionProvider().CreateModelExpression(htmlHelper.ViewData, expression);
            var format = expr.Metadata.DisplayFormatString;

            if (expr.Model is DateTime date)
            {
                // DateTime.ToLocalTime treats a value whose Kind is Unspecified as UTC.
                if (toLocalTime)
                    date = date.ToLocalTime();
                return htmlHelper.Raw(!String.IsNullOrEmpty(format) ? String.Format(format, date) : date.ToString());
            }

            if (expr.Model is DateTimeOffset dateTimeOffset)
            {
                if (toLocalTime)
                    dateTimeOffset = dateTimeOffset.ToLocalTime();
                return htmlHelper.Raw(!String.IsNullOrEmpty(format) ? String.Format(format, dateTimeOffset) : dateTimeOffset.ToString());
            }

            return HtmlString.Empty;
        }

        public static IHtmlContent DisplayFlagsFor<TModel, TEnum>(
                this IHtmlHelper<TModel> htmlHelper,
                Expression<Func<TModel, TEnum>> expression,
                string format = ", ") where TEnum : Enum
        {
            var expr = htmlHelper.ModelExpressionProvider().CreateModelExpression(htmlHelper.ViewData, expression);
            // A null model gives empty content. Otherwise the result of GetFlagsName, called with
            // format, is written unencoded through Raw.
            if (expr.Model is not Enum value) return HtmlString.Empty;

            return htmlHelper.Raw(value.GetFlagsName(format));
        }

        #endregion

        #region Dictionary<string, object> routeValues
        public static T GetValue<T>(this IDictionary<string, object> dict, string key, T defValue)
        {                        
            // Returns defValue when the key is missing or the stored value is not a T. For
            // example, a stored int 5 requested as long returns defValue, because a boxed int is
            // not a long.
            return dict.TryGetValue(key, out object value) && value is T valueT ? valueT : defValue;
        }
        #endregion

        #region TableHeader
        /// <summary>
        /// Renders a sort link to the current action and controller, with routeValues plus sort
        /// (the lowercased column) and asc. Without sort parameters or a column, it returns just
        /// the encoded text.
        /// </summary>
        public static IHtmlContent OrderedTableHeader(
            this IHtmlHelper htmlHelper,
            ISortParams param,
            string column,
            string displayText = null,
            object routeValues = null)
        {
            if (param is null || string.IsNullOrEmpty(column))
                return new HtmlString(htmlHelper.Encode(displayText ?? column ?? string.Empty));

            // Both this initializer and the later Add calls throw if routeValues already contains
            // a sort or an asc key.
            var routes = new RouteValueDictionary(routeValues) {
                    { "sort", column.ToLower() }
                };

            var icon = new TagBuilder("span");
            // A column other than the current sort gets a neutral icon and links to ascending. The
            // current column with Asc true links to asc=false, and with Asc false or null links to
            // asc=true. For example, Sort "Name" with Asc true gives the Name header a link with
            // asc=false.
            if (!string.Equals(param.Sort, column, StringComparison.InvariantCultureIgnoreCase))
            {
                icon.AddCssClass("fa fa-exchange-alt fa-rotate-90");
                routes.Add("asc", "true");
            }
            else if (param.Asc.GetValueOrDefault())
            {
                icon.AddCssClass("fa fa-sort-alpha-down");
                routes.Add("asc", "false");
            }
            else
            {
                icon.AddCssClass("fa fa-sort-alpha-down-alt");
                routes.Add("asc", "true");
            }

            icon.Attributes.Add("aria-hidden", "true");            

            var action = htmlHelper.ViewContext.RouteData.Values["action"] as string;
            var controller = htmlHelper.ViewContext.RouteData.Values["controller"] as string;
            var href = htmlHelper.UrlHelper().Action(action, controller, routes);

            var link = new TagBuilder("a");
            link.AddCssClass("text-nowrap");
            link.Attributes.Add("href", href);
            // The text is encoded; only the &nbsp; separator is raw HTML.
            link.InnerHtml.AppendHtml(icon).AppendHtml("&nbsp;" + htmlHelper.Encode(String.IsNullOrWhiteSpace(displayText) ? column : displayText));
            return link;            
        }
        #endregion


        #region PagedListPager
        /// <summary>
        /// generatePageUrl maps a page number to the href of its link.
        /// </summary>
        public static HtmlString PagedListPager(this IHtmlHelper htmlHelper, IPagerParams param, Func<int, string> generatePageUrl)
        {
            return new PagerRenderer(param, generatePageUrl).Render();
        }

        /// <summary>
        /// Internal class for rendering paging.
        /// </summary>
        private class PagerRenderer
        {
            private readonly IPagerParams _param;
            private readonly PagerOptions _options;
            private readonly Func<int, string> _generatePageUrl;

            public PagerRenderer(IPagerParams param, Func<int, string> generatePageUrl)
            {
                _param = param;
                // Pager options are taken from the parameters, or defaulted with a new
                // PagerOptions when they carry none.
                _options = param.PagerOptions ?? new PagerOptions();
                _generatePageUrl = generatePageUrl;
            }

            public HtmlString Render()
            {
                // With one page or fewer the pager renders nothing.
                if (_param.PagesCount <= 1)
                {
                    return HtmlString.Empty;
                }
                
                var liTagBuilders = new List<TagBuilder>();

                var pageIndex = 1;
                int pageCount = _param.PagesCount;
                var lastPageToDisplay = pageCount;

                // Without a window limit, all pages are listed, starting at 1 and ending at
                // PagesCount. The window only applies when there are more pages than the limit.
                if (_options.MaximumPageNumbersToDisplay != null && _param.PagesCount > _options.MaximumPageNumbersToDisplay)
                {
                    var maximumPageNumbersToDisplay = (int)_options.MaximumPageNumbersToDisplay;

                    // Centers the window on the current page. With 20 pages, a window of 5 and
                    // page 10, it starts at 8 and shows 8 to 12. Page 1 gives 1-2 = -1, clamped to
                    // 1, so 1 to 5. For page 19, 17+4 = 21 exceeds 20, so the start moves to 16
                    // and shows 16 to 20, while lastPageToDisplay stays 21.
                    pageIndex = (_param.Page ?? 1) - (maximumPageNumbersToDisplay / 2);
                    if (pageIndex < 1)
                    {
                        pageIndex = 1;
                    }
                    pageCount = maximumPageNumbersToDisplay;

                    lastPageToDisplay = pageIndex + pageCount - 1;
                    if (lastPageToDisplay > _param.PagesCount)
                    {
                        pageIndex = (_param.PagesCount - maximumPageNumbersToDisplay) + 1;
                    }
                }

                // The first-page link appears only when the window does not start at page 1, so
                // never without a limit.
                if (_options.DisplayLinkToFirstPage && pageIndex > 1)
                    liTagBuilders.Add(First());

                // A null Page compares false here, so no previous link is shown for it.
                if (_options.DisplayLinkToPreviousPage && _param.Page > 1)
                    liTagBuilders.Add(Previous());

                if (_options.DisplayLinkToIndividualPages)
                {
                    // Show nearby pages:
                    if (pageIndex > 1)
                        liTagBuilders.Add(Ellipses());

                    // Enumerable.Range takes a start and a count, so this yields pageCount
                    // consecutive numbers beginning at pageIndex.
                    foreach (var i in Enumerable.Range(pageIndex, pageCount))
                        liTagBuilders.Add(Page(i));

                    // A trailing ellipsis marks pages beyond the window's end.
                    if (pageIndex + pageCount - 1 < _param.PagesCount)
                        liTagBuilders.Add(Ellipses());
                }

                if (_options.DisplayLinkToNextPage && _param.Page < _param.PagesCount)
                    liTagBuilders.Add(Next());

                // Uses lastPageToDisplay as computed before the start was moved. In the page 19
                // example, 21 < 20 fails, so there is no last link; without a limit it equals
                // PagesCount, and the link never appears.
                if (_options.DisplayLinkToLastPage && lastPageToDisplay < _param.PagesCount)
                    liTagBuilders.Add(Last());

                if (liTagBuilders.Any())
                {
                    foreach (var listItem in liTagBuilders)
                    {
                        // Every li, including ellipses and disabled items, gets each configured
                        // LiElementClasses entry.
                        foreach (var className in _options.LiElementClasses ?? Array.Empty<string>())
                        {
                            listItem.AddCssClass(className);
                        }
                    }
                }

                // Items are rendered to strings and appended as raw HTML, so entities such as
                // &#8230; are not encoded again. Page numbers set through SetInnerText are
                // encoded.
                var ulInnerHtml = liTagBuilders.Aggregate(
                    new StringBuilder(),
                    (sb, listItem) => sb.Append(TagBuilderToString(listItem)),
                    sb => sb.ToString());

                // The ul.pagination holds the raw item HTML and is itself serialized into
                // div.pagination-container. The result is returned as an HtmlString so that it is
                // not encoded again.
                var ulTag = new TagBuilder("ul");
                AppendHtml(ulTag, ulInnerHtml);
                ulTag.AddCssClass("pagination");

                var divContainer = new TagBuilder("div");
                divContainer.AddCssClass("pagination-container");
                AppendHtml(divContainer, TagBuilderToString(ulTag));

                return new HtmlString(TagBuilderToString(divContainer));
            }

            private static void SetInnerText(TagBuilder tagBuilder, string innerText)
            {
                // SetContent stores the text as encoded content, unlike AppendHtml below, which
                // stores raw HTML.
                tagBuilder.InnerHtml.SetContent(innerText);
            }

            private static void AppendHtml(TagBuilder tagBuilder, string innerHtml)
            {
                tagBuilder.InnerHtml.AppendHtml(innerHtml);
            }
            
            private static string TagBuilderToString(TagBuilder tagBuilder)
            {
                // Uses the default HtmlEncoder for attribute values and for encoded content.
                var writer = new StringWriter();
                tagBuilder.WriteTo(writer, HtmlEncoder.Default);
                return writer.ToString();
            }

            private static TagBuilder WrapInListItem(TagBuilder inner, params string[] classes)
            {
                // The inner element is serialized and stored as raw HTML inside the new li, which
                // gets each of the given classes.
                var li = new TagBuilder("li");
                foreach (var c in classes)
                {
                    li.AddCssClass(c);
                }
                AppendHtml(li, TagBuilderToString(inner));
                return li;
            }

            private TagBuilder First()
            {
                var a = new TagBuilder("a");
                // "<<" is appended as raw HTML, so it is written out as it stands, without
                // encoding.
                AppendHtml(a, "<<");
                foreach (var c in _options.PageClasses ?? Array.Empty<string>())
                {
                    a.AddCssClass(c);
                }
                // Page 0 renders a disabled item without an href. Any other value, null included,
                // links to page 1.
                switch (_param.Page)
                {
                    case 0:
                        return WrapInListItem(a, "PagedList-skipToFirst", "disabled");
                    default:
                        a.Attributes["href"] = _generatePageUrl(1);
                        return WrapInListItem(a, "PagedList-skipToFirst");
                }
            }

            private TagBuilder Previous()
            {
                // A null Page is treated as page 1, giving 0; page 5 gives 4.
                var pageNumber = (_param.Page ?? 1) - 1;

                var a = new TagBuilder("a");
                AppendHtml(a, "<");
                a.Attributes["rel"] = "prev";
                foreach (var c in _options.PageClasses ?? Array.Empty<string>())
                {
                    a.AddCssClass(c);
                }
                switch (_param.Page)
                {
                    case 0:
                        return WrapInListItem(a, "PagedList-skipToPrevious", "disabled");
                    default:
                        a.Attributes["href"] = _generatePageUrl(pageNumber);
                        return WrapInListItem(a, "PagedList-skipToPrevious");
                }
            }

            private TagBuilder Page(int i)
            {
                // The current page is rendered as a span in an li marked active, with no href.
                // Every other number is a link to its page.
                var a = (i == _param.Page) ? new TagBuilder("span") : new TagBuilder("a");
                SetInnerText(a, i.ToString());
                foreach (var c in _options.PageClasses ?? Array.Empty<string>())
                {
                    a.AddCssClass(c);
                }
                switch (i == _param.Page)
                {
                    case true:
                        return WrapInListItem(a, "active");
                    default:
                        a.Attributes["href"] = _generatePageUrl(i);
                        return WrapInListItem(a);
                }
            }

            private TagBuilder Next()
            {
                // A null Page is treated as page 1, giving 2; page 5 gives 6.
                var pageNumber = (_param.Page ?? 1) + 1;

                var a = new TagBuilder("a");
                AppendHtml(a, ">");
                a.Attributes["rel"] = "next";
                foreach (var c in _options.PageClasses ?? Array.Empty<string>())
                {
                    a.AddCssClass(c);
                }
                switch (_param.Page)
                {
                    // When the current page is the last, the item is disabled and gets no href.
                    case var _ when _param.Page == _param.PagesCount:
                        return WrapInListItem(a, "PagedList-skipToNext", "disabled");
                    default:
                        a.Attributes["href"] = _generatePageUrl(pageNumber);
                        return WrapInListItem(a, "PagedList-skipToNext");
                }
            }

            private TagBuilder Last()
            {
                // Always targets the highest page number.
                var pageNumber = _param.PagesCount;

                var a = new TagBuilder("a");
                AppendHtml(a, ">>");
                foreach (var c in _options.PageClasses ?? Array.Empty<string>())
                {
                    a.AddCssClass(c);
                }
                switch (_param.Page)
                {
                    case var _ when _param.Page == _param.PagesCount:
                        return WrapInListItem(a, "PagedList-skipToLast", "disabled");
                    default:
                        a.Attributes["href"] = _generatePageUrl(pageNumber);
                        return WrapInListItem(a, "PagedList-skipToLast");
                }
            }

            /// <summary>
            /// A disabled item without an href. The &amp;#8230; entity is stored as raw HTML so
            /// that the browser shows it as an ellipsis character.
            /// </summary>
            private TagBuilder Ellipses()
            {
                var a = new TagBuilder("a");
                AppendHtml(a, "&#8230;");
                foreach (var c in _options.PageClasses ?? Array.Empty<string>())
                {
                    a.AddCssClass(c);
                }
                return WrapInListItem(a, "PagedList-ellipses", "disabled");
            }
        }
        #endregion
    }
}
