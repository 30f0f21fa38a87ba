using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using RoomTools.Localization;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Controls.Fields;

/// <summary>Single-button shortcut capture. Click to listen for the next key; click again or press
/// Escape to cancel; the stock TextField would accept pasted multi-character text.
/// <see cref="Poll"/> must be called every UI frame.</summary>
internal sealed class ShortcutCapture(UiText text)
{
    /// <summary>One fixed shortcut button a click can rebind; Prompt is the floating Press-a-key chip.</summary>
    private readonly record struct Binding(ConfigEntry<KeyboardShortcut> Setting, Button Button, Label Prompt, bool EitherAlt);

    private readonly UiText text = text;
    private readonly List<Binding> bindings = [];
    /// <summary>
    /// In active mode a capture is saved to a setting; in preview mode it goes to an unwired
    /// field's callback. Reset clears both, so at most one is ever set.
    /// </summary>
    private Binding? active;
    private Action<KeyCode?> preview;
    private Button capturingButton;
    private VisualElement captureRoot;
    private int startFrame;

    internal bool IsCapturing => active.HasValue || preview != null;

    /// <summary>An unwired fixed-size shortcut button for editable copies and settings previews.</summary>
    internal VisualElement CreateFixedField(string tooltip, KeyboardShortcut initialValue, Action<KeyboardShortcut> changed = null)
    {
        var (root, shortcut, prompt) = MakeFixedField(tooltip);
        var currentValue = initialValue;
        shortcut.text = text.ShortcutCaption(currentValue);
        shortcut.clicked += () =>
        {
            // This must be read before Reset clears capturingButton. Clicking the listening button
            // again only cancels.
            bool wasListening = capturingButton == shortcut;
            Reset();
            if (wasListening)
            {
                return;
            }
            // Reset calls this with null, which restores the caption and leaves currentValue
            // unchanged. Poll calls it with the captured key.
            preview = key =>
            {
                if (key is KeyCode value)
                {
                    currentValue = new KeyboardShortcut(value);
                    changed?.Invoke(currentValue);
                }
                shortcut.text = text.ShortcutCaption(currentValue);
                SetListening(shortcut, prompt, false);
            };
            StartListening(shortcut, prompt);
        };
        return root;
    }

    /// <summary>A fixed-size shortcut field whose captured value is persisted to setting.Value.
    /// eitherAlt=true additionally accepts Alt as a modifier, always displayed as "Alt".</summary>
    internal VisualElement CreateFixedField(string tooltip, ConfigEntry<KeyboardShortcut> setting, bool eitherAlt = false)
    {
        var (root, button, prompt) = MakeFixedField(tooltip);
        var binding = new Binding(setting, button, prompt, eitherAlt);
        // The bindings list only grows. Reset restores every caption, and the conflict check in
        // Poll spans all of them.
        bindings.Add(binding);
        RestoreCaption(binding);
        button.clicked += () =>
        {
            bool wasListening = capturingButton == button;
            Reset();
            if (wasListening)
            {
                return;
            }
            active = binding;
            StartListening(button, prompt);
        };
        return root;
    }

    /// <summary>Shared visual shell for both capture variants: the 84 px shortcut button and its
    /// floating "Press a key" prompt. Only the click handler differs between variants.</summary>
    private static (VisualElement Root, Button Button, Label Prompt) MakeFixedField(string tooltip)
    {
        var root = new VisualElement { style = { width = 84, flexShrink = 0 } };
        var button = new Button { tooltip = tooltip };
        button.enableRichText = false;
        Buttons.StyleFlatButton(button, UiStyle.WindowBackground, UiStyle.Ink, UiStyle.Divider);
        button.style.marginRight = 0;
        UiStyle.Truncate(button); // alt+ combos are properly longer than the 84 px box
        root.Add(button);
        var prompt = UiStyle.MakeLabel(string.Empty, 12, UiStyle.Surface);
        prompt.style.position = Position.Absolute;
        prompt.style.right = 0;
        prompt.style.bottom = 36;
        prompt.style.paddingLeft = prompt.style.paddingRight = 8;
        prompt.style.paddingTop = prompt.style.paddingBottom = 5;
        prompt.style.backgroundColor = UiStyle.Ink;
        prompt.style.whiteSpace = WhiteSpace.NoWrap;
        prompt.style.display = DisplayStyle.None;
        UiStyle.Round(prompt, 5);
        root.Add(prompt);
        return (root, button, prompt);
    }

    private void StartListening(Button button, Label prompt)
    {
        prompt.text = text["pressKey"] + " · " + text["captureHint"];
        button.text = text["pressKey"];
        SetListening(button, prompt, true);
        BeginCapture(button);
    }

