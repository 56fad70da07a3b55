/*
 * Defines the three prompter modes as a single enumerated choice.
 */
using System.Windows;
using System.Windows.Threading;

namespace Talvovio.Windows
{
    public enum PrompterMode { Voice, Auto, Manual }
}
