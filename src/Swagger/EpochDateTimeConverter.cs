using Newtonsoft.Json.Converters;

namespace FENVOZO.Swagger;

/// <summary>
/// Writes a DateTime as Unix epoch seconds and reads it back.
/// </summary>
public class EpochDateTimeConverter : UnixDateTimeConverter;

/// <summary>
/// Writes a DateTimeOffset as Unix epoch seconds and reads it back.
/// </summary>
public class EpochDateTimeOffsetConverter : UnixDateTimeConverter;
