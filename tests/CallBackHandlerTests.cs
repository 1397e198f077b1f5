/*
 * Tests for CallBackHandler.SendProcessNotification that point it at a local HttpListener and
 * check what reaches the endpoint and what is reported through IProgress. The constructor sets the
 * static Global base URLs, which the expected links are built from. Send stands up a throwaway
 * listener that records each request's content type and body and answers with a fixed status. Each
 * test then compares the recorded requests and the collected progress messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CECallbacks;
using CECommon;
using CECommon.Structures;
using Xunit;

namespace CECallbacks.Tests
{
    public class CallBackHandlerTests
    {
        /// <summary>
        /// Reports are added on the calling thread in order, so indexes such as messages[0] or
        /// messages[^2] are stable once the call returns.
        /// </summary>
        private class Messages : List<ProgressMessage>, IProgress<ProgressMessage>
        {
            public void Report(ProgressMessage value) => Add(value);
        }

        /// <summary>
        /// Global is static and shared, so every test instance sets both base URLs again before it
        /// sends anything.
        /// </summary>
        public CallBackHandlerTests()
        {
            Global.PortalBaseUrl = new Uri("http://portal.test/");
            Global.ApiBaseUrl = new Uri("http://api.test/");
        }

        /// <summary>
        /// Sends one notification to a listener on 127.0.0.1 that answers every request with the status
        /// given; returns the content type and body of each request received.
        /// </summary>
        private static List<string> Send(CallbackStates state, HttpStatusCode status, Messages messages)
        {
            // Binding to port 0 makes the OS pick a free port; the probe is stopped so
            // HttpListener can take that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var uri = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(uri.ToString());
            listener.Start();
            var requests = new List<string>();
            // Once listener.Close runs, GetContext throws, which ends this loop.
            Task.Run(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        // The request is recorded before its response is closed, so the handler
                        // cannot see an answer to a request that is not yet in the list.
                        requests.Add($"{context.Request.ContentType} {reader.ReadToEnd()}");
                    }
                    context.Response.StatusCode = (int)status;
                    context.Response.Close();
                }
            });
            new CallBackHandler().SendProcessNotification(uri, 7, state, messages);
            listener.Close();
            return requests;
        }

        [Fact]
        public void ZoneMapIsPostedAsJsonWithThePortalLink()
        {
            var messages = new Messages();
            var requests = Send(CallbackStates.ZoneMap, HttpStatusCode.OK, messages);

            // For ZoneMap, details is the portal base plus zoneselection/7. The recorded entry is
            // the content type, a space, then the body.
            var body = "{\"processId\":7,\"state\":\"ZoneMap\",\"details\":\"http://portal.test/zoneselection/7\"}";
            Assert.Equal(new[] { "application/json; charset=utf-8 " + body }, requests);
            // Exactly two reports are expected: the attempt line for process 7, then the body
            // again as a Debug message.
            Assert.Equal(2, messages.Count);
            Assert.StartsWith("Sending callback notification (1) to http://127.0.0.1:", messages[0].Message);
            Assert.Equal(7, messages[0].ProcessId);
            Assert.Equal(new ProgressMessage(body, 7, ProgressTypes.Debug), messages[1]);
        }

        [Theory]
        [InlineData(CallbackStates.Results, "http://api.test/processes/7/download")]
        [InlineData(CallbackStates.Failed, "")]
        public void DetailsDependOnTheState(CallbackStates state, string details)
        {
            var requests = Send(state, HttpStatusCode.OK, new Messages());

            Assert.EndsWith($"\"state\":\"{state}\",\"details\":\"{details}\"}}", Assert.Single(requests));
        }

        [Fact]
        public void AnswerOtherThan200IsTriedFourTimes()
        {
            var messages = new Messages();
            var requests = Send(CallbackStates.Results, HttpStatusCode.InternalServerError, messages);

            // Every answer is 500, so four requests are expected. The last four messages include
            // attempt 4, a failure naming the status, and a final summary.
            Assert.Equal(4, requests.Count);
            Assert.StartsWith("Sending callback notification (4) to", messages[^4].Message);
            Assert.StartsWith("Callback notification failed: 500 : ", messages[^2].Message);
            Assert.Equal("Callback notification failed on all attempts", messages[^1].Message);
        }

        [Fact]
        public void NoAttemptWithoutAnHttpAddress()
        {
            var messages = new Messages();
            var handler = new CallBackHandler();

            // A null address reports nothing. The ftp address reports one message with no
            // ProcessId.
            handler.SendProcessNotification(null, 7, CallbackStates.ZoneMap, messages);
            Assert.Empty(messages);
            handler.SendProcessNotification(new Uri("ftp://127.0.0.1/"), 7, CallbackStates.ZoneMap, messages);
            Assert.Equal(new ProgressMessage("Unsupported callback URI scheme: ftp. Only HTTP and HTTPS are supported."), Assert.Single(messages));
        }
    }
}
