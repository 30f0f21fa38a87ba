// Stand-in for the game's Module: one room of a generated level, with the sides on which it connects to its neighbours (a mega room has two openings per side) and whether it is the first room; the master sets the connections on every client.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class Module : MonoBehaviourPun
{
    public enum Type
    {
        Normal,
        Passage,
        DeadEnd,
        Extraction,
        Mega,
    }

    public Type type;

    /// <summary>True once the connections are set and the room's walls placed.</summary>
    private bool SetupDone;
    private bool First;

    private bool ConnectingTop;
    private bool ConnectingBottom;
    private bool ConnectingRight;
    private bool ConnectingLeft;

    private bool ConnectingTopRight;
    private bool ConnectingTopLeft;
    private bool ConnectingRightTop;
    private bool ConnectingRightBot;
    private bool ConnectingBottomRight;
    private bool ConnectingBottomLeft;
    private bool ConnectingLeftTop;
    private bool ConnectingLeftBot;

    /// <summary>The master sets a room's four connections (and whether it is the first room) on every client.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModuleConnectionSet(bool _top, bool _bottom, bool _right, bool _left, bool _first)
    {
        if (GameManager.Multiplayer() && photonView.ViewID != 0)
            photonView.RPC(nameof(ModuleConnectionSetRPC), RpcTarget.All, _top, _bottom, _right, _left, _first);
        else
            ModuleConnectionSetRPC(_top, _bottom, _right, _left, _first);
    }

    /// <summary>The master sets a mega room's eight connections (and whether it is the first room) on every client.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModuleConnectionSetMega(bool _topRight, bool _topLeft, bool _rightTop, bool _rightBot,
        bool _bottomRight, bool _bottomLeft, bool _leftTop, bool _leftBot, bool _first)
    {
        if (GameManager.Multiplayer() && photonView.ViewID != 0)
            photonView.RPC(nameof(ModuleConnectionSetMegaRPC), RpcTarget.All, _topRight, _topLeft, _rightTop, _rightBot,
                _bottomRight, _bottomLeft, _leftTop, _leftBot, _first);
        else
            ModuleConnectionSetMegaRPC(_topRight, _topLeft, _rightTop, _rightBot, _bottomRight, _bottomLeft, _leftTop, _leftBot, _first);
    }

    [PunRPC]
    public void ModuleConnectionSetRPC(bool _top, bool _bottom, bool _right, bool _left, bool _first)
    {
        ConnectingTop = _top;
        ConnectingBottom = _bottom;
        ConnectingRight = _right;
        ConnectingLeft = _left;
        First = _first;
        SetupDone = true;
    }

    [PunRPC]
    public void ModuleConnectionSetMegaRPC(bool _topRight, bool _topLeft, bool _rightTop, bool _rightBot,
        bool _bottomRight, bool _bottomLeft, bool _leftTop, bool _leftBot, bool _first)
    {
        ConnectingTopRight = _topRight;
        ConnectingTopLeft = _topLeft;
        ConnectingRightTop = _rightTop;
        ConnectingRightBot = _rightBot;
        ConnectingBottomRight = _bottomRight;
        ConnectingBottomLeft = _bottomLeft;
        ConnectingLeftTop = _leftTop;
        ConnectingLeftBot = _leftBot;
        ConnectingTop = _topRight || _topLeft;
        ConnectingBottom = _bottomRight || _bottomLeft;
        ConnectingRight = _rightTop || _rightBot;
        ConnectingLeft = _leftTop || _leftBot;
        First = _first;
        SetupDone = true;
    }
}
