/*
 * Sends scraped game messages and message bundles as JSON HTTP POSTs, checks that the API answers,
 * and downloads a table of message codes. Each call takes a fresh client from the injected factory
 * by one fixed name, and the relative paths used here resolve against that client's base address.
 * The two SendData overloads and CheckConnection write their outcome into Connected, whose setter
 * raises ConnectionStateChanged only on a real change. SendMessageBundle and GetMessageCodes never
 * touch Connected.
 */
using FFXIVMarketSenseLib.Interfaces;
using FFXIVMarketSenseLib.Models;
using FFXIVMarketSenseLib.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace FFXIVMarketSenseLib.Services
{
    public class ApiAccess : IApiAccess
    {
        private readonly ILogger _logger;
        private readonly IHttpClientFactory _httpFactory;

        /// <summary>
        /// Starts false, so the first successful call raises ConnectionStateChanged once.
        /// </summary>
        private bool connected = false;

        public bool Connected
        {
            get
            {
                return connected;
            }
            private set
            {
                // Repeated results do not refire the event: setting false, true, true, false from
                // the start raises it twice, once per change.
                if (connected != value)
                {
                    connected = value;
                    OnConnectionStateChanged(new System.EventArgs());
                }
            }
        }

        public Uri WebsiteUri { get; }

        /// <summary>
        /// Every request below calls this rather than keeping a client of its own.
        /// </summary>
        public HttpClient GetClient()
        {
            return _httpFactory.CreateClient("FFXIVMarketSenseApiAccess");
        }

        public event System.EventHandler ConnectionStateChanged;

        public ApiAccess(ILogger<ApiAccess> logger, IHttpClientFactory httpClientFactory, IOptions<ApiAccessOptions> baseUri)
        {
            _logger = logger;
            _httpFactory = httpClientFactory;
            WebsiteUri = baseUri.Value.Uri;
        }

        /// <summary>
        /// Posts a header plus its child messages as one JSON body. Returns true only for a success
        /// status; a failing status, an HttpRequestException or a SocketException all end with
        /// Connected false and a false result. Other exceptions, such as the cancellation from an
        /// HttpClient timeout, propagate with Connected unchanged.
        /// </summary>
        public async Task<bool> SendData(ComplexMessage message)
        {
            _logger.LogDebug($"Sending message {message.Header.MessageType}");

            try
            {
                var json = ComplexMessage.ToJson(message.Header, message.Messages);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await GetClient().PostAsync("/api/Scraper/CMessage", content);
                if (response.IsSuccessStatusCode)
                {
                    _logger.LogDebug($"Message {message.Header.MessageType} send successful: {response.StatusCode}");
                }
                else
                {
                    _logger.LogError($"Message send failed: {response.StatusCode}");
                }

                // One assignment updates Connected, possibly raising the event, and supplies the
                // return value.
                return Connected = response.IsSuccessStatusCode;
            }
            catch (HttpRequestException e)
            {
                _logger.LogError($"Message send failed. {nameof(HttpRequestException)}: {e.InnerException}");
            }
            catch (SocketException e)
            {
                _logger.LogError($"Message send failed. Socket Exception: {e.InnerException}");
            }

            // Reached only from the catch blocks, since the try always returns.
            Connected = false;
            return false;
        }

        /// <summary>
        /// Same flow as the ComplexMessage overload, for a single message posted to its own
        /// endpoint.
        /// </summary>
        public async Task<bool> SendData(Message message)
        {
            _logger.LogDebug($"Sending message {message.MessageType}");

            try
            {
                var content = new StringContent(message.ToJson(), Encoding.UTF8, "application/json");
                var response = await GetClient().PostAsync("/api/scraper/Message", content);
                if (response.IsSuccessStatusCode)
                {
                    _logger.LogDebug($"Message {message.MessageType} send successful: {response.StatusCode}");
                }
                else
                {
                    _logger.LogError($"Message send failed: {response.StatusCode}");
                }

                return Connected = response.IsSuccessStatusCode;
            }
            catch (HttpRequestException e)
            {
                _logger.LogError($"Message send failed. {nameof(HttpRequestException)}: {e.InnerException}");
            }
            catch (SocketException e)
            {
                _logger.LogError($"Message send failed. Socket Exception: {e.InnerException}");
            }

            Connected = false;
            return false;
        }

        /// <summary>
        /// Posts the guid and version both in the query string and in a JSON body. A success status
        /// or a 404 sets Connected true and returns the body and status. Any other status returns
        /// Success false with body and status, leaving Connected as it was. Only the caught
        /// exceptions set Connected false.
        /// </summary>
        public async Task<CheckConnectionResponseModel> CheckConnection(Guid guid, int applicationVersion)
        {
            HttpResponseMessage apiCall = null;
            _logger.LogDebug("Checking connection to api.");

            try
            {
                // Doubled braces are literal braces: version 5 gives { "clientId":"…",
                // "appVersion":"5"}, the version sent as a JSON string.
                var content = new StringContent(
                    $"{{ \"clientId\":\"{guid}\", \"appVersion\":\"{applicationVersion}\"}}",
                    Encoding.UTF8,
                    "application/json");

                apiCall = await GetClient()
                        .PostAsync($"/api/Identification?guid={guid}&version={applicationVersion}", content)
                        .ConfigureAwait(false);

                // A 404 still shows the server answered, so it counts as connected.
                if (apiCall.IsSuccessStatusCode || apiCall.StatusCode == HttpStatusCode.NotFound)
                {
                    Connected = true;
                    var response = new CheckConnectionResponseModel()
                    {
                        Success = true,
                        Response = await apiCall.Content.ReadAsStringAsync(),
                        StatusCode = (int)apiCall.StatusCode
                    };
                    _logger.LogDebug($"Connected: {apiCall.StatusCode}");
                    return response;
                }
                else
                {
                    return new CheckConnectionResponseModel()
                    {
                        Success = false,
                        Response = await apiCall.Content.ReadAsStringAsync(),
                        StatusCode = (int)apiCall.StatusCode
                    };
                }
            }
            catch (HttpRequestException e)
            {
                // apiCall is still null when the post itself threw, hence the null-conditional.
                _logger.LogError($"Error in HttpRequest {apiCall?.StatusCode}. {e.Message}");
                Connected = false;
            }
            catch (SocketException e)
            {
                _logger.LogError("SocketException: " + e.Message);
                Connected = false;
            }

            // StatusCode 0 and a null Response mark that no HTTP response was obtained.
            return new CheckConnectionResponseModel()
            {
                Response = null,
                StatusCode = 0,
                Success = false
            };
        }

        protected virtual void OnConnectionStateChanged(System.EventArgs args)
        {
            ConnectionStateChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Failures are only logged: nothing is returned and Connected is untouched, so callers
        /// cannot tell whether the bundle arrived.
        /// </summary>
        public async Task SendMessageBundle(MessageBundle bundle)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(bundle), Encoding.UTF8, "application/json");
                var response = await GetClient().PostAsync("/api/Scraper/InventoryMessageBundle", content);
                if (response.IsSuccessStatusCode)
                {
                    _logger.LogDebug($"Inventory Bundle send successful: {response.StatusCode}");
                }
                else
                {
                    _logger.LogError($"Message send failed: {response.StatusCode}");
                }
            }
            catch (HttpRequestException e)
            {
                _logger.LogError($"Message send failed. {nameof(HttpRequestException)}: {e.InnerException}");
            }
            catch (SocketException e)
            {
                _logger.LogError($"Message send failed. Socket Exception: {e.InnerException}");
            }
        }

        /// <summary>
        /// Downloads lines of the form name: code and builds a dictionary. A failing status throws
        /// from EnsureSuccessStatusCode. The line "Trade: 12" maps "Trade" to 12, while "a:b:3",
        /// "x: y" or a line of only spaces rejects the whole file with ArgumentException.
        /// </summary>
        public async Task<System.Collections.Generic.IDictionary<string, int>> GetMessageCodes()
        {
            var client = GetClient();

            var response = await client.GetAsync("FFXIVMarketSenseMessageCodes.yml");
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();

            // Parse the messages in the message codes file.
            var messages = content.Split(new string[] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Split(':').ToArray());

            // Every line is checked before any is parsed, so no partial dictionary escapes; the
            // lazy query is enumerated again below.
            if (messages.Any(a => a.Length != 2 || !int.TryParse(a[1].Trim(), out _)))
            {
                throw new ArgumentException("Received unexpected message codes");
            }

            // A repeated name makes ToDictionary throw ArgumentException.
            return messages.ToDictionary(a => a[0].Trim(), a => int.Parse(a[1].Trim()));
        }
    }
}
