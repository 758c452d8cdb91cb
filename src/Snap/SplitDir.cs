namespace SimpleStart.Snap;

/// <summary>How a split node divides its rectangle: Vertical side by side (A left, B right),
/// Horizontal stacked (A top, B bottom).</summary>
public enum SplitDir { Vertical, Horizontal }
