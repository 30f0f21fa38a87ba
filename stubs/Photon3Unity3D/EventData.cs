// Stand-in for Photon's EventData (ExitGames.Client.Photon): one received event, its code, sender and content.
namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;

        /// <summary>The actor number of the sender (0 for the server).</summary>
        public int Sender { get; internal set; }

        public object CustomData { get; internal set; }

        internal EventData(byte code, int sender, object customData)
        {
            Code = code;
            Sender = sender;
            CustomData = customData;
        }

        public override string ToString() => $"Event {Code} from {Sender}";
    }
}
