/*
 * Carries an API key; Host reports no valid licence and returns null for it.
 */
namespace ALNEVIO.JaldaVia.Framework.Infrastructure.License
{
    public class RSEnergyLicense
    {
        public string APIKey { get; set; }
    }
}
