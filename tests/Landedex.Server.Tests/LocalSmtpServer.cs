/*
 * Runs an in-process SMTP server on a free loopback port and exposes the first message it receives
 * as a parsed MimeMessage. The store accepts every message but keeps only the first one in a task
 * that completes once. SetServerEmailSettings points the server's e-mail settings at this port,
 * Received waits up to 30 seconds for the message, and Dispose cancels the token the server was
 * started with.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Landedex.Models;
using Landedex.Services;
using MimeKit;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace Landedex.Server.Tests
{
    /// <summary>
    /// An SMTP server on a free localhost port that tells the first message it is sent.
    /// </summary>
    public sealed class LocalSmtpServer : IDisposable
    {
        readonly Store store = new Store();
        readonly CancellationTokenSource stop = new CancellationTokenSource();

        class Store : MessageStore
        {
            public readonly TaskCompletionSource<MimeMessage> Received = new TaskCompletionSource<MimeMessage>();

            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                // TrySetResult does not throw when a second message arrives, so only the first is
                // kept and every message is still answered with OK.
                Received.TrySetResult(MimeMessage.Load(new MemoryStream(buffer.ToArray())));
                return Task.FromResult(SmtpResponse.Ok);
            }
        }

        public LocalSmtpServer()
        {
            Port = LocalServers.FreePort();

            var provider = new SmtpServer.ComponentModel.ServiceProvider();
            provider.Add(store);
            var options = new SmtpServerOptionsBuilder().ServerName("localhost").Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, Port))).Build();
            // The server runs in the background. Its task is never awaited, and it stops when
            // Dispose cancels the token.
            _ = new SmtpServer.SmtpServer(options, provider).StartAsync(stop.Token);
        }

        public int Port { get; }

        /// <summary>Points the server's e-mail settings at this server.</summary>
        public void SetServerEmailSettings(ILifetimeScope scope)
        {
            scope.Resolve<ISystemSettingsService>().UpdateEmailSettings(new EmailSystemSettingsModel
            {
                Settings = new EmailSystemSettings { Method = "smtp", NotificationsEmail = "ci@localhost", NotificationsName = "LandeDex CI" },
                SmtpSettings = new SmtpEmailSystemSettings { SmtpHost = "127.0.0.1:" + Port }
            });
        }

        /// <summary>The first message, within 30 seconds.</summary>
        public Task<MimeMessage> Received => store.Received.Task.WaitAsync(TimeSpan.FromSeconds(30));

        public void Dispose()
        {
            stop.Cancel();
        }
    }
}
