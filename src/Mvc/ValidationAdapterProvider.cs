/*
 * Makes Required, StringLength, Compare and Range attributes take their messages from a resource
 * type, ValidationMessages by default. It writes the resource name onto the attribute itself and
 * leaves explicit ErrorMessage values alone. It then builds the adapter from the framework's
 * default provider. Configure sets the model-binding message for values that fail to convert.
 */
using Microsoft.AspNetCore.Mvc.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.Extensions.Localization;
using System.ComponentModel.DataAnnotations;

namespace FENVOZO.Mvc
{
    public class ValidationAdapterProvider : IValidationAttributeAdapterProvider
    {
        private readonly Type _resourceType;

        public ValidationAdapterProvider(Type resourceType)
        {
            _resourceType = resourceType ?? typeof(Resources.ValidationMessages);
        }

        public ValidationAdapterProvider() : this(null)
        {

        }

        public IAttributeAdapter GetAttributeAdapter(ValidationAttribute attribute, IStringLocalizer stringLocalizer)
        {
            var adapter = new ValidationAttributeAdapterProvider().GetAttributeAdapter(attribute, stringLocalizer);
            // Attributes the default provider has no adapter for are left unchanged and get no
            // adapter here.
            if (adapter == null)
            {
                return null;
            }
            if (attribute is RequiredAttribute)
            {
                SetError(attribute, nameof(Resources.ValidationMessages.Required));
            }
            else if (attribute is StringLengthAttribute stringAttribute)
            {
                // [StringLength(50, MinimumLength = 3)] picks StringLengthMin; with no minimum it
                // picks StringLength.
                SetError(attribute, () => stringAttribute.MinimumLength > 0 ?
                    nameof(Resources.ValidationMessages.StringLengthMin) : nameof(Resources.ValidationMessages.StringLength));
            }
            else if (attribute is CompareAttribute)
            {
                SetError(attribute, nameof(Resources.ValidationMessages.Compare));
            }
            else if (attribute is RangeAttribute)
            {
                SetError(attribute, nameof(Resources.ValidationMessages.Range));
            }
            // Made again after SetError: the Compare adapter copies the attribute's message when it
            // is made.
            return new ValidationAttributeAdapterProvider().GetAttributeAdapter(attribute, stringLocalizer);
        }

        private void SetError(ValidationAttribute attribute, string resource)
        {
            SetError(attribute, () => resource);
        }
        private void SetError(ValidationAttribute attribute, Func<string> resourceFunc)
        {
            // An explicit message wins. Only resource properties are set, so ErrorMessage stays
            // empty, and later calls on the same attribute set the same values again.
            if (!string.IsNullOrEmpty(attribute.ErrorMessage))
            {
                return;
            }
            attribute.ErrorMessageResourceType = _resourceType;
            attribute.ErrorMessageResourceName = resourceFunc.Invoke();
        }

        public static void Configure(DefaultModelBindingMessageProvider provider, string? attemptedValueIsInvalid = null)
        {
            // A fixed message, when given, replaces the resource format. The format receives the
            // attempted value first and the field name second.
            provider.SetAttemptedValueIsInvalidAccessor((x, y) => attemptedValueIsInvalid ??
                string.Format(Resources.ValidationMessages.AttemptedValueIsInvalid, x, y));
        }
    }
}