    private static void SetListening(Button button, Label prompt, bool listening)
    {
        button.style.backgroundColor = listening ? UiStyle.AccentBackground : UiStyle.WindowBackground;
        UiStyle.SetOutlineColor(button, listening ? UiStyle.Theme.Tint : UiStyle.Divider);
        prompt.style.display = listening ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void BeginCapture(Button button)
    {
        capturingButton = button;
        // The root is kept so Reset can unregister from it even after the button has left the
        // panel, when button.panel is null.
        captureRoot = button.panel?.visualTree;
        startFrame = Time.frameCount; // the same-frame focus event must not capture the opening key
        button.RegisterCallback<FocusOutEvent>(OnCaptureFocusOut);
        button.RegisterCallback<DetachFromPanelEvent>(OnCaptureDetached);
        // Because this handler runs in the trickle-down phase at the root, a press anywhere else
        // ends capture before the target handles it.
        captureRoot?.RegisterCallback<PointerDownEvent>(OnCapturePointerDown, TrickleDown.TrickleDown);
        button.Focus();
    }

    private void OnCaptureFocusOut(FocusOutEvent evt) => Reset();

    private void OnCaptureDetached(DetachFromPanelEvent evt) => Reset();

    private void OnCapturePointerDown(PointerDownEvent evt)
    {
        var button = capturingButton;
        // Presses on the button or its children are left to its click handler, which toggles
        // listening off.
        if (button != null && evt.target is VisualElement source && source != button && !button.Contains(source))
        {
            Reset();
        }
    }

    /// <summary>
    /// Reset can be called while idle, since every step tolerates null fields.
    /// </summary>
    internal void Reset()
    {
        capturingButton?.UnregisterCallback<FocusOutEvent>(OnCaptureFocusOut);
        capturingButton?.UnregisterCallback<DetachFromPanelEvent>(OnCaptureDetached);
        captureRoot?.UnregisterCallback<PointerDownEvent>(OnCapturePointerDown, TrickleDown.TrickleDown);
        capturingButton = null;
        captureRoot = null;
        active = null;
        // The callback is copied and cleared before it is invoked, so IsCapturing is already false
        // and it runs at most once.
        var reset = preview;
        preview = null;
        reset?.Invoke(null);
        foreach (var binding in bindings)
        {
            RestoreCaption(binding);
            SetListening(binding.Button, binding.Prompt, false);
        }
    }

    /// <summary>Must be called once per UI frame. Returns true while capturing;
    /// pressing Escape first cancels listening without committing or exiting the editor.</summary>
    internal bool Poll()
    {
        if (!IsCapturing)
        {
            return false;
        }
        // Losing application focus cancels capture, so keys pressed while switching windows never
        // bind.
        if (!Application.isFocused)
        {
            Reset();
            return false;
        }
        if (startFrame == Time.frameCount)
        {
            return true; // the opening click's same-frame focus event must not capture the button
        }
        var input = UnityInput.Current;
        if (input.GetKeyDown(KeyCode.Escape))
        {
            Reset();
            return true;
        }
        foreach (KeyCode key in input.SupportedKeyCodes)
        {
            // In preview mode `active` is null, so Alt is never bindable there.
            if (!IsBindableKey(key, active?.EitherAlt == true) || !input.GetKeyDown(key))
            {
                continue;
            }
            if (active is not Binding target)
            {
                // Clearing preview first stops Reset from invoking it with null. It then receives
                // the key exactly once.
                var previewDone = preview;
                preview = null;
                Reset();
                previewDone?.Invoke(key);
                return true;
            }
            // Two shortcuts on one key would both fire; refuse instead of silently overlapping functions.
            if (bindings.Exists(binding => binding.Setting != target.Setting && binding.Setting.Value.MainKey == key))
            {
                target.Prompt.text = text["labelsShortcutConflict"];
                return true; // keep capture open so the player can choose another key
            }
            try
            {
                // Only IO and access failures from the setter are caught. Any other exception
                // propagates with capture still open.
                target.Setting.Value = new KeyboardShortcut(key);
                Reset();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Reset hides the prompt, so it runs first and the error prompt is shown again
                // afterwards.
                Reset();
                target.Prompt.text = text["shortcutSaveFailed"];
                target.Prompt.style.display = DisplayStyle.Flex;
            }
            // Only the first bindable key pressed in a frame is handled.
            return true;
        }
        return true;
    }

    private void RestoreCaption(Binding binding)
    {
        binding.Button.text = text.ShortcutCaption(binding.Setting.Value, binding.EitherAlt);
    }

    private static bool IsBindableKey(KeyCode key, bool eitherAlt)
    {
        // Keys above None and below Mouse0 are bindable, except Escape and the RightShift–AltGr
        // modifier range, so a lone modifier never binds. When eitherAlt is set, LeftAlt and
        // RightAlt are also allowed; && binds tighter than ||.
        return (eitherAlt && key is KeyCode.LeftAlt or KeyCode.RightAlt)
            || key > KeyCode.None && key < KeyCode.Mouse0 && key is not KeyCode.Escape
                and not (>= KeyCode.RightShift and <= KeyCode.AltGr);
    }
}
