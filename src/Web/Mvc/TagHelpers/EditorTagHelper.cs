/*
 * Renders <editor For="..."/> as the HTML helper's editor for the bound expression, with an
 * optional template name, in place of the tag.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace FENVOZO.Web.Mvc.TagHelpers
{
    [HtmlTargetElement("editor", TagStructure = TagStructure.WithoutEndTag, Attributes = "For")]
    public class EditorTagHelper : TagHelper
    {
        private readonly IHtmlHelper _htmlHelper;

        public EditorTagHelper(IHtmlHelper htmlHelper)
        {
            _htmlHelper = htmlHelper;
        }

        [ViewContext]
        public ViewContext ViewContext { get; set; } = null!;
        public ModelExpression For { get; set; } = null!;
        public string? Template { get; set; }

        /// <summary>
        /// The injected IHtmlHelper has no view context until Contextualize is called, so that call
        /// must come before Editor.
        /// </summary>
        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            (_htmlHelper as IViewContextAware)?.Contextualize(ViewContext);
            // Suppressing first removes the editor tag but keeps the content set next; in the
            // reverse order the generated markup would be cleared.
            output.SuppressOutput();
            output.Content.SetHtmlContent(_htmlHelper.Editor(For.Name, Template));
        }
    }
}
