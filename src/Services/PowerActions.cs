namespace SimpleStart.Services;

/// <summary>The panel's power menu. Restart and shut down install pending Windows updates.</summary>
public static class PowerActions
{
    private const uint SHUTDOWN_RESTART = 0x4, SHUTDOWN_POWEROFF = 0x8,
        SHUTDOWN_INSTALL_UPDATES = 0x40;
    private const uint SHTDN_REASON_FLAG_PLANNED = 0x80000000;
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x20, TOKEN_QUERY = 0x8, SE_PRIVILEGE_ENABLED = 0x2;

    public static void Lock() => Native.LockWorkStation();

    public static void Sleep()
    {
        EnableShutdownPrivilege();
        // A first argument of false asks for sleep rather than hibernation.
        Native.SetSuspendState(false, false, false);
    }

    public static void Restart() => Shutdown(SHUTDOWN_RESTART);

    public static void Shutdown() => Shutdown(SHUTDOWN_POWEROFF);

    /// <summary>
    /// Restart and power-off both add the install-updates flag, but only when UpdateStatus reports
    /// a reboot pending for an update.
    /// </summary>
    private static void Shutdown(uint kind)
    {
        EnableShutdownPrivilege();
        uint flags = kind;
        if (UpdateStatus.RebootPendingForUpdate()) flags |= SHUTDOWN_INSTALL_UPDATES;
        Native.InitiateShutdown(null, null, 0, flags, SHTDN_REASON_FLAG_PLANNED);
    }

    /// <summary>
    /// Turns on SeShutdownPrivilege in this process's token for the power calls. If any step fails
    /// it returns quietly, and the power call still runs.
    /// </summary>
    private static void EnableShutdownPrivilege()
    {
        if (!Native.OpenProcessToken(Native.GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token)) return;
        try
        {
            if (!Native.LookupPrivilegeValue(null, "SeShutdownPrivilege", out var luid)) return;
            var tp = new Native.TOKEN_PRIVILEGES { Count = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
            Native.AdjustTokenPrivileges(token, false, ref tp, 0, 0, 0);
        }
        finally { Native.CloseHandle(token); }
    }
}
