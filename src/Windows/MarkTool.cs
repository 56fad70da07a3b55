/*
 * Defines the five marking tools as a single enumerated choice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Talvovio.Windows
{
    public enum MarkTool { Pen, Highlighter, Arrow, Rectangle, Ellipse }
}
