/*
 * Buffers metric measurements in a disk-backed queue and posts them in batches to an HTTP metric
 * service, which it can also query. The constructor registers for a license-loaded message. Its
 * handler stores the API token only when the license is valid, sets the bucket and installation
 * id, and starts a background loop. AddMeasure serializes each value into the queue. Every minute
 * the loop, once initialized, dequeues up to 5000 items and posts them as JSON, putting them back
 * in the queue if the post throws. Each queue operation opens the queue path afresh and waits up
 * to 30 seconds for it.
 */
using Library.Logic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using ALNEVIO.JaldaVia.Framework.Infrastructure;
using DiskQueue;
using ALNEVIO.JaldaVia.Framework.Infrastructure.License;
using ALNEVIO.JaldaVia.Framework.UI.Model;
using System.Net.Http.Headers;
using System.Net.Http;

namespace ALNEVIO.JaldaVia.Framework.Services
{
    public class IOMetricServiceClient : IIOMetricServiceClient
    {


        #region Members

        /// <summary>
        /// Request paths are relative, so they resolve against this base; the trailing slash keeps
        /// the last segment, e.g. "AddMeasures" becomes ".../IOMetricAPI/AddMeasures".
        /// </summary>
        private readonly Uri baseUri = new Uri(Environment.GetEnvironmentVariable("IOMETRIC_API_URL") ?? "https://telemetry.example/IOMetricAPI/");
        /// <summary>
        /// Stays empty until Init sees a valid license; it is stored already URL-encoded and
        /// appended to query strings as is.
        /// </summary>
        private string apiToken = "";

        /// <summary>
        /// Sent as the installationId query parameter of each post, while installationId below is
        /// used as a tag on each measure.
        /// </summary>
        private string bucket;
        private string installationId;

        private readonly ALNEVIO.JaldaVia.Framework.Infrastructure.ILog log;
        private readonly ALNEVIO.JaldaVia.Framework.UI.Model.IEnvironment environment;
        private readonly ALNEVIO.JaldaVia.Framework.Infrastructure.IMessenger messenger;
        private string logSection = "IOMetricService";

        /// <summary>
        /// Gates both posting and queries; only Init sets it, and nothing here resets it.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// How long PersistentQueue.WaitFor waits to acquire the queue at queuePath before failing.
        /// </summary>
        private TimeSpan queueTimeout;

        private int workerThreadSleepTime;
        private int workerThreadBatchSize;

        private readonly string queuePath;

        /// <summary>
        /// Polled by the worker loop; after StopWorkQueue clears it, the loop exits only once its
        /// current sleep ends.
        /// </summary>
        private bool isRunning;

        private Task workThreadTask;
        #endregion Members


        #region De/Initialize
        public IOMetricServiceClient(ALNEVIO.JaldaVia.Framework.UI.Model.IEnvironment environment, ALNEVIO.JaldaVia.Framework.Infrastructure.ILog log, ALNEVIO.JaldaVia.Framework.Infrastructure.IMessenger messenger,string queuePath)
        {
            // These are process-wide ServicePointManager settings, so they apply to every HTTP
            // call in the process, not only this client's.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            this.log = log;
            this.environment = environment;
            this.messenger = messenger;

            this.queuePath = queuePath;
            queueTimeout = TimeSpan.FromSeconds(30);

            workerThreadSleepTime = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
            workerThreadBatchSize = 5000;
            // Init runs on each LicenseLoadedMessage; until then AddMeasure still queues items,
            // but their InstallationID tag is null.
            this.messenger.Register<LicenseLoadedMessage>(this, Init);
        }

        public void StartWorkQueue()
        {
            // Keeps a repeated Init from starting a second worker loop on the same queue.
            if (!isRunning)
            {
                this.isRunning = true;
                this.workThreadTask = Task.Run(new Action(WorkerThreadFunction));
            }
        }

        public void StopWorkQueue()
        {
            this.isRunning = false;

            if (this.workThreadTask != null)
            {
                // Can block for up to the one-minute sleep plus any post still in progress.
                this.workThreadTask.Wait();
            }
        }


