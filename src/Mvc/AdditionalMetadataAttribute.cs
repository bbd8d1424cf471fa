/*
 * Lets properties carry arbitrary name/value pairs. Each attribute holds one pair, and when MVC
 * builds display metadata the provider copies every such attribute on a property into
 * DisplayMetadata.AdditionalValues, where code can read it by name.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;

namespace FENVOZO.Mvc;

[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
public sealed class AdditionalMetadataAttribute(string name, object value) : Attribute {
    public string Name { get; private set; } = name;
    public object Value { get; private set; } = value;
}

public class AdditionalMetadataProvider : IDisplayMetadataProvider, IMetadataDetailsProvider {
    public void CreateDisplayMetadata(DisplayMetadataProviderContext context) {
        // Type-level metadata has no property attributes, so nothing is copied there.
        if (context.PropertyAttributes == null)
            return;

        foreach (var metadataAttribute in context.PropertyAttributes) {
            if (metadataAttribute is AdditionalMetadataAttribute additionalMetadataAttribute) {
                context.DisplayMetadata.AdditionalValues.Add(additionalMetadataAttribute.Name, additionalMetadataAttribute.Value);
            }
        }
    }
}
