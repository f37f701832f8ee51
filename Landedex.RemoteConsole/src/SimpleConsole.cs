/*
 * Writes straight to the local process console. The colored overloads save the current foreground
 * and background colors, apply any given color, write, then restore the saved pair, so a color
 * never carries over to later output; a null color leaves that side unchanged.
 */
using System;
using System.Threading.Tasks;

namespace Landedex.RemoteConsole
{
    public class SimpleConsole : IRemoteConsole
    {
        public void Write(string value)
        {
            Console.Write(value);
        }

        public void Write(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null)
        {
            // Both colors are captured before any change, so the restore below returns exactly to
            // the earlier state.
            var fgcolor = Console.ForegroundColor;
            var bgcolor = Console.BackgroundColor;

            if (foregroundColor.HasValue)
                Console.ForegroundColor = foregroundColor.Value;

            if (backgroundColor.HasValue)
                Console.BackgroundColor = backgroundColor.Value;

            Console.Write(value);

            Console.ForegroundColor = fgcolor;
            Console.BackgroundColor = bgcolor;
        }

        public void WriteLine(string value)
        {
            Console.WriteLine(value);
        }

        public void WriteLine(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null)
        {
            var fgcolor = Console.ForegroundColor;
            var bgcolor = Console.BackgroundColor;

            if (foregroundColor.HasValue)
                Console.ForegroundColor = foregroundColor.Value;

            if (backgroundColor.HasValue)
                Console.BackgroundColor = backgroundColor.Value;

            Console.WriteLine(value);

            Console.ForegroundColor = fgcolor;
            Console.BackgroundColor = bgcolor;
        }

        public Task WaitSendComplete()
        {
            // Output is written at once, so there is never anything pending to wait for.
            return Task.CompletedTask;
        }
    }
}
