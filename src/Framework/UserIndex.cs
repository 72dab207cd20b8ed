using DataRepositoryShared;
using ALNEVIO.JaldaVia.Framework.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALNEVIO.JaldaVia.Framework
{
    public partial class UserIndex
    {
        UI.Model.IEnvironment environment;
        HashSet<Guid> excludedUsers;
        public UserIndex(UI.Model.IEnvironment environment)
        {
            this.environment = environment;
            excludedUsers = new HashSet<Guid>()
            {
                new Guid("0b413a15-1dce-4e48-8cbb-108102c632d5"),
                new Guid("c0cbd63b-de03-49a1-a2e1-a63f03f0c7dd"),
                new Guid("b94ceaa0-918c-4f3d-852a-ce35f9250f6b"),
                new Guid("091b3f37-fb70-43b1-9ab2-eee1f401e79d")
            };
        }

        public Dictionary<string, object> GetAllIndexData()
        {
            Dictionary<string, object> data = new Dictionary<string, object>();

            data.Add("UniqueEmailRecipients", UniqueEmailRecipients());
            data.Add("UsersLookingAtReports", UsersLookingAtReports());
            data.Add("RegularlyUsedReports", RegularlyUsedReports());
            data.Add("InfoScreens", InfoScreens());
            data.Add("SavedReports", SavedReports());
            data.Add("AutoEmails", AutoEmails());
            data.Add("AutoPrintOuts", AutoPrintOuts());
            data.Add("OfficeToolsUniqueActiveUsers", OfficeToolsUniqueActiveUsers());
            data.Add("OfficeToolsAllUsers", OfficeToolsAllUsers());
            data.Add("OfficeToolsActivity", OfficeToolsActivity());
            data.Add("OperatorToolsActivity", OperatorToolsActivity());
            data.Add("TotalScheduledTime", TotalScheduledTime());
            data.Add("ActivatedFeatures", ActivatedFeatures());
            data.Add("IoTDevicesCollectingData", IoTDevicesCollectingData());
            data.Add("HasCustomAdaptation", HasCustomAdaptation());
            data.Add("HasCustomIntegration", HasCustomIntegration());
            data.Add("ActiveMeasurepoints__OfLicenseMax", ActiveMeasurepoints__OfLicenseMax());
            data.Add("ActiveScreens_OfLicenseMax", ActiveScreens_OfLicenseMax());
            data.Add("PotentialOfFullFactory", PotentialOfFullFactory());
            // Units with HideFromReports set are not counted. The dynamic access fails at runtime
            // if an item lacks that property.
            data.Add("TotalProducingUnits", environment.Model.GetItems(RSEntityTypes.RSProducingUnit, true).Cast<dynamic>().Where(x => !x.HideFromReports).Count());

            //Försiktigt. Här måste string hanteras med None i tanke
            foreach (var indexValue in BeyondOEE())
            {
                // Null is turned into an empty string so that SendDataToInflux sends it as a 0
                // presence value instead of failing the double cast.
                data.Add(indexValue.Key,indexValue.Value == null ? "" : indexValue.Value);
            }

            // Dictionary.Add throws on a duplicate key, so keys from BeyondOEE and DataHealth must
            // not clash with the fixed keys above or with each other.
            foreach (var indexValue in DataHealth())
            {
                data.Add(indexValue.Key, indexValue.Value);
            }
            

            return data;
        }

        public void SendDataToInflux(Dictionary<string, object> userIndexData)
        {
            InfluxDBTimeSeriesService timeSeriesService = new InfluxDBTimeSeriesService(Environment.GetEnvironmentVariable("INFLUXDB_URL") ?? "https://westeurope-1.azure.cloud2.influxdata.com", "YOUR_INFLUXDB_TOKEN", "JaldaViaUsageIndex", "org@example.com");
            // One timestamp is shared by every point so a run lines up as a single sample.
            DateTime timestamp = DateTime.Now;

            foreach (var indexValue in userIndexData)
            {
                if(indexValue.Value is bool)
                {
                    timeSeriesService.AddValue(timestamp, (bool)indexValue.Value ? 1 : 0, indexValue.Key, "installation", environment.Installation.InstallationID.ToString(), "bool", indexValue.Value.ToString());
                }
                else if (indexValue.Value is string)
                {
                    // Only whether the string is non-empty is sent, as 1 or 0. Its text is not
                    // sent.
                    timeSeriesService.AddValue(timestamp, !string.IsNullOrEmpty((string)indexValue.Value) ? 1 : 0, indexValue.Key, "installation", environment.Installation.InstallationID.ToString());
                }
                else //Antar att allt annat kan cast till double
                {
                    // Going through dynamic lets boxed int, long or decimal values convert. A
                    // plain (double) cast on a boxed int throws. A null or non-numeric value still
                    // throws at runtime.
                    timeSeriesService.AddValue(timestamp, (double)(dynamic)indexValue.Value, indexValue.Key, "installation", environment.Installation.InstallationID.ToString());
                }
            }
        }
    }
}
