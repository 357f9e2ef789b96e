/*
 * Draws a fixed picture in the terminal from runs of coloured spaces, one row at a time. Render
 * works out a left pad from the terminal width. Each row then starts with a pad in the console
 * background colour, followed by blocks in the fill colours, and ends with a block that asks for a
 * new line. Every block goes through WriteBlock, which prints spaces styled from the shared Styles
 * table, so only the background colour of each cell shows. Nothing is drawn when the output is not
 * an interactive terminal.
 */
using Spectre.Console;
using System;

namespace Keysight.Gateways
{
    // Renders the Eggscii art in the terminal, centered when the terminal
    // is wider than 72 characters.
    public class Eggscii
    {
        /// <summary>
        /// Passing width lets callers or tests fix the layout instead of using the live terminal
        /// width; a null width falls back to the width reported by the console profile.
        /// </summary>
        public static void Render(IAnsiConsole console, int? width = null)
        {
            // A null console is rejected up front, before any drawing work starts.
            _ = console ?? throw new ArgumentNullException(nameof(console));

            // Redirected output, such as a file or pipe, gets no art, because coloured spaces
            // would only add noise there; the method returns without writing anything.
            if (console?.Profile?.Out == null || !console.Profile.Out.IsTerminal)
            {
                return;
            }

            // Only read from the profile when the caller gave no width, so an explicit value
            // always wins, even one wider or narrower than the real terminal.
            width ??= console.Profile.Out.Width;
            // Centres a 72-column canvas with integer division. For example, width 100 gives (100
            // - 72) / 2 = 14 extra pad columns, width 73 gives 0, and anything under 72 gives 0,
            // so the picture is drawn flush left. The widest rows (such as the ones starting at
            // 708 and 717) total 70 columns including their own pad, so they fit inside the
            // 72-column canvas.
            var centeringFactor = width < 72 ? 0 : (width.Value - 72) / 2;

            // Each row's pad is the centring factor plus a per-row indent; the indent is what
            // shapes the row's left edge, so changing a row's offset shifts only that row.
            BackgroundColor(console, centeringFactor + 20);
            DarkPurple(console, 8, true);

            BackgroundColor(console, centeringFactor + 18);
            DarkPurple(console, 2);
            Green(console, 6);
            DarkPurple(console, 2);
            // A background run in the middle of a row leaves a gap between two coloured shapes on
            // the same line.
            BackgroundColor(console, 4);
            DarkPurple(console, 4, true);

            BackgroundColor(console, centeringFactor + 18);
            DarkPurple(console, 2);
            Green(console, 6);
            DarkPurple(console, 2);
            BackgroundColor(console, 2);
            DarkPurple(console, 2);
            Green(console, 4);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 20);
            DarkPurple(console, 2);
            Green(console, 6);
            DarkPurple(console, 2);
            Green(console, 8);
            DarkPurple(console, 4, true);

            BackgroundColor(console, centeringFactor + 14);
            DarkPurple(console, 10);
            Green(console, 4);
            DarkPurple(console, 2);
            Green(console, 10);
            DarkPurple(console, 4);
            BackgroundColor(console, 6);
            DarkPurple(console, 6, true);

            BackgroundColor(console, centeringFactor + 12);
            DarkPurple(console, 2);
            Green(console, 10);
            DarkPurple(console, 4);
            Green(console, 14);
            DarkPurple(console, 8);
            Green(console, 4);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 12);
            DarkPurple(console, 2);
            Green(console, 14);
            DarkPurple(console, 2);
            Green(console, 14);
            DarkPurple(console, 2);
            Green(console, 10);
            DarkPurple(console, 2);
            // This row ends with a text label rather than a block, so it writes the text and then
            // WriteLine itself; none of the calls before it passed newLine as true.
            console.Write(" TM");
            console.WriteLine();

            // Three identical rows are emitted by the loop; each pass must still end with a
            // newLine block, or the rows would run together on one line.
            for (int i = 0; i < 3; i++)
            {
                BackgroundColor(console, centeringFactor + 14);
                DarkPurple(console, 2);
                Green(console, 40);
                DarkPurple(console, 2, true);
            }

