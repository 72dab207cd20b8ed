/*
 * Runs the framework end to end against a Host filled with sample entities. It computes the usage
 * index, prints each key and value and sends them to Influx. It then queues two Power measures,
 * drains the queue once and queries the measures back. The queue folder is fixed, so measures that
 * a failed run left behind are still there on the next run.
 */
using ALNEVIO.JaldaVia.Framework;
using ALNEVIO.JaldaVia.Framework.Infrastructure.License;
using ALNEVIO.JaldaVia.Framework.Services;
using DataRepositoryShared;
using System;
using System.Dynamic;
using System.IO;

var host = new Host();
var user = Guid.NewGuid();
host.Add(RSEntityTypes.RSUser, new { ID = user });
host.Add(RSEntityTypes.RSProducingUnit, new { HideFromReports = false, ScheduledHours = 16.0, CollectsData = true });
host.Add(RSEntityTypes.RSProducingUnit, new { HideFromReports = false, ScheduledHours = 8.0, CollectsData = false });
host.Add(RSEntityTypes.RSReportView, new { UserID = user, ReportID = 1, Time = DateTime.Now });
host.Add(RSEntityTypes.RSAutoEmail, new { Recipients = "production@example.com" });
host.Add(RSEntityTypes.RSMeasurepoint, new { Active = true });
host.Add(RSEntityTypes.RSModule, new { Name = "Energy", Version = "1.0" });

// With this data the index gets, for example, TotalScheduledTime 16 + 8 = 24,
// PotentialOfFullFactory 1 of 2 units = 0.5 and ActiveMeasurepoints__OfLicenseMax 1 / 10 = 0.1.
var userIndex = new UserIndex(host);
var data = userIndex.GetAllIndexData();
foreach (var value in data)
{
    Console.WriteLine($"{value.Key}: {value.Value}");
}
userIndex.SendDataToInflux(data);

var client = new IOMetricServiceClient(host, host, host, Path.Combine(Path.GetTempPath(), "JaldaViaExampleQueue"));
host.Send(new LicenseLoadedMessage());
dynamic metric = new ExpandoObject(), physicalQuantity = new ExpandoObject();
physicalQuantity.Name = "Power";
metric.ID = 1;
metric.PhysicalQuantity = physicalQuantity;
client.AddMeasure(metric, DateTime.Now, 12.5);
client.AddMeasure(metric, DateTime.Now, 13);
Console.WriteLine($"Queue size: {client.GetDiskQueueSize()}");
client.HandleMetricQueue();
Console.WriteLine($"Queue size: {client.GetDiskQueueSize()}");
Console.WriteLine($"GetMeasuresByQuery: \"{await client.GetMeasuresByQuery("Power")}\"");
