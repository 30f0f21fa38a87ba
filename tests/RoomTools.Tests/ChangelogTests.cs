/*
 * Checks the changelog parser against the embedded changelog, the dotted-version comparison, the
 * unread rule, and the update check against a local HTTP server. PackageServer must exist before
 * the ChangelogUpdateCheck makes its request, because it points StandInWeb's host variable at
 * itself and records every request path; Dispose puts the variable back. Complete waits for the
 * answers and then runs one frame, and the check's result is read only after that frame.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using RoomTools.Features.Changelog;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RoomTools.Tests;

public class ChangelogTests
{
    [Fact]
    public void EmbeddedChangelogParsesWithThePluginVersionAsItsEntry()
    {
        var document = new ChangelogDocument("0.0.1");

        ChangelogEntry entry = Assert.Single(document.Entries);
        Assert.Equal("0.0.1", entry.version);
        Assert.NotEmpty(entry.date);
        ChangelogSection section = Assert.Single(entry.sections);
        Assert.Equal("added", section.kind);
        Assert.NotEmpty(section.items);
        Assert.All(section.items, item => Assert.False(string.IsNullOrWhiteSpace(item.zh) || string.IsNullOrWhiteSpace(item.en)));
    }

    [Fact]
    public void IsNewerComparesDottedNumbersAndRejectsWhatItCannotRead()
    {
        // Parts compare as numbers, so 10 beats 9 in the second part even though "1.10" sorts
        // before "1.9" as text.
        Assert.True(ChangelogDocument.IsNewer("1.10.0", "1.9.3"));
        Assert.False(ChangelogDocument.IsNewer("1.9.3", "1.10.0"));
        // Equal versions are not newer even when one has an extra zero part; a suffix, five parts
        // or an empty side all give false.
        Assert.False(ChangelogDocument.IsNewer("1.2", "1.2.0"));
        Assert.False(ChangelogDocument.IsNewer("1.3-beta", "1.2"));
        Assert.False(ChangelogDocument.IsNewer("1.2.3.4.5", "1.2"));
        Assert.False(ChangelogDocument.IsNewer("1.0", ""));
    }

    [Fact]
    public void IsUnreadOnlyOnceAPageWasSeenAndTheVersionMovedOn()
    {
        // With no seen version stored, nothing counts as unread; an older stored version counts,
        // an equal one does not.
        Assert.False(ChangelogDocument.IsUnread("", "0.0.2"));
        Assert.True(ChangelogDocument.IsUnread("0.0.1", "0.0.2"));
        Assert.False(ChangelogDocument.IsUnread("0.0.2", "0.0.2"));
    }

    [Fact]
    public void UpdateCheckTakesANewerVersionFromTheServerAndAsksOnce()
    {
        using var server = new PackageServer(HttpStatusCode.OK, "{\"latest\":{\"version_number\":\"0.0.2\"},\"versions\":[{\"version_number\":\"0.0.1\"}]}");
        var check = new ChangelogUpdateCheck("0.0.1");

        // Two requests, yet the server logs a single path, so the check asks only once per
        // instance.
        check.Request();
        check.Request();
        Complete();

        // The version comes from the latest field, not from the versions list.
        Assert.True(check.HasUpdate);
        Assert.Equal("0.0.2", check.LatestVersion);
        Assert.Equal(new[] { "/api/experimental/package/exampleteam/RoomTools/" }, server.Paths);
    }

    [Fact]
    public void FailedUpdateCheckLeavesTheVersionEmpty()
    {
        // A 503 answer has its body ignored, so the version stays empty even though the body names
        // a higher one.
        using var server = new PackageServer(HttpStatusCode.ServiceUnavailable, "{\"version_number\":\"9.9.9\"}");
        var check = new ChangelogUpdateCheck("0.0.1");

        check.Request();
        Complete();

        Assert.Single(server.Paths);
        Assert.Equal(string.Empty, check.LatestVersion);
        Assert.False(check.HasUpdate);
    }

    /// <summary>Waits for the answers, then runs the frame that delivers them.</summary>
    private static void Complete()
    {
        Assert.True(StandInWeb.WaitForResponses(TimeSpan.FromSeconds(10)));
        StandInPlayer.Frame();
    }

    /// <summary>Answers every request on a free local port with one status and body; the web stand-in is pointed at it.</summary>
    internal sealed class PackageServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Task serving;
        private readonly string previousHost = Environment.GetEnvironmentVariable(StandInWeb.HostVariable);

        internal PackageServer(HttpStatusCode status, string body)
        {
            // Binding port 0 lets the system pick a free port; the probe is stopped so that the
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Environment.SetEnvironmentVariable(StandInWeb.HostVariable, $"http://127.0.0.1:{port}");
            serving = Task.Run(async () =>
            {
                // Stopping the listener makes the pending GetContextAsync throw, and the catch
                // ends the loop.
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // Paths is filled on a pool thread while the test thread reads it, hence the
                    // lock.
                    lock (Paths) Paths.Add(context.Request.Url.AbsolutePath);
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = (int)status;
                    context.Response.OutputStream.Write(bytes);
                    context.Response.Close();
                }
            });
        }

        internal System.Collections.Generic.List<string> Paths { get; } = new();

        public void Dispose()
        {
            // Restores the earlier value, and a null earlier value removes the variable; then
            // waits at most five seconds for the serving loop to end.
            Environment.SetEnvironmentVariable(StandInWeb.HostVariable, previousHost);
            listener.Stop();
            serving.Wait(TimeSpan.FromSeconds(5));
        }
    }
}
