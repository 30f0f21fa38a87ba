/*
 * Fetches the package metadata once per instance and keeps the first version_number found in the
 * response body as LatestVersion. Request returns at once, and the value is assigned in the
 * completion callback. Until then LatestVersion stays empty and HasUpdate stays false, and a
 * failed request leaves them that way.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace RoomTools.Features.Changelog
{
    // Asks Thunderstore once per session whether a newer release exists. Best effort only:
    // offline or rate-limited we say nothing.
    internal sealed class ChangelogUpdateCheck
    {
        private const string PackageUrl = "https://thunderstore.io/api/experimental/package/exampleteam/RoomTools/";
        private const int TimeoutSeconds = 10;

        /// <summary>
        /// Only the first match in the body is used; no other field of the response is examined.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex("\"version_number\"\\s*:\\s*\"([^\"]+)\"");

        private readonly string currentVersion;
        private bool requested;

        internal ChangelogUpdateCheck(string currentVersion)
        {
            this.currentVersion = currentVersion;
        }

        internal string LatestVersion { get; private set; } = string.Empty;

        internal bool HasUpdate => LatestVersion.Length > 0 && ChangelogDocument.IsNewer(LatestVersion, currentVersion);

        internal void Request()
        {
            if (requested)
            {
                return;
            }

            // Set before sending, so a failed or timed-out request is never retried by this
            // instance.
            requested = true;
            var request = UnityWebRequest.Get(PackageUrl);
            request.timeout = TimeoutSeconds;
            request.SendWebRequest().completed += _ =>
            {
                if (request.result == UnityWebRequest.Result.Success)
                {
                    LatestVersion = Parse(request.downloadHandler.text);
                }

                // Disposed inside the callback, after the body text has been read.
                request.Dispose();
            };
        }

        private static string Parse(string body)
        {
            var match = VersionPattern.Match(body);
            return match.Success ? match.Groups[1].Value : string.Empty;
        }
    }
}
