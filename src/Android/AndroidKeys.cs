namespace Keysight.Gateways.Android
{
    /// <summary>
    /// Maps X11 key symbols (as VNC sends them) to Android key codes.
    /// </summary>
    public static class AndroidKeys
    {
        private const int MetaShiftOn = 1;

        /// <summary>
        /// Returns the Android key code and meta state of <paramref name="keySym"/>; key code 0 when it has none.
        /// </summary>
        public static (int KeyCode, int MetaState) FromKeySym(uint keySym) => keySym switch
        {
            >= 'a' and <= 'z' => (29 + (int)(keySym - 'a'), 0),
            >= 'A' and <= 'Z' => (29 + (int)(keySym - 'A'), MetaShiftOn),
            >= '0' and <= '9' => (7 + (int)(keySym - '0'), 0),
            ' ' => (62, 0),
            ',' => (55, 0),
            '.' => (56, 0),
            '-' => (69, 0),
            '=' => (70, 0),
            '/' => (76, 0),
            '@' => (77, 0),
            0xFF08 => (67, 0), // BackSpace: DEL
            0xFF09 => (61, 0), // Tab
            0xFF0D => (66, 0), // Return: ENTER
            0xFF1B => (4, 0), // Escape: BACK
            0xFF50 => (3, 0), // Home
            0xFF51 => (21, 0), // Left
            0xFF52 => (19, 0), // Up
            0xFF53 => (22, 0), // Right
            0xFF54 => (20, 0), // Down
            0xFFFF => (112, 0), // Delete: FORWARD_DEL
            _ => (0, 0),
        };
    }
}
