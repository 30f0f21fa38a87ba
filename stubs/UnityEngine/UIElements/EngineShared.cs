// Stand-in for the engine's TextAnchor, FontStyle and ScriptableObject, which UI styles and panel
// settings use; the engine stand-in declares the same types (Text.cs, Resources.cs), and this file
// gives way to those when the two are put together.
using System;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight,
        MiddleLeft, MiddleCenter, MiddleRight,
        LowerLeft, LowerCenter, LowerRight,
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    /// <summary>An asset object made in code; it lives in the object registry until destroyed.</summary>
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = string.Empty;
            return instance;
        }
    }
}
