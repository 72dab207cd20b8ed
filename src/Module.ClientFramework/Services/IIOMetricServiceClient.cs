/*
 * Contract for queueing measures on disk, draining and sizing that queue, querying measures back,
 * and starting or stopping the work queue.
 */
using System;
using System.Threading.Tasks;

namespace ALNEVIO.JaldaVia.Framework.Services
{
    public interface IIOMetricServiceClient
    {
        void StartWorkQueue();
        void StopWorkQueue();
        void AddMeasure(dynamic metric, DateTime time, double value);
        void HandleMetricQueue();
        Task<string> GetMeasuresByQuery(string query);
        int GetDiskQueueSize();
    }
}
