/*
 * Lets other applications drag files, images, HTML, URLs or text into the editor by registering
 * the hosting window as an OLE drop target. Attach finds the control's window handle, runs
 * OleInitialize once, and then registers a DropTarget. The COM callbacks use CanAccept, which
 * wraps the raw data object in a WinForms DataObject and checks for the supported formats, and
 * they answer with copy or none. An accepted drop raises Dropped with a freshly wrapped DataObject
 * and OLE's screen-coordinate point.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Threading;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace SimpleStart.Widgets;

/// <summary>
/// Per-line editor state; Number starts at 1 rather than 0.
/// </summary>
internal sealed class LineMeta
{
    public LineKind Kind;
    public bool Checked;
    public int Indent;
    public int Number = 1;
}

/// <summary>
/// OLE drag-drop for the WPF note editor:
/// accepts files, bitmaps, HTML fragments (Word/Chrome/Edge), Firefox x-moz-url and plain text.
/// </summary>
public sealed class OleImageDrop : IDisposable
{
    /// <summary>
    /// These match OLE's DROPEFFECT values; copy is the only effect ever offered.
    /// </summary>
    private const int DROPEFFECT_NONE = 0;
    private const int DROPEFFECT_COPY = 1;

    [DllImport("ole32.dll")] private static extern int RegisterDragDrop(IntPtr hwnd, IDropTarget target);
    [DllImport("ole32.dll")] private static extern int RevokeDragDrop(IntPtr hwnd);

    /// <summary>Fires on the UI thread after a successful drop.</summary>
    public event Action<System.Windows.Forms.DataObject, Point>? Dropped;

    private readonly IntPtr _hwnd;
    private readonly DropTarget _target;
    /// <summary>
    /// Becomes true only when RegisterDragDrop returns S_OK, so Dispose revokes at most once and
    /// only a real registration.
    /// </summary>
    private bool _registered;

    [DllImport("ole32.dll")] private static extern int OleInitialize(IntPtr pvReserved);

    private OleImageDrop(IntPtr hwnd)
    {
        _hwnd = hwnd;
        _target = new DropTarget(this);
    }

    /// <summary>
    /// Attach to a WPF control. Returns null if the control has no HWND yet; the caller should retry after Loaded.
    /// </summary>
    public static OleImageDrop? Attach(FrameworkElement el)
    {
        // The handle belongs to the hosting HwndSource, so the drop area is that whole window, not
        // just el.
        if (PresentationSource.FromVisual(el) is not System.Windows.Interop.HwndSource src || src.Handle == IntPtr.Zero)
            return null;

        var drop = new OleImageDrop(src.Handle);
        return drop.Register() ? drop : null;
    }

    private bool Register()
    {
        EnsureOleInit();
        // A window can hold only one drop target, and registering over an existing one fails, so
        // any earlier target (such as WPF's own) is revoked first.
        try { RevokeDragDrop(_hwnd); } catch { /* not registered yet */ }
        int hr = RegisterDragDrop(_hwnd, _target);
        // Only S_OK (0) counts as success; any other HRESULT leaves the instance unregistered and
        // Attach returns null.
        _registered = hr == 0;
        return _registered;
    }

    /// <summary>
    /// This static flag is shared by all instances and is set whatever OleInitialize returns, so
    /// the call is attempted once per process.
    /// </summary>
    private static bool _oleInit;
    private static void EnsureOleInit()
    {
        if (_oleInit) return;
        // OleInitialize(NULL) balances the CoInitialize(NOOLE) WPF already did on
        // this STA thread and explicitly enables OLE drag/drop for the thread.
        try { OleInitialize(IntPtr.Zero); } catch { /* already initialized */ }
        _oleInit = true;
    }

    public void Dispose()
    {
        if (!_registered) return;
        _registered = false;
        try { RevokeDragDrop(_hwnd); } catch { }
    }

    [StructLayout(LayoutKind.Sequential)] private struct POINTL { public int x, y; }

    [ComImport, Guid("00000122-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDropTarget
    {
        [PreserveSig] int DragEnter([MarshalAs(UnmanagedType.Interface)] IDataObject data, int keyState, POINTL pt, ref int effect);
        [PreserveSig] int DragOver(int keyState, POINTL pt, ref int effect);
        [PreserveSig] int DragLeave();
        [PreserveSig] int Drop([MarshalAs(UnmanagedType.Interface)] IDataObject data, int keyState, POINTL pt, ref int effect);
    }

    private sealed class DropTarget : IDropTarget
    {
        private readonly OleImageDrop _owner;
        /// <summary>
        /// Caches the DragEnter verdict because DragOver receives no data object to re-check.
        /// </summary>
        private bool _accept;
        public DropTarget(OleImageDrop o) { _owner = o; }

        public int DragEnter(IDataObject data, int keyState, POINTL pt, ref int effect)
        {
            int allowed = effect;
            _accept = _owner.CanAccept(data);
            // With allowed = 3 (copy|move), 3 & 1 != 0 gives copy. With allowed = 2 (move only),
            // the result is none even for a supported format.
            effect = _accept && (allowed & DROPEFFECT_COPY) != 0 ? DROPEFFECT_COPY : DROPEFFECT_NONE;
            return 0;
        }

        public int DragOver(int keyState, POINTL pt, ref int effect)
        {
            int allowed = effect;
            effect = _accept && (allowed & DROPEFFECT_COPY) != 0 ? DROPEFFECT_COPY : DROPEFFECT_NONE;
            return 0;
        }

        public int DragLeave() { _accept = false; return 0; }

        public int Drop(IDataObject data, int keyState, POINTL pt, ref int effect)
        {
            int allowed = effect;
            // If DragEnter rejected or never ran, the data is checked again here; the source must
            // still permit copy.
            bool ok = (_accept || _owner.CanAccept(data)) && (allowed & DROPEFFECT_COPY) != 0;
            if (ok) _owner.RaiseDropped(data, pt);
            effect = ok ? DROPEFFECT_COPY : DROPEFFECT_NONE;
            // Cleared so the next drag starts without a stale verdict.
            _accept = false;
            return 0;
        }
    }

    /// <summary>
    /// The checks short-circuit in order, and any exception from querying the COM object counts as
    /// not acceptable.
    /// </summary>
    private bool CanAccept(IDataObject data)
    {
        try
        {
            var dataObject = new System.Windows.Forms.DataObject(data);
            return dataObject.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop)
                || dataObject.GetDataPresent(System.Windows.Forms.DataFormats.Bitmap)
                || dataObject.GetDataPresent(System.Windows.Forms.DataFormats.Dib)
                || dataObject.GetDataPresent("text/html")
                || dataObject.GetDataPresent(System.Windows.Forms.DataFormats.Html)
                || dataObject.GetDataPresent("text/x-moz-url")
                || dataObject.GetDataPresent(System.Windows.Forms.DataFormats.UnicodeText)
                || dataObject.GetDataPresent(System.Windows.Forms.DataFormats.Text);
        }
        catch { return false; }
    }

    /// <summary>
    /// Raise <see cref="Dropped"/> with the wrapped data and the drop point.
    /// </summary>
    private void RaiseDropped(IDataObject data, POINTL pt)
    {
        // Handlers run synchronously inside the OLE Drop callback; their exceptions are swallowed
        // so they never reach OLE, and the drop is still reported as copy.
        try { Dropped?.Invoke(new System.Windows.Forms.DataObject(data), new Point(pt.x, pt.y)); }
        catch { }
    }
}
