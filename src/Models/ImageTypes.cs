/*
 * Names three image formats: AVIF, the original file, and WebP.
 */
namespace FENVOZO.Models;

public enum ImageTypes
{
    AVIF,
    Original,
    WebP,
}
