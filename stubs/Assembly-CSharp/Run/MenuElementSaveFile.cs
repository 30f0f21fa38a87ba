// Stand-in for the game's MenuElementSaveFile: one save slot's row on the saves page (its name, team and level); clicking it (the left mouse button over it, or directly) selects the slot.
using System.Collections.Generic;
using UnityEngine;

public partial class MenuElementSaveFile : MonoBehaviour
{
    public string saveFileName;
    public string saveFileTeamName;
    public string saveFileLevel;
    public List<string> saveFileBackups = new List<string>();
    public MenuPageSaves parentPage;

    private void Update()
    {
        if (parentPage && Input.GetMouseButtonDown(0) && SemiFunc.UIMouseHover(parentPage, (RectTransform)transform, name)) OnClick();
    }

    /// <summary>Selects this slot on its page.</summary>
    public void OnClick()
    {
        if (parentPage) parentPage.SaveFileSelected(this);
    }
}