        private void Init(LicenseLoadedMessage initMessage)
        {
            // Without a valid license the loop still starts but stays idle because initialized is
            // false, so queued items accumulate on disk.
            if (environment.LicenseHandler.HasValidRSEnergyLicense)
            {
                apiToken = HttpUtility.UrlEncode(environment.LicenseHandler.RSEnergyLicense.APIKey);
                initialized = true;
                LogInformation("IOMetricServiceClient - Initialized");
            }

            bucket = environment.Installation.InstallationID.ToString();
            installationId = environment.Installation.ID.ToString();

            StartWorkQueue();
        }
        #endregion De/Initialize

        #region Add Metric
        /// <summary>
        /// The dynamic metric needs PhysicalQuantity.Name and ID at runtime; a missing member
        /// throws a binder exception, which the catch logs, so the measure is dropped.
        /// </summary>
        public void AddMeasure(dynamic metric, DateTime time, double value)
        {
            if (metric != null && metric.PhysicalQuantity != null)
            {
                try
                {
                    var physicalQuantity = metric.PhysicalQuantity.Name;
                    Dictionary<string, string> tags = new Dictionary<string, string>();
                    tags.Add("Metric", metric.ID.ToString());
                    tags.Add("InstallationID", installationId);
                    var metricsPostBack = new List<SingleMetricValue>
                            {
                                new SingleMetricValue(time, value, physicalQuantity, tags)
                            };

                    this.EnqueueItems(metricsPostBack);
                }
                catch(Exception e)
                {
                    LogException(e);
                }
            }

        }
        #endregion Add Metric


        #region Post Metrics


