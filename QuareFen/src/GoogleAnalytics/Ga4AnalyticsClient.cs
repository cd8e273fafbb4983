/*
 * Sends analytics events to GA4. AnalyticsClient queues each event behind the previous one on the
 * thread pool, and Ga4AnalyticsClient turns each event into a Measurement Protocol request.
 * SendEvent never waits on the network; only Dispose blocks, and only for a bounded time.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using QuareFen;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Data;

namespace GoogleAnalyticsMinimalCode
{
    public interface IAnalyticsClient
    {
        void SendEvent(AnalyticEvent analyticEvent);
    }

    /// <summary>
    /// Sends events in the background, one after another; Dispose waits for those still queued.
    /// A failed send raises OnError and never reaches the caller.
    /// </summary>
    public abstract class AnalyticsClient : IAnalyticsClient, IDisposable
    {
        private readonly object sync = new object();
        private Task pending = Task.CompletedTask;

        public event EventHandler<Exception> OnError;

        /// <summary>
        /// Each event chains onto the task of the one before, so sends run in call order and never
        /// overlap, and the lock keeps two callers from chaining onto the same task. The body
        /// catches everything, so each link completes normally and a failure doesn't stop later
        /// sends.
        /// </summary>
        public void SendEvent(AnalyticEvent analyticEvent)
        {
            lock (this.sync)
            {
                this.pending = this.pending.ContinueWith(_ =>
                {
                    try
                    {
                        // Blocking here keeps the next link from starting before this HTTP call
                        // ends.
                        this.Send(analyticEvent).GetAwaiter().GetResult();
                    }
                    catch (Exception e)
                    {
                        this.OnError?.Invoke(this, e);
                    }
                }, TaskScheduler.Default);
            }
        }

        protected abstract Task Send(AnalyticEvent analyticEvent);

        public virtual void Dispose()
        {
            lock (this.sync)
            {
                // Waits at most 30 seconds for the queue to drain; sends still pending after that
                // are not waited for. Holding the lock stops new events from joining the queue
                // during the wait.
                this.pending.Wait(TimeSpan.FromSeconds(30));
            }
        }
    }

    /// <summary>
    /// Posts each event to the GA4 Measurement Protocol, or to its validating debug endpoint.
    /// </summary>
    public class Ga4AnalyticsClient : AnalyticsClient
    {
        /// <summary>
        /// The Measurement Protocol host; a setting, so that runs can point it elsewhere.
        /// </summary>
        public static string BaseUrl { get; set; } = "https://www.google-analytics.com";

        private readonly ILogger logger;
        private readonly string clientId;
        private readonly string measurementId;
        private readonly string apiSecret;
        private readonly InstallConfigurationData installConfigurationData;
        private readonly bool debugView;
        private readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public Ga4AnalyticsClient(ILogger logger, string clientId, string measurementId, string apiSecret,
            InstallConfigurationData installConfigurationData, bool debugView)
        {
            this.logger = logger;
            this.clientId = clientId;
            this.measurementId = measurementId;
            this.apiSecret = apiSecret;
            this.installConfigurationData = installConfigurationData;
            this.debugView = debugView;
        }

        protected override async Task Send(AnalyticEvent analyticEvent)
        {
            var path = this.debugView ? "/debug/mp/collect" : "/mp/collect";
            // The id and the secret are URL-escaped. With debugView, the request goes to the debug
            // path, which validates the payload instead of recording it.
            var uri = $"{BaseUrl}{path}?measurement_id={Uri.EscapeDataString(this.measurementId)}&api_secret={Uri.EscapeDataString(this.apiSecret)}";
            // The JSON body takes the form {"client_id":…,
            // "user_properties":{"permile":{"value":…}}, "events":[{"name":action,
            // "params":{…}}]}. Without install data, permile is sent as null.
            var body = new Dictionary<string, object>
            {
                ["client_id"] = this.clientId,
                ["user_properties"] = new Dictionary<string, object>
                {
                    ["permile"] = new Dictionary<string, object> { ["value"] = this.installConfigurationData?.Permile },
                },
                ["events"] = new[] { new Dictionary<string, object> { ["name"] = analyticEvent.Action, ["params"] = analyticEvent.Params } },
            };

            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = await this.httpClient.PostAsync(uri, content).ConfigureAwait(false);
            // A non-success status or the 10-second timeout throws here, and the base class passes
            // the exception to OnError; only successful sends are logged.
            response.EnsureSuccessStatusCode();
            this.logger.LogInfo($"GA4 event '{analyticEvent.Action}' sent.");
        }

        /// <summary>
        /// Drains the queued sends before disposing the HttpClient they use.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            this.httpClient.Dispose();
        }
    }
}
