/*
 * Option sets for zoom triggers, zoom liveliness and mouse buttons.
 */
using Talvovio.Models;

namespace Talvovio.Services
{
    public enum ZoomTrigger { Clicks, ClicksAndTyping, All }
    public enum ZoomCalm { Calm, Normal, Lively }
    public enum MouseBtn { Left, Right, Middle }
}
