// Stand-in for the game's MenuScrollBox: a scrolling area of a menu page whose content moves with the scroll input while the mouse is over it.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MenuScrollBox : MonoBehaviour
{
    public MenuPage parentPage;
    public RectTransform scroller;
    public float scrollAmount;
    public float scrollHeight;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!scroller || !parentPage || !InputManager.instance || !SemiFunc.UIMouseHover(parentPage, (RectTransform)transform, name)) return;
        scrollAmount = Mathf.Clamp(scrollAmount - InputManager.instance.GetScrollY() * 20f, 0f, Mathf.Max(0f, scrollHeight));
        scroller.anchoredPosition = new Vector2(scroller.anchoredPosition.x, scrollAmount);
    }
}
