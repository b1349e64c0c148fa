/*
 * Shared enums for status tone, chart style and button style.
 */
namespace LanmeLio.Kit {
    internal enum Tone { Neutral, Good, Warn, Bad, Info }
    internal enum ChartKind { Line, Bars }
    internal enum ButtonKind { Primary, Secondary, Link }
}
