// Stand-in for Photon's LoadBalancingClient (Photon.Realtime): the local client's connection state, its room,
// the registered callback targets and the EventReceived event. Nothing goes over a network: the
// PUN stand-in (PhotonStandIn) drives it in one process.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class LoadBalancingClient
    {
        private readonly List<object> callbackTargets = new List<object>();

        /// <summary>Raised for every event this client receives.</summary>
        public event Action<EventData> EventReceived;

        public bool IsConnected { get; internal set; }

        public bool IsConnectedAndReady => IsConnected;

        public bool InRoom => IsConnected && CurrentRoom != null;

        public Room CurrentRoom { get; internal set; }

        public Player LocalPlayer { get; internal set; } = new Player(string.Empty, -1, true, null);

        public string NickName
        {
            get => LocalPlayer.NickName;
            set => LocalPlayer.NickName = value;
        }

        public string UserId
        {
            get => LocalPlayer.UserId;
            set => LocalPlayer.UserId = value;
        }

        public string CloudRegion { get; internal set; }

        public void AddCallbackTarget(object target)
        {
            if (target != null && !callbackTargets.Contains(target)) callbackTargets.Add(target);
        }

        public void RemoveCallbackTarget(object target) => callbackTargets.Remove(target);

        /// <summary>Calls each registered target of that callback kind; one failing target does not stop the rest.</summary>
        internal void Dispatch<T>(Action<T> callback) where T : class
        {
            foreach (T target in callbackTargets.OfType<T>().ToList())
            {
                if (!callbackTargets.Contains(target)) continue;
                try { callback(target); }
                catch (Exception ex) { Console.Error.WriteLine($"Photon callback {typeof(T).Name} on {target} failed: {ex}"); }
            }
        }

        /// <summary>Hands a received event to EventReceived and to every IOnEventCallback target.</summary>
        internal void Receive(EventData data)
        {
            if (EventReceived != null)
            {
                foreach (Action<EventData> handler in EventReceived.GetInvocationList().Cast<Action<EventData>>())
                {
                    try { handler(data); }
                    catch (Exception ex) { Console.Error.WriteLine($"Photon event {data.Code} handler failed: {ex}"); }
                }
            }
            Dispatch<IOnEventCallback>(target => target.OnEvent(data));
        }
    }
}
