/*
 * Identifies the installation; the tests expect InstallationID as the installation tag on Influx
 * points.
 */
using System;

namespace ALNEVIO.JaldaVia.Framework.UI.Model
{
    public class Installation
    {
        public int ID { get; set; }
        public Guid InstallationID { get; set; }
    }
}
