// Stand-in for Facepunch.Steamworks' SteamClient, SteamId and Friend (Steamworks): the signed-in account.
// The sign-in service is not rebuilt: SteamStandIn.SignIn sets the account.
namespace Steamworks
{
    public static class SteamClient
    {
        public static bool IsValid { get; internal set; }

        public static SteamId SteamId { get; internal set; }

        public static string Name { get; internal set; }
    }

    public struct SteamId
    {
        public ulong Value;

        public bool IsValid => Value != 0;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };

        public static implicit operator ulong(SteamId value) => value.Value;

        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public SteamId Id;

        public Friend(SteamId steamid) => Id = steamid;

        public string Name => SteamStandIn.NameOf(Id);

        public bool IsMe => Id.Value == SteamClient.SteamId.Value;

        public override string ToString() => $"{Name} ({Id})";
    }
}
