// Stand-in for the game's MenuButton: a button of a menu page: hovered when the mouse is over it on the current page, selected, and clicked with the left mouse button (or directly), which runs its action.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MenuButton : MonoBehaviour
{
    public string buttonText = string.Empty;
    public MenuPage parentPage;
    public Action onClick;
    public bool hovering;
    public bool selected;

    private void Update()
    {
        hovering = parentPage && SemiFunc.UIMouseHover(parentPage, (RectTransform)transform, name);
        if (!hovering) return;
        OnSelect();
        if (Input.GetMouseButtonDown(0)) ButtonClicked();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelect() => selected = true;

    /// <summary>Runs the button's action.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonClicked() => onClick?.Invoke();
}
