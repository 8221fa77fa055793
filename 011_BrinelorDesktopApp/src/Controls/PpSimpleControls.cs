using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit;

namespace Brinelor.Desktop.App.Controls;

/// <summary>The design system's search box: a PpTextField given the search field theme.</summary>
public class PpSearchField : PpTextField
{
}

/// <summary>The design system's progress bar; its look comes from the theme it is given.</summary>
public class PpProgressBar : ProgressBar
{
    protected override Type StyleKeyOverride => typeof(ProgressBar);
}

/// <summary>A list of property rows (e.g. slicing settings); each row comes from ItemTemplate.</summary>
public class PpPropertyGroup : ItemsControl
{
    protected override Type StyleKeyOverride => typeof(ItemsControl);
}

/// <summary>Shape of a loading placeholder.</summary>
public enum PpSkeletonKind
{
    Thumbnail
}

/// <summary>A grey rounded block standing where content (e.g. a thumbnail) is still loading.</summary>
public class PpSkeleton : Control
{
    public static readonly StyledProperty<PpSkeletonKind> KindProperty =
        AvaloniaProperty.Register<PpSkeleton, PpSkeletonKind>(nameof(Kind));

    public PpSkeletonKind Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }

    public override void Render(DrawingContext context) =>
        context.DrawRectangle(new SolidColorBrush(Colors.Gray, 0.2), null, new RoundedRect(new Rect(Bounds.Size), 6));
}

/// <summary>
/// The G-code text editor: an AvaloniaEdit TextEditor over the bound Document. SelectRange selects
/// and shows a range; PositionChanged reports caret moves.
/// </summary>
public class PpGCodeEditor : TextEditor
{
    public PpGCodeEditor()
    {
        ShowLineNumbers = true;
        TextArea.Caret.PositionChanged += (_, e) => PositionChanged?.Invoke(this, e);
    }

    protected override Type StyleKeyOverride => typeof(TextEditor);

    public event EventHandler? PositionChanged;

    public void SelectRange(int start, int length)
    {
        Select(start, length);
        if (Document is not null) ScrollTo(Document.GetLineByOffset(start).LineNumber, 0);
    }
}
