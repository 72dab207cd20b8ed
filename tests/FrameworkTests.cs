using ALNEVIO.JaldaVia.Framework;
using ALNEVIO.JaldaVia.Framework.Infrastructure.License;
using ALNEVIO.JaldaVia.Framework.Services;
using DataRepositoryShared;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

public class FrameworkTests
{
    /// <summary>
    /// Static, so the listener starts once and the port is bound a single time for the class.
    /// </summary>
    static readonly TelemetryServer server = new TelemetryServer("http://127.0.0.1:18086/");
    readonly Host host = new Host();

    static FrameworkTests()
    {
        Environment.SetEnvironmentVariable("INFLUXDB_URL", "http://127.0.0.1:18086");
    }

    public FrameworkTests()
    {
        // Set for each instance, so a test that redirects IOMETRIC_API_URL doesn't carry the
        // change into the next test.
        Environment.SetEnvironmentVariable("IOMETRIC_API_URL", "http://127.0.0.1:18086/IOMetricAPI/");
    }

    static dynamic Metric(int id, string quantity)
    {
        dynamic metric = new ExpandoObject(), physicalQuantity = new ExpandoObject();
        physicalQuantity.Name = quantity;
        metric.ID = id;
        // A null quantity gives a metric whose PhysicalQuantity is null; the queue test expects
        // such a measure not to be queued.
        metric.PhysicalQuantity = quantity == null ? null : physicalQuantity;
        return metric;
    }

