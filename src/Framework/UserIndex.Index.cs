/*
 * Computes the usage index figures from the model's entities. Items fetches every item of one
 * type, inactive ones included, as dynamic. Recent keeps those whose Time lies within the last 30
 * days, and RecentOfUsers also drops items whose UserID is in excludedUsers. The counts, sums,
 * ratios and dictionaries are built on these, and each call queries the model anew. Members are
 * bound at run time, so an item that lacks a member a query reads, such as Time or UserID, makes
 * the binder throw.
 */
using DataRepositoryShared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALNEVIO.JaldaVia.Framework
{
    public partial class UserIndex
    {
        IEnumerable<dynamic> Items(RSEntityTypes entityType)
        {
            return environment.Model.GetItems(entityType, true).Cast<dynamic>();
        }

        IEnumerable<dynamic> Recent(RSEntityTypes entityType)
        {
            // Keeps items strictly newer than now minus 30 days; a view 31 days old is left out.
            return Items(entityType).Where(x => x.Time > DateTime.Now.AddDays(-30));
        }

        IEnumerable<dynamic> RecentOfUsers(RSEntityTypes entityType)
        {
            return Recent(entityType).Where(x => !excludedUsers.Contains(x.UserID));
        }

        IEnumerable<dynamic> ReportedProducingUnits()
        {
            return Items(RSEntityTypes.RSProducingUnit).Where(x => !x.HideFromReports);
        }

        int UniqueEmailRecipients()
        {
            return Items(RSEntityTypes.RSAutoEmail).SelectMany(x => ((string)x.Recipients).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        }

        int UsersLookingAtReports()
        {
            return RecentOfUsers(RSEntityTypes.RSReportView).Select(x => x.UserID).Distinct().Count();
        }

        int RegularlyUsedReports()
        {
            // Counts reports with at least 4 recent views by non-excluded users; a report with 3
            // views doesn't count.
            return RecentOfUsers(RSEntityTypes.RSReportView).GroupBy(x => x.ReportID).Count(x => x.Count() >= 4);
        }

        int InfoScreens()
        {
            return Items(RSEntityTypes.RSInfoScreen).Count();
        }

        int SavedReports()
        {
            return Items(RSEntityTypes.RSSavedReport).Count();
        }

        int AutoEmails()
        {
            return Items(RSEntityTypes.RSAutoEmail).Count();
        }

        int AutoPrintOuts()
        {
            return Items(RSEntityTypes.RSAutoPrintOut).Count();
        }

        int OfficeToolsUniqueActiveUsers()
        {
            return RecentOfUsers(RSEntityTypes.RSOfficeToolsLog).Select(x => x.UserID).Distinct().Count();
        }

        int OfficeToolsAllUsers()
        {
            // Counts all users, not only recent ones.
            return Items(RSEntityTypes.RSUser).Count(x => !excludedUsers.Contains(x.ID));
        }

        int OfficeToolsActivity()
        {
            return RecentOfUsers(RSEntityTypes.RSOfficeToolsLog).Count();
        }

        int OperatorToolsActivity()
        {
            return RecentOfUsers(RSEntityTypes.RSOperatorToolsLog).Count();
        }

        double TotalScheduledTime()
        {
            // The double cast lets Sum bind its double overload; hidden units add nothing, so 8 +
            // 4 = 12.
            return ReportedProducingUnits().Sum(x => (double)x.ScheduledHours);
        }

        int ActivatedFeatures()
        {
            return Items(RSEntityTypes.RSFeature).Count(x => x.Activated);
        }

        int IoTDevicesCollectingData()
        {
            return Items(RSEntityTypes.RSIoTDevice).Count(x => x.LastDataReceived > DateTime.Now.AddDays(-1));
        }

        bool HasCustomAdaptation()
        {
            return Items(RSEntityTypes.RSAdaptation).Any();
        }

        bool HasCustomIntegration()
        {
            return Items(RSEntityTypes.RSIntegration).Any(x => x.IsCustom);
        }

        double ActiveMeasurepoints__OfLicenseMax()
        {
            // The cast avoids integer division: 1 active point of 10 gives 0.1. A MaxMeasurepoints
            // of 0 gives Infinity, or NaN when no point is active.
            return (double)Items(RSEntityTypes.RSMeasurepoint).Count(x => x.Active) / environment.LicenseHandler.MaxMeasurepoints;
        }

        double ActiveScreens_OfLicenseMax()
        {
            return (double)Items(RSEntityTypes.RSScreen).Count(x => x.Active) / environment.LicenseHandler.MaxScreens;
        }

        double PotentialOfFullFactory()
        {
            var units = ReportedProducingUnits().ToList();
            // No reported units gives 0 instead of a division by zero.
            return units.Count == 0 ? 0 : (double)units.Count(x => x.CollectsData) / units.Count;
        }

        Dictionary<string, string> BeyondOEE()
        {
            // Two modules with the same Name make ToDictionary throw ArgumentException.
            return Items(RSEntityTypes.RSModule).ToDictionary(x => "BeyondOEE_" + (string)x.Name, x => (string)x.Version);
        }

        Dictionary<string, double> DataHealth()
        {
            var stops = Recent(RSEntityTypes.RSStop).ToList();
            // With no recent stops the share is 1; otherwise it is the stops with a non-empty
            // Reason over all stops, so 1 of 2 gives 0.5. Silent devices are all IoT devices less
            // those heard from in the last day.
            return new Dictionary<string, double>()
            {
                { "DataHealth_StopsWithReason", stops.Count == 0 ? 1 : (double)stops.Count(x => !string.IsNullOrEmpty(x.Reason)) / stops.Count },
                { "DataHealth_SilentIoTDevices", Items(RSEntityTypes.RSIoTDevice).Count() - IoTDevicesCollectingData() }
            };
        }
    }
}
