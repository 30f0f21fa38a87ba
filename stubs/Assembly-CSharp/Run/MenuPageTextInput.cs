// Stand-in for the game's text input pop-up page: asks for a line of text, which the keyboard's typing adds to; confirming closes it and hands the text on, cancelling just closes it; menu text input is active while it is open.
using UnityEngine;
using UnityEngine.Events;

public partial class MenuPageTextInput : MenuPage
{
    public Color headerColor = Color.white;
    public string bodyText = string.Empty;
    public string inputText = string.Empty;
    public UnityAction<string> confirmEvent;

    protected override void Awake()
    {
        base.Awake();
        Button("Cancel", "Cancel", new Vector2(380f, 160f), Cancel);
        Button("Confirm", "Confirm", new Vector2(600f, 160f), Confirm);
    }

    private void LateUpdate()
    {
        if (MenuManager.instance && MenuManager.instance.CurrentPage == this) inputText += Input.inputString;
    }

    private void OnEnable()
    {
        if (MenuManager.instance) MenuManager.instance.textInputActive = true;
    }

    private void OnDisable()
    {
        if (MenuManager.instance) MenuManager.instance.textInputActive = false;
    }

    /// <summary>Closes the pop-up, then hands the text to the confirm event.</summary>
    public void Confirm()
    {
        UnityAction<string> confirm = confirmEvent;
        string text = inputText;
        Cancel();
        confirm?.Invoke(text);
    }

    public void Cancel()
    {
        if (MenuManager.instance) MenuManager.instance.textInputActive = false;
        MenuManager.instance.PageReactivatePageUnderThisPage(this);
        PageStateSet(PageState.Closing);
    }
}
