// The host application's part: the framework's caller hands in the environment, the log and the messenger.
// Its RS Energy licence is refused.
using ALNEVIO.JaldaVia.Framework.Infrastructure;
using ALNEVIO.JaldaVia.Framework.Infrastructure.License;
using ALNEVIO.JaldaVia.Framework.UI.Model;
using DataRepositoryShared;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

/// <summary>
/// Fills all five framework roles at once, so one instance is handed in as environment, log and
/// messenger; entities are kept in memory only.
/// </summary>
public class Host : IEnvironment, IModel, ILicenseHandler, ILog, IMessenger
{
    private readonly List<(RSEntityTypes Type, ExpandoObject Item)> items = new List<(RSEntityTypes, ExpandoObject)>();
    private readonly List<Action<object>> registrations = new List<Action<object>>();

    public IModel Model => this;
    /// <summary>
    /// A new InstallationID for each Host, so points from each run or test carry their own
    /// installation tag.
    /// </summary>
    public Installation Installation { get; } = new Installation { ID = 1, InstallationID = Guid.NewGuid() };
    public ILicenseHandler LicenseHandler => this;
    public bool HasValidRSEnergyLicense => false;
    public RSEnergyLicense RSEnergyLicense => null;
    /// <summary>
    /// UserIndex divides the active measure points by this, so 1 active point gives 0.1.
    /// </summary>
    public int MaxMeasurepoints => 10;
    public int MaxScreens => 5;

    public void Add(RSEntityTypes type, object values)
    {
        IDictionary<string, object> item = new ExpandoObject();
        // Copies each public property of the values object, usually an anonymous type, into an
        // ExpandoObject so UserIndex can read the same names dynamically; a property that is not
        // given is absent from the item rather than null.
        foreach (var property in values.GetType().GetProperties())
        {
            item[property.Name] = property.GetValue(values);
        }
        items.Add((type, (ExpandoObject)item));
    }

    public IEnumerable GetItems(RSEntityTypes entityType, bool includeInactive)
    {
        // includeInactive is not used; ToList returns a snapshot, so later Adds don't appear in
        // it.
        return items.Where(x => x.Type == entityType).Select(x => x.Item).ToList();
    }

    public void Information(string msg, string section)
    {
        Console.WriteLine($"{section}: {msg}");
    }

    public void UnhandledException(string msg, Exception ex, string section)
    {
        Console.WriteLine($"{section}: {msg} {ex.Message}");
    }

    public void Register<TMessage>(object recipient, Action<TMessage> action)
    {
        // The handler is wrapped in a type test, so Send reaches it only with a TMessage; the
        // recipient is not kept.
        registrations.Add(message => { if (message is TMessage typed) action(typed); });
    }

    public void Send<TMessage>(TMessage message)
    {
        // Runs every handler synchronously, in registration order, on the caller's thread.
        registrations.ForEach(x => x(message));
    }
}
