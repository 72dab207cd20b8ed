/*
 * Licence state and limits; UserIndex divides the active measure points and screens by
 * MaxMeasurepoints and MaxScreens.
 */
namespace ALNEVIO.JaldaVia.Framework.Infrastructure.License
{
    public interface ILicenseHandler
    {
        bool HasValidRSEnergyLicense { get; }
        RSEnergyLicense RSEnergyLicense { get; }
        int MaxMeasurepoints { get; }
        int MaxScreens { get; }
    }
}
