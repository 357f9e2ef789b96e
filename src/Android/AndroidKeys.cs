namespace Keysight.Gateways.Android
{
    /// <summary>
    /// Maps X11 key symbols (as VNC sends them) to Android key codes.
    /// </summary>
    public static class AndroidKeys
    {
        /// <summary>
        /// Returns the Android key code and meta state (shift for capitals) of <paramref name="keySym"/>; key code 0 when it has none.
        /// </summary>
        public static (int KeyCode, int MetaState) FromKeySym(uint keySym) => keySym switch
        {
            >= 'a' and <= 'z' => (29 + (int)(keySym - 'a'), 0),
            >= 'A' and <= 'Z' => (29 + (int)(keySym - 'A'), 1),
            >= '0' and <= '9' => (7 + (int)(keySym - '0'), 0),
            ' ' => (62, 0),
            0xFF08 => (67, 0), // BackSpace: DEL
            0xFF09 => (61, 0), // Tab
            0xFF0D => (66, 0), // Return: ENTER
            0xFF1B => (4, 0), // Escape: BACK
            0xFF50 => (3, 0), // Home
            >= 0xFF51 and <= 0xFF54 => (new[] { 21, 19, 22, 20 }[keySym - 0xFF51], 0), // Left, Up, Right, Down
            _ => (0, 0),
        };
    }
}
