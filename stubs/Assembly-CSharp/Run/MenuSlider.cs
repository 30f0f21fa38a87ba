// Stand-in for the game's MenuSlider: a slider of a menu page, whose value (0 to 1) follows the mouse while the left button holds it.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MenuSlider : MonoBehaviour
{
    public MenuPage parentPage;
    public float value;
    public Action<float> onChange;
    private bool dragging;

    private void Update() => PointerLogic();

    /// <summary>Grabs the slider under the mouse and moves it along with the mouse.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PointerLogic()
    {
        var rect = (RectTransform)transform;
        if (!dragging && Input.GetMouseButtonDown(0) && parentPage && SemiFunc.UIMouseHover(parentPage, rect, name)) dragging = true;
        if (!Input.GetMouseButton(0)) dragging = false;
        if (!dragging) return;
        Vector2 corner = SemiFunc.UIGetRectTransformPositionOnScreen(rect, true);
        float width = rect.rect.width * rect.lossyScale.x;
        if (width > 0f) SetValue((Input.mousePosition.x - corner.x) / width);
    }

    public void SetValue(float newValue)
    {
        newValue = Mathf.Clamp01(newValue);
        if (Mathf.Approximately(newValue, value)) return;
        value = newValue;
        onChange?.Invoke(value);
    }
}
