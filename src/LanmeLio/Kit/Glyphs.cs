/*
 * Defines icon glyphs as one-character string constants for text drawn in an icon font. Also
 * defines a separate enum naming further marks that have no code points here. Callers pick a
 * constant and render it as text.
 */
namespace LanmeLio.Kit {
    /// <summary>Segoe Fluent Icons code points.</summary>
    internal static class Glyphs {
        /// <summary>
        /// Each value is one UTF-16 character in the Unicode Private Use Area, so it shows an icon
        /// only where the text uses a font that maps it, such as Segoe Fluent Icons. In other fonts
        /// it may appear as a box or nothing. The trailing comment repeats the hex code point for
        /// searching.
        /// </summary>
        public const string Refresh    = "\uE72C";   // E72C
        public const string Play       = "\uE768";   // E768
        public const string Stop       = "\uE71A";   // E71A
        public const string Globe      = "\uE774";   // E774
        public const string More       = "\uE712";   // E712 — three dots = Settings
        public const string Save       = "\uE74E";   // E74E
        public const string Share      = "\uE72D";   // E72D
        public const string Copy       = "\uE8C8";   // E8C8
        public const string Open       = "\uE8E5";   // E8E5
        public const string Computer   = "\uE7F8";   // E7F8
        public const string Battery    = "\uE850";   // E850
        public const string Keyboard   = "\uE765";   // E765
        public const string Camera     = "\uE714";   // E714
        public const string Microphone = "\uE720";   // E720
        public const string Speaker    = "\uE767";   // E767
        public const string Display    = "\uE7F4";   // E7F4
        public const string Wifi       = "\uE701";   // E701
        public const string Bluetooth  = "\uE702";   // E702
        public const string Usb        = "\uE88E";   // E88E
        public const string HardDrive  = "\uEDA2";   // EDA2
        public const string Memory     = "\uE964";   // E964
        public const string Processor  = "\uE950";   // E950
        /// <summary>
        /// Because these are const fields, their strings are copied into calling code at compile
        /// time, so changing a value needs those callers rebuilt.
        /// </summary>
        public const string Settings   = "\uE713";   // E713
        public const string Shield     = "\uEA18";   // EA18
        public const string Warning    = "\uE7BA";   // E7BA
        public const string Info       = "\uE946";   // E946
        public const string CheckMark  = "\uE73E";   // E73E
        public const string Cancel     = "\uE711";   // E711
        public const string Cart       = "\uE7BF";   // E7BF
        public const string Link       = "\uE71B";   // E71B
        public const string Plug       = "\uE83E";   // E83E
        public const string Lightning  = "\uE945";   // E945
        public const string Fan        = "\uE9CA";   // E9CA
        public const string Temperature= "\uE9CA";   // E9CA
        public const string Chart      = "\uE9D2";   // E9D2
        public const string Clock      = "\uE823";   // E823
        public const string Mouse      = "\uE962";   // E962
        public const string Touchpad   = "\uEFA5";   // EFA5
        public const string Upload     = "\uE898";   // E898
        public const string Download   = "\uE896";   // E896
        public const string Help       = "\uE897";   // E897
        public const string Star       = "\uE734";   // E734
    }

    /// <summary>
    /// No member has an explicit value, so each takes its position from zero (Bolt 0, Magnifier 1).
    /// Inserting or reordering members changes the numbers of all later ones, which matters
    /// wherever they are stored or compared as integers.
    /// </summary>
    internal enum MarkGlyph {
        Bolt, Magnifier, ArrowUp, Disk, Plug, Thermo, Usb, Wifi, Display, Info, Gauge, Pie, Chip, Alert, Keys,
        Scan, Bell, Pulse, Moon, Calibrate, BatteryCheck, Fleet, Clock, Stopwatch, BtBattery, Swap, Hourglass,
        NoBattery, Stylus, Leaf
    }
}
