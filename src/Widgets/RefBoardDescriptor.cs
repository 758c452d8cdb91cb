/*
 * Describes the reference-board widget for IWidget: its id comes from RefBoardWidget, names and
 * descriptions are localisation keys, several instances are allowed, and CreateView builds a new
 * view.
 */
using System.Windows;
using System.Windows.Controls;
using SimpleStart.Services;
using Clipboard = System.Windows.Clipboard;

namespace SimpleStart.Widgets;

public sealed class RefBoardDescriptor : IWidget
{
    public string Id          => RefBoardWidget.WidgetIdConst;
    public string NameKey     => "Widget.RefBoard.Name";
    public string DescKey     => "Widget.RefBoard.Desc";
    public int    GlyphCode   => 0xE8B9;
    public Size   DefaultSize => new(360, 300);
    public bool   AllowMultiple => true;
    public WidgetBase CreateView() => new RefBoardWidget();
}
