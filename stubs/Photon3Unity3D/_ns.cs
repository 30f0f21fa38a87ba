namespace ExitGames.Client.Photon { internal class __Placeholder {} }
