/*
 * Contracts for getting a disposable socket for a given address and for reading from it into a
 * byte buffer, either the whole buffer or a slice given by offset and size.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Contracts;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace NetworkTrafficAnalyzer
{
    public interface ISocketProvider
    {
        ISocket GetSocket(IPAddress address);
    }

    public interface ISocket : IDisposable
    {
        int Receive(byte[] buffer);

        int Receive(byte[] buffer, int offset, int size);
    }
}
