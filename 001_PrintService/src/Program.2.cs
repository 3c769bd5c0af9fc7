namespace PrintService;

static class Program
{
    private static System.Threading.Mutex? _mutex;

    [STAThread]
    static void Main()
    {
        bool createdNew;
        // Holding this named mutex for the process lifetime keeps a second copy from starting. The
        // "Global\" prefix applies it across all sessions on the machine.
        _mutex = new System.Threading.Mutex(true, @"Global\OBSAREN_PrintService_SingleInstance", out createdNew);
        if (!createdNew)
        {
            // A second instance exits silently.
            return;
        }
        ApplicationConfiguration.Initialize();
        Application.Run(new TrayAppContext());
        try
        {
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
        catch { }
    }
}
