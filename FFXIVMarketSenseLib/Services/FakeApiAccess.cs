/*
 * Stands in for the HTTP API without any network access: every send only writes the message to the
 * debug log and reports success, CheckConnection always answers 200 and marks the instance
 * connected, and GetMessageCodes throws NotSupportedException.
 */
using FFXIVMarketSenseLib.Interfaces;
using FFXIVMarketSenseLib.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FFXIVMarketSenseLib.Services
{
    public class FakeApiAccess : IApiAccess
    {
        private ILogger _logger;

        public FakeApiAccess(ILogger<FakeApiAccess> logger)
        {
            _logger = logger;
        }

        public bool Connected { get; private set; } = false;

        /// <summary>
        /// A new loopback Uri is built on each read.
        /// </summary>
        public Uri WebsiteUri => new Uri("http://127.0.0.1");

        public event EventHandler ConnectionStateChanged;

        protected virtual void OnConnectionStateChanged(EventArgs args)
        {
            ConnectionStateChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Logs the header, then each child message, and always reports true.
        /// </summary>
        public Task<bool> SendData(ComplexMessage message)
        {
            _logger.LogDebug($"{message.Header.Server}, {message.Header.MessageType}: {message.Header.Data}");

            foreach (var msg in message.Messages)
            {
                _logger.LogDebug($"{msg.Server}, {msg.MessageType}: {msg.Data}");
            }

            return Task.FromResult(true);
        }

        public Task<bool> SendData(Message message)
        {
            _logger.LogDebug($"{message.MessageType}: {message.Data}");

            return Task.FromResult(true);
        }

        public Task SendMessageBundle(MessageBundle bundle)
        {
            _logger.LogDebug(JsonConvert.SerializeObject(bundle));

            // Task.FromResult(true) serves as an already completed Task.
            return Task.FromResult(true);
        }

        public Task<CheckConnectionResponseModel> CheckConnection(Guid guid, int applicationVersion)
        {
            // Connected only moves from false to true, so ConnectionStateChanged fires on the
            // first call and never again; nothing in this class sets it back to false.
            if (!Connected)
            {
                Connected = true;
                OnConnectionStateChanged(EventArgs.Empty);
            }
            _logger.LogDebug($"{applicationVersion}:{guid}");

            return Task.FromResult(new CheckConnectionResponseModel
            {
                Response = "YAY",
                StatusCode = 200,
                Success = true
            });
        }

        public Task<IDictionary<string, int>> GetMessageCodes()
        {
            throw new NotSupportedException();
        }
    }
}
