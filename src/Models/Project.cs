using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Talvovio.Models
{
    public enum SourceKind { Display, Window, Region }
    public enum StepKind { Click, RightClick, DoubleClick, Typing, Shortcut }
}
