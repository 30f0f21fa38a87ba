// Stand-in for the engine's application facts (UnityEngine.Application): focus and opened links go
// through StandInApplication; persistentDataPath is the folder that the environment variable
// UNITY_PERSISTENT_DATA_PATH names, or StandInPlayer/PersistentData under the temp folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static partial class Application
    {
        public static bool isFocused => StandInApplication.Focused;

        /// <summary>The folder for saved data; made when it is missing.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(StandInApplication.PersistentDataVariable);
                if (string.IsNullOrEmpty(path)) path = Path.Combine(Path.GetTempPath(), "StandInPlayer", "PersistentData");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>Nothing is opened: the link is recorded in StandInApplication.OpenedUrls.</summary>
        public static void OpenURL(string url) => StandInApplication.Opened.Add(url);
    }

    /// <summary>Not part of the engine: the stand-in's window focus and the links the program opened.</summary>
    public static class StandInApplication
    {
        public const string PersistentDataVariable = "UNITY_PERSISTENT_DATA_PATH";

        internal static readonly List<string> Opened = new List<string>();

        static StandInApplication() => StandInPlayer.ResetHooks += () =>
        {
            Focused = true;
            Opened.Clear();
        };

        public static bool Focused { get; set; } = true;

        public static IReadOnlyList<string> OpenedUrls => Opened;
    }
}
