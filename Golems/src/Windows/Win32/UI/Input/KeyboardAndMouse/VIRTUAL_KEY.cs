namespace Windows.Win32.UI.Input.KeyboardAndMouse;

/// <summary>
/// The virtual-key codes that the game reads from the keyboard state; each value is also the
/// matching <see cref="System.Windows.Forms.Keys"/> value.
/// </summary>
internal enum VIRTUAL_KEY : ushort
{
    VK_SPACE = 32,
    VK_LEFT = 37,
    VK_RIGHT = 39,
    VK_X = 88,
    VK_F1 = 112,
    VK_F2 = 113,
    VK_F3 = 114,
    VK_F4 = 115,
    VK_F5 = 116,
    VK_F6 = 117,
    VK_F7 = 118,
    VK_F8 = 119,
    VK_F9 = 120,
    VK_F10 = 121,
    VK_F11 = 122,
    VK_F12 = 123,
}
