/*
 * Declares six empty, internal marker attributes whose AttributeUsage limits each to classes,
 * fields, properties or methods; they hold no data, so any effect depends on code that looks for
 * them.
 */
namespace FENVOZO.Analyzers;

[AttributeUsage(AttributeTargets.Class)]
internal sealed class DiGenerateAttribute : Attribute;

[AttributeUsage(AttributeTargets.Field)]
internal sealed class DiIgnoreAttribute : Attribute;

[AttributeUsage(AttributeTargets.Class)]
internal sealed class ListParamsGenerateAttribute : Attribute;

[AttributeUsage(AttributeTargets.Property)]
internal sealed class ListParamsIgnoreAttribute : Attribute;

[AttributeUsage(AttributeTargets.Method)]
internal sealed class ListParamsUpdateAttribute : Attribute;

[AttributeUsage(AttributeTargets.Method)]
internal sealed class ListParamsSpecAttribute : Attribute;
