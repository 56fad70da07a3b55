using System.Windows.Automation;
using Talvovio.Native;

namespace Talvovio.Services;

/// <summary>
/// Sucht etwa zweimal in der Sekunde die sichtbaren Texte (Namen und Werte, per UI Automation)
/// auf der aufgenommenen Fläche; wo die Regeln etwas Geschütztes finden, liegt eine Stelle in
/// <see cref="Current"/>, die geschwärzt wird.
/// </summary>
public sealed class PrivacyGuard : IDisposable
{
    private static readonly Condition TextElements = new AndCondition(
        new PropertyCondition(AutomationElement.IsOffscreenProperty, false),
        new OrCondition(new[] { ControlType.Text, ControlType.Edit, ControlType.Hyperlink, ControlType.ListItem, ControlType.DataItem,
            ControlType.TreeItem, ControlType.TabItem, ControlType.MenuItem, ControlType.Button, ControlType.TitleBar, ControlType.ComboBox }
            .Select(t => (Condition)new PropertyCondition(AutomationElement.ControlTypeProperty, t)).ToArray()));

    private readonly PxRect area;
    private readonly PrivacyRules rules;
    private readonly CancellationTokenSource stop = new();
    private volatile IReadOnlyList<PxRect> current = [];

    public PrivacyGuard(PxRect area, PrivacyRules rules)
    {
        this.area = area;
        this.rules = rules;
        _ = Task.Run(ScanLoopAsync);
    }

    /// <summary>Die Stellen mit geschützten Angaben, in Bildschirmpixeln.</summary>
    public IReadOnlyList<PxRect> Current => current;

    public event Action<IReadOnlyList<PxRect>>? RegionsChanged;

    private async Task ScanLoopAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            var found = new List<PxRect>();
            try { Scan(found); }
            catch (Exception) { found.AddRange(current.Except(found)); }   // Fenster, die während der Suche verschwinden: die bisherigen Stellen bleiben
            if (!found.SequenceEqual(current))
            {
                current = found;
                RegionsChanged?.Invoke(found);
            }
            try { await Task.Delay(500, stop.Token); }
            catch (OperationCanceledException) { }
        }
    }

    private void Scan(List<PxRect> found)
    {
        foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
        {
            if (window.Current.ProcessId == Environment.ProcessId || !Overlaps(StepRecorder.Px(window.Current.BoundingRectangle))) continue;
            foreach (AutomationElement element in window.FindAll(TreeScope.Descendants, TextElements))
            {
                string text = element.Current.Name ?? "";
                if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var value)) text += "\n" + ((ValuePattern)value).Current.Value;
                var r = StepRecorder.Px(element.Current.BoundingRectangle);
                if (rules.Redact(text) != text && Overlaps(r)) found.Add(r);
            }
        }
    }

    private bool Overlaps(PxRect r) => !r.IsEmpty && r.X < area.Right && r.Right > area.X && r.Y < area.Bottom && r.Bottom > area.Y;

    public void Dispose() => stop.Cancel();
}
