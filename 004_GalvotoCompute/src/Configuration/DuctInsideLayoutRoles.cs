/*
 * Assigns each content type a duct inside layout role. Five types map one to one, insulation type,
 * insulation thickness and lining thickness share InsulationOrLining, and every other type falls
 * to Other.
 */
namespace Galvoto.Compute.Configuration;

public static class DuctInsideLayoutRoles
{
    public static DuctInsideLayoutRole For(ContentType contentType)
    {
        return contentType switch
        {
            ContentType.Size => DuctInsideLayoutRole.Size,
            ContentType.Elevation => DuctInsideLayoutRole.Elevation,
            ContentType.Length => DuctInsideLayoutRole.Length,
            ContentType.Number => DuctInsideLayoutRole.Number,
            ContentType.InsulationType or ContentType.InsulationThickness or ContentType.LiningThickness => DuctInsideLayoutRole.InsulationOrLining,
            ContentType.SystemAbbreviation => DuctInsideLayoutRole.System,
            _ => DuctInsideLayoutRole.Other,
        };
    }
}
