// Stand-in for BepInEx's input abstraction (UnityInput, IInputSystem): reads the engine's legacy
// input, so keys pressed on the stand-in keyboard are seen here for that frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx
{
    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
        bool GetKeyUp(KeyCode key);
        IEnumerable<KeyCode> SupportedKeyCodes { get; }
    }

    public static class UnityInput
    {
        public static IInputSystem Current { get; } = new LegacyInputSystem();

        private sealed class LegacyInputSystem : IInputSystem
        {
            private static readonly KeyCode[] Keys = Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().Distinct().ToArray();

            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
            public bool GetKeyUp(KeyCode key) => Input.GetKeyUp(key);
            public IEnumerable<KeyCode> SupportedKeyCodes => Keys;
        }
    }
}
