/*
 * Renders <form-group For="..."> through the FormGroupFor helper extension. It passes the bound
 * properties, any extra attributes written on the tag, and the tag's child content. The tag itself
 * is replaced by the helper's output.
 */
using FENVOZO.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using System.Text.Encodings.Web;

namespace FENVOZO.Web.Mvc.TagHelpers
{
    [HtmlTargetElement("form-group", Attributes = "For")]
    public class FormGroupTagHelper : TagHelper
    {
        private readonly IHtmlHelper _htmlHelper;

        public FormGroupTagHelper(IHtmlHelper htmlHelper)
        {
            _htmlHelper = htmlHelper;
            // Defaults are a row layout with label and editor sizes of 2 and 10, which add up to
            // 12.
            InRow = true;
            LabelSize = 2;
            EditorSize = 10;
        }

        [ViewContext]
        public ViewContext ViewContext { get; set; } = null!;
        public ModelExpression For { get; set; } = null!;
        public MultiSelectList Select { get; set; } = null!;
        public ModelExpression Entity { get; set; } = null!;
        public string? GroupClass { get; set; }
        public bool InRow { get; set; }
        public int LabelSize { get; set; }
        public int EditorSize { get; set; }
        public bool Plaintext { get; set; }

        /// <summary>
        /// Contextualize must run before the helper is used, and the child content is read before
        /// rendering so it can be passed along.
        /// </summary>
        public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
        {
            (_htmlHelper as IViewContextAware)?.Contextualize(ViewContext);
            output.SuppressOutput();
            // Attributes bound to properties are not kept in output.Attributes, so this holds only
            // the extra ones written on the tag.
            var attrs = output.Attributes.ToDictionary(x => x.Name, x => x.Value);
            var content = await output.GetChildContentAsync();
            // Whitespace-only child content is passed as null, so the helper receives no content
            // at all.
            output.Content.SetHtmlContent(_htmlHelper.FormGroupFor(For, Select, Entity, attrs, GroupClass, InRow, LabelSize, EditorSize, Plaintext,
                content.IsEmptyOrWhiteSpace ? null : content));
        }
    }
}
