// Stand-in for the game's MenuElementSaveFile: one save slot's row on the saves page (its name, team and level); clicking it selects the slot.
using System.Collections.Generic;
using UnityEngine;

public partial class MenuElementSaveFile : MonoBehaviour
{
    public string saveFileName;
    public string saveFileTeamName;
    public string saveFileLevel;
    public List<string> saveFileBackups = new List<string>();
    public MenuPageSaves parentPage;

    /// <summary>Selects this slot on its page.</summary>
    public void OnClick()
    {
        if (parentPage) parentPage.SaveFileSelected(this);
    }
}
