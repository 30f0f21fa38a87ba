// Stand-in for Photon's SendOptions (ExitGames.Client.Photon): whether a message is sent reliably.
namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };

        public bool Reliability { get; set; }

        public byte Channel;
    }
}
