namespace Talvovio.Windows;

/// <summary>Ein Eintrag einer Auswahlliste: angezeigt wird <see cref="Label"/>.</summary>
public sealed record Choice(string Label, object? Value)
{
    public override string ToString() => Label;
}
