/*
 * Declares the client side of a remote service: connection status with a change event, a
 * connection check by GUID and application version, sending messages singly or in bundles, and
 * fetching message codes.
 */
using FFXIVMarketSenseLib.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FFXIVMarketSenseLib.Interfaces
{
    public interface IApiAccess
    {
        bool Connected { get; }

        event EventHandler ConnectionStateChanged;


        Task<CheckConnectionResponseModel> CheckConnection(Guid guid, int applicationVersion);

        Uri WebsiteUri { get; }
        /// <summary>
        /// Both SendData overloads return a bool result, while SendMessageBundle returns a plain
        /// Task with no result value.
        /// </summary>
        Task<bool> SendData(ComplexMessage message);
        Task<bool> SendData(Message message);
        Task SendMessageBundle(MessageBundle bundle);
        Task<IDictionary<string,int>> GetMessageCodes();
    }
}
