/*
 * Bundles the model, the installation and the licence limits that UserIndex reads through its
 * environment.
 */
using ALNEVIO.JaldaVia.Framework.Infrastructure.License;

namespace ALNEVIO.JaldaVia.Framework.UI.Model
{
    public interface IEnvironment
    {
        IModel Model { get; }
        Installation Installation { get; }
        ILicenseHandler LicenseHandler { get; }
    }
}
