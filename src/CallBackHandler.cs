/*
 * Posts a JSON status notification for a process to a caller-supplied HTTP or HTTPS callback URI,
 * retrying on failure. SendProcessNotification checks the URI and builds a details link from the
 * callback state. On each attempt it serializes the payload, builds a fresh RestClient through
 * CreateRestClient and posts it, reporting each step and failure through the supplied progress
 * sink. Up to four attempts are made, two seconds apart.
 */
using RestSharp;
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using CECommon;
using CECommon.Structures;
using System.Text.Json;


namespace CECallbacks
{
    public class CallBackHandler
    {
        /// <summary>
        /// Creates a RestClient configured appropriately for the URI scheme.
        /// For HTTPS URIs, configures SSL/TLS settings.
        /// </summary>
        private RestClient CreateRestClient(Uri callbackUri, bool allowSelfSignedCertificates = false)
        {
            if (callbackUri.Scheme == Uri.UriSchemeHttps && allowSelfSignedCertificates)
            {
                var options = new RestClientOptions(callbackUri)
                {
                    RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                    {
                        // Self-signed certificates only fail chain validation; the host name must still match
                        return (sslPolicyErrors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None;
                    }
                };
                return new RestClient(options);
            }

            // For HTTP, just use the base URI
            return new RestClient(callbackUri);
        }

        /// <summary>
        /// Configures SSL/TLS settings for HTTPS requests.
        /// </summary>
        private void ConfigureHttpsClient(RestClient client, Uri callbackUri)
        {
        }

        public void SendProcessNotification(Uri callbackUri, int processId, CallbackStates state, IProgress<ProgressMessage> progress)
        {
            // A null URI means no callback was requested, so the method returns without reporting
            // anything.
            if (callbackUri == null)
                return;

            // Validate that the URI uses HTTP or HTTPS
            if (callbackUri.Scheme != Uri.UriSchemeHttp && callbackUri.Scheme != Uri.UriSchemeHttps)
            {
                // This message carries no process id, unlike the per-attempt messages below.
                progress.Report(new ProgressMessage($"Unsupported callback URI scheme: {callbackUri.Scheme}. Only HTTP and HTTPS are supported."));
                return;
            }

            int attempt = 0;
            string details;


            // The relative path is resolved against the configured base URL. A base path ending in
            // a slash keeps its last segment, while one without a trailing slash has that segment
            // replaced.
            switch (state)
            {
                case CallbackStates.ZoneMap:
                    details = new Uri(Global.PortalBaseUrl,$"zoneselection/{processId}").ToString();
                    break;
                case CallbackStates.Results:
                    details = new Uri(Global.ApiBaseUrl, $"processes/{processId}/download").ToString();
                    break;
                default:
                    // Any state other than ZoneMap and Results sends an empty details string
                    // rather than null.
                    details = "";
                    break;
            }


            // The counter runs from 0 to 3, giving at most four attempts. It is also used for the
            // 1-based attempt number in progress messages.
            while (attempt < 4)
            {
                try
                {
                    // For process 7 in state Results this gives
                    // {"processId":7,"state":"Results","details":"…/processes/7/download"}, with
                    // the enum sent by name.
                    var payload = JsonSerializer.Serialize(new
                    {
                        processId,
                        state=state.ToString(),
                        details
                    });

                    // Report notification attempt with scheme info
                    progress.Report(new ProgressMessage($"Sending callback notification ({attempt + 1}) to {callbackUri} using {callbackUri.Scheme.ToUpper()}", processId));
                    progress.Report(new ProgressMessage(payload, processId,ProgressTypes.Debug));

                    // The empty resource path makes the POST go to the callback URI itself, which
                    // is the client's base.
                    var request = new RestRequest("", Method.Post);
                    request.AddParameter("application/json", payload, ParameterType.RequestBody);
                    // The timeout applies to each attempt separately, so the worst case is four
                    // 30-second waits plus the sleeps between them.
                    request.Timeout = TimeSpan.FromSeconds(30);

                    // Create client with appropriate scheme-specific configuration
                    using var client = CreateRestClient(callbackUri);
                    
                    // For HTTPS, apply additional configuration if needed
                    if (callbackUri.Scheme == Uri.UriSchemeHttps)
                    {
                        ConfigureHttpsClient(client, callbackUri);
                    }

                    var response = client.Execute(request);

                    // Only 200 counts as success. Any other status, including other 2xx codes, is
                    // turned into an exception and retried.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception($"{(int)response.StatusCode} : {response.Content}");
                    }

                    break; // success
                }
                catch (Exception ex)
                {
                    progress.Report(new ProgressMessage($"Callback notification failed: {ex.Message}"));
                    // Attempts 0 to 2 are followed by a retry. A failure on attempt 3 is the
                    // fourth and last.
                    if (attempt < 3)
                    {
                        attempt++;
                        // The sleep blocks the calling thread for the retry delay.
                        Thread.Sleep(2000);
                    }
                    else
                    {
                        progress.Report(new ProgressMessage($"Callback notification failed on all attempts"));
                        // Forcing the counter to 4 ends the while loop after the final failure,
                        // and no exception reaches the caller.
                        attempt = 4;
                    }
                }
            }    
        }
    }
}