    IOMetricServiceClient NewClient()
    {
        // A new GUID-named folder keeps each client's queue empty at the start, with a file that
        // no other client holds.
        return new IOMetricServiceClient(host, host, host, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
    }

    [Fact]
    public void GetAllIndexDataCountsTheModel()
    {
        // The test expects the second user to be among excludedUsers, so that user and its views
        // drop out of the user and report counts.
        Guid user = Guid.NewGuid(), excluded = new Guid("0b413a15-1dce-4e48-8cbb-108102c632d5");
        host.Add(RSEntityTypes.RSUser, new { ID = user });
        host.Add(RSEntityTypes.RSUser, new { ID = excluded });
        for (int i = 0; i < 4; i++)
        {
            host.Add(RSEntityTypes.RSReportView, new { UserID = user, ReportID = 1, Time = DateTime.Now });
            host.Add(RSEntityTypes.RSReportView, new { UserID = excluded, ReportID = 2, Time = DateTime.Now });
        }
        // This view is 31 days old, so Recent's 30-day window leaves it out.
        host.Add(RSEntityTypes.RSReportView, new { UserID = Guid.NewGuid(), ReportID = 1, Time = DateTime.Now.AddDays(-31) });
        host.Add(RSEntityTypes.RSAutoEmail, new { Recipients = "a@b.se; c@b.se;" });
        host.Add(RSEntityTypes.RSAutoEmail, new { Recipients = "A@B.se" });
        host.Add(RSEntityTypes.RSProducingUnit, new { HideFromReports = false, ScheduledHours = 8.0, CollectsData = true });
        host.Add(RSEntityTypes.RSProducingUnit, new { HideFromReports = false, ScheduledHours = 4.0, CollectsData = false });
        host.Add(RSEntityTypes.RSProducingUnit, new { HideFromReports = true, ScheduledHours = 100.0, CollectsData = true });
        host.Add(RSEntityTypes.RSMeasurepoint, new { Active = true });
        host.Add(RSEntityTypes.RSMeasurepoint, new { Active = false });
        host.Add(RSEntityTypes.RSIntegration, new { IsCustom = true });
        host.Add(RSEntityTypes.RSModule, new { Name = "Energy", Version = (string)null });
        host.Add(RSEntityTypes.RSStop, new { Time = DateTime.Now, Reason = "" });
        host.Add(RSEntityTypes.RSStop, new { Time = DateTime.Now, Reason = "Setup" });

        var data = new UserIndex(host).GetAllIndexData();

        Assert.Equal(1, data["OfficeToolsAllUsers"]);
        Assert.Equal(1, data["UsersLookingAtReports"]);
        Assert.Equal(1, data["RegularlyUsedReports"]);
        Assert.Equal(2, data["UniqueEmailRecipients"]);
        Assert.Equal(12.0, data["TotalScheduledTime"]);
        Assert.Equal(2, data["TotalProducingUnits"]);
        Assert.Equal(0.5, data["PotentialOfFullFactory"]);
        Assert.Equal(0.1, data["ActiveMeasurepoints__OfLicenseMax"]);
        Assert.Equal(true, data["HasCustomIntegration"]);
        Assert.Equal(false, data["HasCustomAdaptation"]);
        // The module's null Version is expected to come out as an empty string.
        Assert.Equal("", data["BeyondOEE_Energy"]);
        Assert.Equal(0.5, data["DataHealth_StopsWithReason"]);
    }

    [Fact]
    public void SendDataToInfluxWritesOnePointPerValue()
    {
        new UserIndex(host).SendDataToInflux(new Dictionary<string, object> { { "HasCustomAdaptation", true }, { "BeyondOEE_Energy", "" }, { "TotalScheduledTime", 12.5 } });

        var installation = host.Installation.InstallationID;
        // Expected line protocol: a bool adds a bool tag and is written as 1, a string is written
        // as 0 and a number as itself, and each point carries the installation tag.
        Assert.Contains(server.Lines, x => x.StartsWith($"HasCustomAdaptation,bool=True,installation={installation} value=1 "));
        Assert.Contains(server.Lines, x => x.StartsWith($"BeyondOEE_Energy,installation={installation} value=0 "));
        Assert.Contains(server.Lines, x => x.StartsWith($"TotalScheduledTime,installation={installation} value=12.5 "));
    }

    [Fact]
    public void HandleMetricQueuePostsTheQueuedMeasures()
    {
        var client = NewClient();
        client.AddMeasure(Metric(1, "Power"), DateTime.Now, 3.5);
        client.AddMeasure(Metric(2, "Energy"), DateTime.Now, 7);
        client.AddMeasure(Metric(3, null), DateTime.Now, 1);
        // Only two of the three are queued; the measure without a PhysicalQuantity is expected to
        // be left out.
        Assert.Equal(2, client.GetDiskQueueSize());

        client.HandleMetricQueue();

        Assert.Equal(0, client.GetDiskQueueSize());
        // The metric ID is expected as the string tag Metric.
        Assert.Equal("1", (string)server.Measures.Single(x => (string)x["PhysicalQuantity"] == "Power")["Tags"]["Metric"]);
        Assert.Equal(7, (double)server.Measures.Single(x => (string)x["Tags"]["Metric"] == "2")["Value"]);
    }

    [Fact]
    public void HandleMetricQueueKeepsTheMeasuresWhenThePostFails()
    {
        // Port 1 refuses the connection, so the post fails.
        Environment.SetEnvironmentVariable("IOMETRIC_API_URL", "http://127.0.0.1:1/IOMetricAPI/");
        var client = NewClient();
        client.AddMeasure(Metric(4, "Power"), DateTime.Now, 1);

        client.HandleMetricQueue();

        // The failed post must leave the measure on disk.
        Assert.Equal(1, client.GetDiskQueueSize());
    }

    [Fact]
    public async Task LicenseLoadedMessageStartsTheWorkerThatPostsTheQueue()
    {
        var client = NewClient();
        // Before initialized is set, a query is expected to give an empty string.
        Assert.Equal("", await client.GetMeasuresByQuery("Flow"));

        // Sets the private initialized flag by reflection, so this name must match the client's
        // field.
        var initialized = typeof(IOMetricServiceClient).GetField("initialized", BindingFlags.NonPublic | BindingFlags.Instance);
        initialized.SetValue(client, true);
        client.AddMeasure(Metric(5, "Flow"), DateTime.Now, 2);
        host.Send(new LicenseLoadedMessage());

        var answer = "[]";
        // Polls up to 50 times, 100 ms apart, for about 5 seconds, because the worker started by
        // the message posts in the background; "[]" means nothing has matched yet.
        for (int i = 0; i < 50 && answer == "[]"; i++)
        {
            await Task.Delay(100);
            answer = await client.GetMeasuresByQuery("Flow");
        }
        Assert.Contains("\"Metric\":\"5\"", answer);

        // Drops the IOMetricAPI/ segment, so the query hits a path the server answers with 404,
        // and the client is expected to return an empty string.
        Environment.SetEnvironmentVariable("IOMETRIC_API_URL", "http://127.0.0.1:18086/");
        var misdirected = NewClient();
        initialized.SetValue(misdirected, true);
        Assert.Equal("", await misdirected.GetMeasuresByQuery("Flow"));
    }
}