        /// <summary>
        /// Runs on a thread-pool task; the loop only checks isRunning between iterations.
        /// </summary>
        private void WorkerThreadFunction()
        {
            while (isRunning)
            {
                try
                {
                    if (initialized)
                    {
                        LogInformation("IO Metric worker thread is alive.");
                        this.HandleMetricQueue();
                    }
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
                finally
                {
                    // In finally so a failed pass also waits a full minute before retrying, rather
                    // than spinning on a persistent error.
                    Task.Delay(workerThreadSleepTime).Wait();
                }
            }
        }

        public void HandleMetricQueue()
        {
            // The dequeue is already flushed, so these items are off disk while the post runs; on
            // failure they are re-added at the tail, behind newer items.
            var result = this.DequeueItems(workerThreadBatchSize);

            if (result.Count > 0)
            {
                LogInformation($"Found {result.Count} items to post from the queue");

                try
                {
                    this.PostItems(result);
                }
                catch (Exception e)
                {
                    LogInformation($"ERROR: Unable to post items, reverting and putting back {result.Count} items to the queue.");

                    this.EnqueueItems(result);

                    LogException(e);
                }
            }
        }


        private void LogInformation(string msg)
        {
            log.Information(msg, logSection);
        }

        private void LogException(Exception ex, string msg = "")
        {
            log.UnhandledException(msg, ex, logSection);
        }

        private void PostItems(List<SingleMetricValue> items)
        {
            // The token was encoded in Init, so only the bucket is encoded here.
            var reqUrl = "AddMeasures?token=" + this.apiToken + "&installationId=" + HttpUtility.UrlEncode(this.bucket);

            using (var request = GetClient())
            {
                var response = request.PostAsJsonAsync(reqUrl, items);
                // Blocks synchronously; a timeout or network failure surfaces from Wait as an
                // exception, which reaches HandleMetricQueue and triggers the re-enqueue.
                response.Wait();

                if (response.Result.IsSuccessStatusCode)
                {
                    LogInformation($"SUCCESS: Posted {items.Count} items to IOMetricService, successfully.");
                }
                else
                {
                    throw new Exception("Something when wrong posting the data.", response.Exception);
                }
            }
        }
        #endregion Post Metrics


        #region Perform Request Url Query (must be url encoded)
        /// <summary>
        /// Returns the response body, or an empty string when not initialized or when any step
        /// throws (the exception is logged).
        /// </summary>
        public async Task<string> GetMeasuresByQuery(string query)
        {
            if (initialized)
            {
                try
                {
                    // The whole query becomes a single encoded query-string value.
                    query = HttpUtility.UrlEncode(query);
                    var requestUrl = "GetMeasures?token=" + this.apiToken + "&query=" + query;

                    using (var request = GetClient())
                    {
                        var response = await request.GetAsync(requestUrl);
                        await this.HandleResponseCode(response);

                        LogInformation($"Executed query with success");
                        LogInformation($" - using request: GetMeasures?query={query}");

                        return await response.Content.ReadAsStringAsync();
                    }
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
            }

            return "";
        }
        #endregion Perform Request Url Query (must be url encoded)

        #region Response Handling
        private async Task HandleResponseCode(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var data = await response.Content.ReadAsStringAsync();
                // Carries the response body as the message and keeps the status code, so callers
                // can tell failures apart.
                throw new HttpRequestException(data, null, response.StatusCode);
            }
        }
        #endregion Response Handling


        #region HttpClient
        /// <summary>
        /// Creates a new client for each request, with a one-minute timeout; callers dispose it
        /// with using.
        /// </summary>
        private HttpClient GetClient()
        {
            return new HttpClient()
            {
                Timeout = TimeSpan.FromMinutes(1),
                BaseAddress = this.baseUri
            };
        }
        #endregion HttpClient

        #region DiskQueue


        /// <summary>
        /// Each item becomes its own queue entry; the single Flush commits them all together.
        /// </summary>
        private void EnqueueItems(List<SingleMetricValue> items)
        {
            var bf = new BinaryFormatter();

            using (var q = PersistentQueue.WaitFor(this.queuePath, queueTimeout))
            using (var session = q.OpenSession())
            {
                foreach (var item in items)
                {
                    using (var memoryStream = new System.IO.MemoryStream())
                    {
                        bf.Serialize(memoryStream, item);
                        session.Enqueue(memoryStream.ToArray());
                    }
                }

                session.Flush();
            }
        }

        private List<SingleMetricValue> DequeueItems(int numberOfItems)
        {
            var res = new List<SingleMetricValue>();

            // The binder limits what the stored bytes may deserialize into.
            var bf = new BinaryFormatter { Binder = new QueueItemBinder() };

            using (var q = PersistentQueue.WaitFor(this.queuePath, queueTimeout))
            using (var session = q.OpenSession())
            {
                // Caps the batch at the estimated count, e.g. 5000 requested with 120 queued reads
                // 120.
                numberOfItems = Math.Min(numberOfItems, q.EstimatedCountOfItemsInQueue);

                for (int i = 0; i < numberOfItems; i++)
                {
                    var data = session.Dequeue();
                    // Null entries are skipped, so the result can hold fewer items than requested.
                    if (data != null)
                    {
                        using (var memoryStream = new System.IO.MemoryStream(data))
                        {
                            var item = bf.Deserialize(memoryStream) as SingleMetricValue;
                            res.Add(item);
                        }
                    }
                }

                // Commits the removals; after this the items exist only in the returned list.
                session.Flush();
            }

            return res;
        }


        /// <summary>
        /// Subject to the same 30-second wait as the other queue operations when another holder has
        /// the queue.
        /// </summary>
        public int GetDiskQueueSize()
        {
            using (var q = PersistentQueue.WaitFor(this.queuePath, queueTimeout))
            using (var session = q.OpenSession())
            {
                return q.EstimatedCountOfItemsInQueue;
            }
        }

        private class QueueItemBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// These are the types a stored SingleMetricValue with its string tag dictionary is
            /// allowed to reference; the comparer is looked up by name.
            /// </summary>
            private static readonly Type[] queueItemTypes = { typeof(SingleMetricValue), typeof(Dictionary<string, string>), typeof(KeyValuePair<string, string>), Type.GetType("System.Collections.Generic.GenericEqualityComparer`1[System.String]") };

            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = Type.GetType(typeName + ", " + assemblyName);
                // Any other type throws, which aborts DequeueItems; the worker loop logs the error
                // and tries again after its sleep.
                if (!queueItemTypes.Contains(type))
                {
                    throw new System.Runtime.Serialization.SerializationException("Unexpected type in the metric queue: " + typeName);
                }
                return type;
            }
        }
        #endregion DiskQueue
    }
}
