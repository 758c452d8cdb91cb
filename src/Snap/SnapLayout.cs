using System.Collections.Generic;
using static SimpleStart.Services.Native;

namespace SimpleStart.Snap;

/// <summary>Árbol de splits → rectángulos de trabajo (puro, sin Win32).</summary>
public sealed class SnapNode
{
    /// <summary>null = hoja.</summary>
    public SplitDir? Split { get; set; }
    /// <summary>Split vertical: A=izquierda, B=derecha. Horizontal: A=arriba, B=abajo.
    /// La división del <i>padre</i> guarda la proporción de A.</summary>
    public double Ratio { get; set; } = 0.5;
    public SnapNode? A { get; set; }
    public SnapNode? B { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsLeaf => Split is null || A is null || B is null;

    public SnapNode Clone() => new()
    {
        Split = Split, Ratio = Ratio,
        A = A?.Clone(), B = B?.Clone()
    };
}

public sealed class MonitorLayout
{
    public string MonitorKey { get; set; } = "";
    /// <summary>Resolución al guardar.</summary>
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// A new layout is a single leaf that covers the whole work area.
    /// </summary>
    public SnapNode Root { get; set; } = new();   // default = una sola hoja

    public MonitorLayout Clone() => new()
    {
        MonitorKey = MonitorKey, Width = Width, Height = Height, Root = Root.Clone()
    };
}

/// <summary>Un layout completo guardado bajo un nombre.</summary>
public sealed class SnapPreset
{
    public string Name { get; set; } = "";
    public List<MonitorLayout> Monitors { get; set; } = new();
}

public sealed class SnapConfig
{
    public int Version { get; set; } = 1;
    public List<MonitorLayout> Active { get; set; } = new();   // el "guardado" actual
    public List<SnapPreset> Presets { get; set; } = new();
}

/// <summary>Rectángulo de una región: <see cref="Leaf"/> es la hoja a la que
/// pertenece.</summary>
public readonly record struct RegionRect(SnapNode Leaf, int X, int Y, int W, int H)
{
    /// <summary>
    /// The right and bottom edges are exclusive, so a point on a shared border belongs to only one
    /// zone.
    /// </summary>
    public bool Contains(int px, int py) => px >= X && px < X + W && py >= Y && py < Y + H;
    public int CenterX => X + W / 2;
    public int CenterY => Y + H / 2;
}

/// <summary>Un split (hoja→hijos) con su rect — para renderizar el editor.
/// Identificado por <see cref="Node"/>.</summary>
public readonly record struct SplitRect(SnapNode Node, int X, int Y, int W, int H);

public static class SnapLayout
{
    /// <summary>Ancho/alto mínimo (px) de una región.</summary>
    public const int MinRegionPx = 120;

    /// <summary>Rects (hoja = zona snappeable) del árbol: split vertical
    /// parte a lo ancho (A izquierda / B derecha), horizontal a lo alto
    /// (A arriba / B abajo). Orden de hojas: izq→der, arriba→abajo.</summary>
    public static List<RegionRect> ComputeRegions(SnapNode root, RECT work)
    {
        var list = new List<RegionRect>();
        Walk(root, work.Left, work.Top, work.Right - work.Left, work.Bottom - work.Top, list, null);
        return list;
    }

    /// <summary>Hojas + splits (con rect) para el editor.</summary>
    public static (List<RegionRect> leaves, List<SplitRect> splits) ComputeAll(SnapNode root, RECT work)
    {
        var leaves = new List<RegionRect>();
        var splits = new List<SplitRect>();
        Walk(root, work.Left, work.Top, work.Right - work.Left, work.Bottom - work.Top, leaves, splits);
        return (leaves, splits);
    }

    private static void Walk(SnapNode n, int x, int y, int w, int h, List<RegionRect> leaves, List<SplitRect>? splits)
    {
        if (n.IsLeaf)
        {
            leaves.Add(new RegionRect(n, x, y, w, h));
            return;
        }
        splits?.Add(new SplitRect(n, x, y, w, h));

        if (n.Split == SplitDir.Vertical)
        {
            // B gets the remainder rather than its own rounded share, so the two children always
            // add up exactly to the parent with no gap. Example: w=1001 and Ratio=0.5 gives A=500
            // (Math.Round rounds half to even) and B=501.
            var wa = (int)Math.Round(w * n.Ratio);
            Walk(n.A!, x, y, wa, h, leaves, splits);
            Walk(n.B!, x + wa, y, w - wa, h, leaves, splits);
        }
        else
        {
            var ha = (int)Math.Round(h * n.Ratio);
            Walk(n.A!, x, y, w, ha, leaves, splits);
            Walk(n.B!, x, y + ha, w, h - ha, leaves, splits);
        }
    }

    /// <summary>Ancho/alto mínimo necesario bajo este nodo para que ninguna hoja
    /// o franja quede debajo de <see cref="MinRegionPx"/>.</summary>
    public static int MinWidth(SnapNode n) => n.IsLeaf
        ? MinRegionPx
        : (n.Split == SplitDir.Vertical ? MinWidth(n.A!) + MinWidth(n.B!) : Math.Max(MinWidth(n.A!), MinWidth(n.B!)));

    public static int MinHeight(SnapNode n) => n.IsLeaf
        ? MinRegionPx
        : (n.Split == SplitDir.Horizontal ? MinHeight(n.A!) + MinHeight(n.B!) : Math.Max(MinHeight(n.A!), MinHeight(n.B!)));

    /// <summary>Busca target (por identidad) debajo de <paramref name="layout"/>.Root y lo reemplaza
    /// por replacement; si es la raíz, se reemplaza la raíz.</summary>
    public static bool ReplaceNode(MonitorLayout layout, SnapNode target, SnapNode replacement)
    {
        // The root has no parent, so it is swapped on the layout itself; matching is by reference,
        // not by value.
        if (ReferenceEquals(layout.Root, target))
        {
            layout.Root = replacement;
            return true;
        }
        return ReplaceIn(layout.Root, target, replacement);
    }

    private static bool ReplaceIn(SnapNode parent, SnapNode target, SnapNode replacement)
    {
        if (parent.IsLeaf) return false;
        if (ReferenceEquals(parent.A, target)) { parent.A = replacement; return true; }
        if (ReferenceEquals(parent.B, target)) { parent.B = replacement; return true; }
        // Returns false when the target is not found anywhere in the tree, and leaves the tree
        // unchanged in that case.
        return ReplaceIn(parent.A!, target, replacement) || ReplaceIn(parent.B!, target, replacement);
    }
}
