/*
 * Tests ApiAccess against an in-memory responder that acts as both the HttpClient factory and the
 * message handler, so no network is used and each request's path and body are recorded. Each test
 * sets the response for one case: the codes file, sends that succeed and then fail, a 404 and a
 * thrown request during the connection check, and the offline FakeApiAccess. A counter on
 * ConnectionStateChanged shows how often the connection state flips.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FFXIVMarketSenseLib.Models;
using FFXIVMarketSenseLib.Options;
using FFXIVMarketSenseLib.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace FFXIVMarketSense.Tests
{
    public class ApiAccessTests
    {
        /// <summary>
        /// Answers every request with the test's response and records what was asked.
        /// </summary>
        private class Responder : HttpMessageHandler, IHttpClientFactory
        {
            public Func<HttpResponseMessage> Respond { get; set; } = () => new HttpResponseMessage(HttpStatusCode.OK);
            public List<(string Path, string Body)> Requests { get; } = new List<(string, string)>();

            /// <summary>
            /// disposeHandler false keeps the shared responder usable when a created client is
            /// disposed, so every client records into the same list.
            /// </summary>
            public HttpClient CreateClient(string name) => new HttpClient(this, false) { BaseAddress = new Uri("http://127.0.0.1/") };

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // A request without content records a null body.
                Requests.Add((request.RequestUri.AbsolutePath, request.Content == null ? null : await request.Content.ReadAsStringAsync()));
                return Respond();
            }
        }

        private readonly Responder responder = new Responder();
        private readonly ApiAccess api;
        /// <summary>
        /// xUnit builds a new class instance for each test, so this count starts at 0 in every
        /// test.
        /// </summary>
        private int stateChanges;

        public ApiAccessTests()
        {
            api = new ApiAccess(NullLogger<ApiAccess>.Instance, responder, Options.Create(new ApiAccessOptions { Uri = new Uri("http://127.0.0.1/") }));
            api.ConnectionStateChanged += (sender, args) => stateChanges++;
        }

        [Fact]
        public async Task MessageCodesAreReadFromNameCodeLinesAndABadLineRejectsTheFile()
        {
            responder.Respond = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("StandardMessage1Type: 103\nCharacterNameStartIndex: 48\n") };
            // Each line is a name, a colon and an integer, so the two lines give a two-entry
            // dictionary.
            Assert.Equal(new Dictionary<string, int> { ["StandardMessage1Type"] = 103, ["CharacterNameStartIndex"] = 48 }, await api.GetMessageCodes());

            responder.Respond = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("StandardMessage1Type: 103\nCharacterNameStartIndex 48\n") };
            // The second line lacks its colon, and the whole read fails with ArgumentException
            // instead of returning the good first line.
            await Assert.ThrowsAsync<ArgumentException>(() => api.GetMessageCodes());
        }

        [Fact]
        public async Task SentMessagesSetTheConnectionStateAndAnErrorStatusClearsIt()
        {
            var message = new Message("Adamantoise", "Example", Guid.NewGuid(), Guid.NewGuid(), 103, 1, "AQID", 1);

            // Two successful sends flip the state only once, from not connected to connected, so
            // the event fires on a change and not on every send.
            Assert.True(await api.SendData(message));
            Assert.True(await api.SendData(message));
            Assert.True(api.Connected);
            Assert.Equal(1, stateChanges);
            // The message is posted to /api/scraper/Message with its ToJson form as the body.
            Assert.Equal(("/api/scraper/Message", message.ToJson()), responder.Requests[0]);

            // A 500 answer makes SendData return false and flips the state back, which raises the
            // second event.
            responder.Respond = () => new HttpResponseMessage(HttpStatusCode.InternalServerError);
            Assert.False(await api.SendData(message));
            Assert.False(api.Connected);
            Assert.Equal(2, stateChanges);
        }

        [Fact]
        public async Task TheConnectionCheckCountsNotFoundAsSuccessAndAFailedRequestAsNoAnswer()
        {
            // A 404 still counts as an answer: Success and Connected are true, and the status is
            // reported as 404.
            responder.Respond = () => new HttpResponseMessage(HttpStatusCode.NotFound);
            var notFound = await api.CheckConnection(Guid.NewGuid(), 1);
            Assert.True(notFound.Success && api.Connected);
            Assert.Equal(404, notFound.StatusCode);

            // A thrown request leaves no status to report, so StatusCode is 0, with Success and
            // Connected both false.
            responder.Respond = () => throw new HttpRequestException("refused");
            var failed = await api.CheckConnection(Guid.NewGuid(), 1);
            Assert.False(failed.Success || api.Connected);
            Assert.Equal(0, failed.StatusCode);
        }

        [Fact]
        public async Task TheOfflineApiConnectsOnItsFirstCheckAndHasNoCodes()
        {
            var fake = new FakeApiAccess(NullLogger<FakeApiAccess>.Instance);
            fake.ConnectionStateChanged += (sender, args) => stateChanges++;

            // The fake connects on its first check; the second check changes nothing, so only one
            // event is counted.
            await fake.CheckConnection(Guid.NewGuid(), 1);
            await fake.CheckConnection(Guid.NewGuid(), 1);

            Assert.True(fake.Connected);
            Assert.Equal(1, stateChanges);
            // The fake has no codes to serve.
            await Assert.ThrowsAsync<NotSupportedException>(() => fake.GetMessageCodes());
        }
    }
}
