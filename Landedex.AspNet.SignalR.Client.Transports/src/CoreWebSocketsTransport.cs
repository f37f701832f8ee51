/*
 * Runs a SignalR client transport over a ClientWebSocket. OnStart stores the connection and its
 * data, links an internal cancellation source with the caller's disconnect token, and starts
 * PerformConnect on the thread pool. PerformConnect builds the connect URI, copies the connection
 * headers, opens the socket and then stays in ReceiveMessages. ReceiveMessages joins each
 * message's frames into one UTF-8 string for ProcessResponse. Send writes text frames on the
 * socket PerformConnect created, and LostConnection, OnStartFailed and Dispose stop the work by
 * cancelling the internal source.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Http;
using Microsoft.AspNet.SignalR.Client.Infrastructure;
using Microsoft.AspNet.SignalR.Client.Transports;

namespace Landedex.AspNet.SignalR.Client.Transports
{
    public class CoreWebSocketsTransport : ClientTransportBase
    {
        /// <summary>
        /// Internal source that LostConnection and Dispose cancel, so the socket can be stopped
        /// without touching the caller's disconnect token.
        /// </summary>
        private CancellationTokenSource _webSocketTokenSource;
        /// <summary>
        /// Fires when either the internal source or the disconnect token is cancelled, and is
        /// shared by ConnectAsync, ReceiveAsync and SendAsync.
        /// </summary>
        private CancellationToken _token;
        private IConnection _connection;
        private string _connectionData;
        private ClientWebSocket _ws;
        /// <summary>
        /// Stays 0 until the first Dispose(true), which swaps it to 1 with Interlocked.Exchange so
        /// the cleanup runs only once even across threads.
        /// </summary>
        private int _disposed;

        public CoreWebSocketsTransport()
            : this(new DefaultHttpClient())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CoreWebSocketsTransport" /> class.
        /// </summary>
        /// <param name="httpClient">The HTTP client.</param>
        public CoreWebSocketsTransport(IHttpClient httpClient) : base(httpClient, "webSockets")
        {
        }

        public override bool SupportsKeepAlive
        {
            get
            {
                return true;
            }
        }

        protected override void OnStart(IConnection connection, string connectionData, CancellationToken disconnectToken)
        {
            _connection = connection;
            _connectionData = connectionData;

            _webSocketTokenSource = new CancellationTokenSource();
            var webSocketTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_webSocketTokenSource.Token, disconnectToken);

            _token = webSocketTokenSource.Token;

#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
            // Not awaited, so OnStart returns at once; any connect or receive failure is reported
            // later through TryFailStart inside PerformConnect.
            Task.Run(() => PerformConnect());
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
        }

        private async Task PerformConnect()
        {
            try
            {
                var parameters = UrlBuilder.BuildConnect(_connection, Name, _connectionData);
                var uri = UrlBuilder.ConvertToWebSocketUri(parameters);
                
                _connection.Trace(TraceLevels.Events, "WS Connecting to: {0}", uri);
                
                _ws = new ClientWebSocket();
                
                // Connection headers are copied onto the handshake request; a null or empty
                // collection sends none.
                if (_connection.Headers != null && _connection.Headers.Count > 0)
                {
                    foreach (var header in _connection.Headers)
                    {
                        _ws.Options.SetRequestHeader(header.Key, header.Value);
                    }
                }
                
                await _ws.ConnectAsync(uri, _token);
                await ReceiveMessages();
            }
            catch (TaskCanceledException)
            {               
                // Cancellation reports the failure with a null exception, while any other
                // exception is handed to TryFailStart as is.
                TryFailStart(null);
            }
            catch (Exception ex)
            {
                TryFailStart(ex);
            }
        }

        public override Task Send(IConnection connection, string data, string connectionData)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            // When the socket is not Open, the error goes to the connection's OnError and comes
            // back as a faulted task instead of a thrown exception.
            if (_ws.State != WebSocketState.Open)
            {
                var failureException = new InvalidOperationException("Data cannot be sent during WebSocket reconnect");
                connection.OnError(failureException);

                return Task.FromException(failureException);
            }

            // The whole string is encoded and sent as a single text frame with endOfMessage set.
            var buffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(data));
            return _ws.SendAsync(buffer, WebSocketMessageType.Text, endOfMessage: true, cancellationToken: _token);
        }

        private async Task ReceiveMessages()
        {
            // The token is only checked between messages; a cancel during ReceiveAsync throws
            // instead, and PerformConnect's handlers catch it.
            while (!_token.IsCancellationRequested)
            {
                var totalBytes = 0;
                var incomingMessage = new List<ArraySegment<byte>>();

                WebSocketReceiveResult receiveResult;
                do
                {
                    // A new 4 KB array is used for each frame because the segments kept in
                    // incomingMessage still point at earlier arrays; a 10000-byte message takes at
                    // least three reads (4096 + 4096 + 1808) and totalBytes adds their counts.
                    var buffer = new ArraySegment<byte>(new byte[1024 * 4]);
                    receiveResult = await _ws.ReceiveAsync(buffer, _token);

                    // A Close frame ends the receive loop. PerformConnect then returns normally,
                    // without calling TryFailStart.
                    if (receiveResult.MessageType == WebSocketMessageType.Close)
                    {
                        _connection.Trace(TraceLevels.Events, "WS: 'Close' message received");
                        return;
                    }

                    var messagePart = new ArraySegment<byte>(buffer.Array, 0, receiveResult.Count);
                    incomingMessage.Add(messagePart);
                    totalBytes += receiveResult.Count;
                }
                while (!receiveResult.EndOfMessage);

                var incomingData = new byte[totalBytes];
                // Every stored segment starts at offset 0 of its own array, so several parts are
                // appended one after another at bufferIndex; a single part is copied directly.
                if (incomingMessage.Count > 1)
                {
                    var bufferIndex = 0;
                    for (var i = 0; i < incomingMessage.Count; i++)
                    {
                        Buffer.BlockCopy(incomingMessage[i].Array, 0, incomingData, bufferIndex, incomingMessage[i].Count);
                        bufferIndex += incomingMessage[i].Count;
                    }
                }
                else
                {
                    Buffer.BlockCopy(incomingMessage[0].Array, incomingMessage[0].Offset, incomingData, 0, incomingMessage[0].Count);
                }
                incomingMessage.Clear();

                // Decoding only after the parts are joined keeps a multi-byte UTF-8 character that
                // is split across frames intact.
                var response = Encoding.UTF8.GetString(incomingData);
                ProcessResponse(_connection, response);
            }
        }

        public override void LostConnection(IConnection connection)
        {
            _connection.Trace(TraceLevels.Events, "WS: LostConnection");
            
            // Cancelling the internal source aborts the pending receive, so PerformConnect leaves
            // its loop through its catch handlers.
            if (_webSocketTokenSource != null)
            {
                _webSocketTokenSource.Cancel();
            }
        }

        protected override void OnStartFailed()
        {
            // Stop the web socket if it hasn't been stopped already
            Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A second or later call skips the cleanup and only reaches base.Dispose.
                if (Interlocked.Exchange(ref _disposed, 1) == 1)
                {
                    base.Dispose(disposing);

                    return;
                }

                // The source is cancelled first so pending socket operations stop, and only then
                // are the socket and the source disposed.
                if (_webSocketTokenSource != null)
                {
                    _webSocketTokenSource.Cancel();
                }
                if (_ws != null)
                {
                    _ws.Dispose();
                }
                if (_webSocketTokenSource != null)
                {
                    _webSocketTokenSource.Dispose();
                }
            }

            base.Dispose(disposing);
        }
    }
}
