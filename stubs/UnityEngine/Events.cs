// Stand-in for the engine's event delegates (UnityEngine.Events).
namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
}
