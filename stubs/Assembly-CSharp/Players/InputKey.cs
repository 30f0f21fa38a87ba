// Stand-in for the game's InputKey: the game's input actions, which InputManager binds to keys.
public enum InputKey
{
    Forward,
    Back,
    Left,
    Right,
    Jump,
    Crouch,
    Sprint,
    Grab,
    Map,
    Tab,
    Esc,
    Interact,
}