            BackgroundColor(console, centeringFactor + 8);
            DarkPurple(console, 6);
            Green(console, 42);
            DarkPurple(console, 4, true);

            BackgroundColor(console, centeringFactor + 4);
            DarkPurple(console, 4);
            Green(console, 14);
            DarkPurple(console, 10);
            Green(console, 8);
            DarkPurple(console, 8);
            Green(console, 12);
            DarkPurple(console, 4, true);

            BackgroundColor(console, centeringFactor + 2);
            DarkPurple(console, 2);
            Green(console, 16);
            DarkPurple(console, 2);
            Purple(console, 10);
            DarkPurple(console, 8);
            Purple(console, 8);
            DarkPurple(console, 4);
            Green(console, 12);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 2);
            DarkPurple(console, 2);
            Green(console, 14);
            DarkPurple(console, 2);
            Purple(console, 30);
            DarkPurple(console, 2);
            Green(console, 14);
            DarkPurple(console, 4, true);

            BackgroundColor(console, centeringFactor + 4);
            DarkPurple(console, 2);
            Green(console, 12);
            DarkPurple(console, 2);
            Purple(console, 32);
            DarkPurple(console, 2);
            Green(console, 14);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 6);
            DarkPurple(console, 2);
            Green(console, 8);
            DarkPurple(console, 2);
            Purple(console, 34);
            DarkPurple(console, 2);
            Green(console, 12);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 8);
            DarkPurple(console, 2);
            Green(console, 6);
            DarkPurple(console, 2);
            Purple(console, 36);
            DarkPurple(console, 2);
            Green(console, 8);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 8);
            DarkPurple(console, 2);
            Green(console, 4);
            DarkPurple(console, 2);
            Purple(console, 38);
            DarkPurple(console, 2);
            Green(console, 4);
            DarkPurple(console, 4, true);

            // Two identical rows; the same rule holds, each pass ends its own line.
            for (int i = 0; i < 2; i++)
            {
                BackgroundColor(console, centeringFactor + 6);
                DarkPurple(console, 2);
                Green(console, 6);
                DarkPurple(console, 2);
                Purple(console, 40);
                DarkPurple(console, 2);
                Green(console, 4);
                DarkPurple(console, 2, true);
            }

            BackgroundColor(console, centeringFactor + 4);
            DarkPurple(console, 2);
            Green(console, 6);
            DarkPurple(console, 2);
            Purple(console, 10);
            // Consecutive runs of the same colour draw as one continuous run, so splitting a run
            // changes nothing on screen; only the summed length matters.
            DarkPurple(console, 2);
            DarkPurple(console, 2);
            Purple(console, 2);
            Purple(console, 14);
            DarkPurple(console, 2);
            DarkPurple(console, 2);
            Purple(console, 2);
            Purple(console, 6);
            DarkPurple(console, 2);
            Green(console, 6);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 4);
            DarkPurple(console, 2);
            Green(console, 6);
            DarkPurple(console, 2);
            Purple(console, 8);
            DarkPurple(console, 4);
            White(console, 2);
            DarkPurple(console, 2);
            Purple(console, 12);
            DarkPurple(console, 4);
            White(console, 2);
            DarkPurple(console, 2);
            Purple(console, 6);
            DarkPurple(console, 2);
            Green(console, 6);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 4);
            DarkPurple(console, 2);
            Green(console, 6);
            DarkPurple(console, 2);
            Purple(console, 8);
            DarkPurple(console, 8);
            Purple(console, 12);
            DarkPurple(console, 8);
            Purple(console, 8);
            DarkPurple(console, 6, true);

            BackgroundColor(console, centeringFactor + 6);
            DarkPurple(console, 6);
            DarkPurple(console, 2);
            Purple(console, 10);
            DarkPurple(console, 4);
            Purple(console, 16);
            DarkPurple(console, 4);
            Purple(console, 10);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 12);
            DarkPurple(console, 2);
            Purple(console, 44);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 12);
            DarkPurple(console, 2);
            Purple(console, 32);
            Purple(console, 2);
            Purple(console, 10);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 12);
            DarkPurple(console, 2);
            Purple(console, 10);
            DarkPurple(console, 2);
            Purple(console, 20);
            DarkPurple(console, 2);
            Purple(console, 10);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 12);
            DarkPurple(console, 2);
            Purple(console, 12);
            DarkPurple(console, 2);
            Purple(console, 16);
            DarkPurple(console, 2);
            Purple(console, 12);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 12);
            DarkPurple(console, 2);
            Purple(console, 14);
            DarkPurple(console, 2);
            Purple(console, 12);
            DarkPurple(console, 2);
            Purple(console, 12);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 12);
            DarkPurple(console, 2);
            Purple(console, 16);
            DarkPurple(console, 12);
            Purple(console, 14);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 14);
            DarkPurple(console, 2);
            Purple(console, 38);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 16);
            DarkPurple(console, 2);
            Purple(console, 36);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 18);
            DarkPurple(console, 2);
            Purple(console, 32);
            DarkPurple(console, 2, true);

            BackgroundColor(console, centeringFactor + 20);
            DarkPurple(console, 2);
            Purple(console, 26);
            DarkPurple(console, 4, true);

            BackgroundColor(console, centeringFactor + 22);
            DarkPurple(console, 6);
            Purple(console, 16);
            DarkPurple(console, 4, true);

            // The last row closes the picture with a single dark run and a final new line, so any
            // later output starts on a fresh line.
            BackgroundColor(console, centeringFactor + 28);
            DarkPurple(console, 16, true);
        }

        /// <summary>
        /// Every drawn cell comes from here: length spaces carrying only a background style, so
        /// what shows on screen is the colour, not characters. A length of 0 writes an empty
        /// string.
        /// </summary>
        private static void WriteBlock(IAnsiConsole console, int length, Style style, bool newLine = false)
        {
            // The text is built only from spaces, so it contains no square brackets for Markup to
            // treat as tags.
            console.Write(new Markup(new string(' ', length), style));

            if (newLine)
            {
                console.WriteLine();
            }
        }

        /// <summary>
        /// Shared styles are built once and reused by every block, instead of allocating a new
        /// Style per call.
        /// </summary>
        private static class Styles
        {
            public static readonly Style White = new Style(background: Color.White);
            public static readonly Style Purple = new Style(background: new Color(145, 126, 189));
            public static readonly Style DarkPurple = new Style(background: new Color(61, 45, 87));
            public static readonly Style Green = new Style(background: new Color(98, 188, 73));
            /// <summary>
            /// Takes the System.Console background colour when this field is initialised and keeps
            /// it, so later changes to the console colour are not picked up by the pad runs.
            /// </summary>
            public static readonly Style BackgroundColor = new Style(background: Console.BackgroundColor);
        }

        /// <summary>
        /// Green and White never end a line, so no row can finish with them; a row must end with a
        /// DarkPurple or Purple call that passes newLine as true.
        /// </summary>
        private static void Green(IAnsiConsole console, int length)
        {
            WriteBlock(console, length, Styles.Green);
        }

        private static void Purple(IAnsiConsole console, int length, bool newLine = false)
        {
            WriteBlock(console, length, Styles.Purple, newLine);
        }

        private static void DarkPurple(IAnsiConsole console, int length, bool newLine = false)
        {
            WriteBlock(console, length, Styles.DarkPurple, newLine);
        }

        private static void White(IAnsiConsole console, int length)
        {
            WriteBlock(console, length, Styles.White);
        }

        /// <summary>
        /// Pads use the captured console background colour, so the indent blends with the terminal
        /// while still going through the same styled write path as the coloured blocks.
        /// </summary>
        private static void BackgroundColor(IAnsiConsole console, int length)
        {
            WriteBlock(console, length, Styles.BackgroundColor);
        }
    }
}
