using System.Reflection;
using System.Runtime.InteropServices;

namespace SimpleStart.Services;

/// <summary>Late-bound COM by ProgID, so the build needs no interop assembly.</summary>
public static class ComLate
{
    /// <summary>Creates the COM object, or null when the ProgID is not registered.</summary>
    public static object? Create(string progId)
    {
        var t = Type.GetTypeFromProgID(progId);
        return t == null ? null : Activator.CreateInstance(t);
    }

    public static object? Call(object target, string method, params object?[] args) =>
        target.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, target, args);

    public static object? Get(object target, string property) =>
        target.GetType().InvokeMember(property, BindingFlags.GetProperty, null, target, null);

    public static void Release(object? o)
    {
        if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
    }
}
