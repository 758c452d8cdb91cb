namespace SimpleStart.Widgets;

/// <summary>
/// The kind of one line of a note. Body is 0, so a new LineMeta is a body line; H1..H4 are
/// consecutive, so a heading's level is its distance from H1.
/// </summary>
public enum LineKind { Body, H1, H2, H3, H4, Bullet, Numbered, Todo, Divider }
