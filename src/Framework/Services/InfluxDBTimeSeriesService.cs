/*
 * Writes single numeric values to an InfluxDB bucket through one InfluxDBClient per service. Each
 * value becomes one point with a field named value, the given measurement name and optional tags,
 * and each write is done synchronously.
 */
using InfluxDB.Client;
using InfluxDB.Client.Api.Domain;
using InfluxDB.Client.Writes;
using System;

namespace ALNEVIO.JaldaVia.Framework.Services
{
    public class InfluxDBTimeSeriesService
    {
        private readonly InfluxDBClient client;
        private readonly string bucket;
        private readonly string org;

        public InfluxDBTimeSeriesService(string url, string token, string bucket, string org)
        {
            client = new InfluxDBClient(url, token);
            this.bucket = bucket;
            this.org = org;
        }

        public void AddValue(DateTime time, double value, string measurement, params string[] tags)
        {
            var point = PointData.Measurement(measurement).Field("value", value).Timestamp(time.ToUniversalTime(), WritePrecision.Ns);

            // Tags come as key, value pairs, and an odd trailing key is dropped: four strings give
            // two tags, three give one.
            for (int i = 0; i + 1 < tags.Length; i += 2)
            {
                point = point.Tag(tags[i], tags[i + 1]);
            }

            // Wait blocks until the write completes; a failure surfaces as an AggregateException.
            client.GetWriteApiAsync().WritePointAsync(point, bucket, org).Wait();
        }
    }
}
