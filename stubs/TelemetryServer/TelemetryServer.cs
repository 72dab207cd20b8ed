// Stand-in for the InfluxDB and IOMetric API servers the project writes to: keeps and prints what they are sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

public class TelemetryServer
{
    public readonly List<string> Lines = new List<string>();
    public readonly List<JsonNode> Measures = new List<JsonNode>();
    private readonly HttpListener listener = new HttpListener();

    public TelemetryServer(string prefix)
    {
        listener.Prefixes.Add(prefix);
        listener.Start();
        Task.Run(Serve);
    }

    public static void Main(string[] args)
    {
        new TelemetryServer(args.Length > 0 ? args[0] : "http://127.0.0.1:8086/");
        Console.WriteLine("Listening");
        Thread.Sleep(Timeout.Infinite);
    }

    private void Serve()
    {
        while (true)
        {
            var context = listener.GetContext();
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var body = new StreamReader(request.InputStream).ReadToEnd();
            var answer = "";
            Console.WriteLine($"{request.HttpMethod} {path}\n{body}");
            lock (this)
            {
                // Any body is stored as sent, with no check of token, org, bucket or line-protocol
                // syntax; an InfluxDB 2 server answers 401 without a valid token and 400 for
                // malformed lines.
                if (path.EndsWith("/api/v2/write"))
                {
                    Lines.AddRange(body.Split('\n', StringSplitOptions.RemoveEmptyEntries));
                    context.Response.StatusCode = 204;
                }
                else if (path.EndsWith("/AddMeasures"))
                {
                    Measures.AddRange(JsonNode.Parse(body).AsArray().Select(x => x.DeepClone()));
                }
                else if (path.EndsWith("/IOMetricAPI/GetMeasures"))
                {
                    answer = JsonSerializer.Serialize(Measures.Where(x => request.QueryString["query"].Contains((string)x["PhysicalQuantity"])));
                }
                else
                {
                    context.Response.StatusCode = 404;
                    answer = "Not found";
                }
            }
            var data = Encoding.UTF8.GetBytes(answer);
            context.Response.OutputStream.Write(data);
            context.Response.Close();
        }
    }
}
