/*
 * Holds display data for one profile entry: id, name, initials, avatar image, circle brush (gray
 * unless set), and active and deletable flags.
 */
using System.Windows.Media;

namespace SimpleStart.ViewModels;

public sealed class ProfileVm
{
    public string Id        { get; init; } = "";
    public string Name      { get; init; } = "";
    public string Initials  { get; init; } = "";
    public ImageSource Avatar { get; init; }
    public Brush CircleBrush  { get; init; } = Brushes.Gray;
    public bool IsActive    { get; init; }
    public bool CanDelete   { get; init; }
}
