/*
 * Watches a running core process from the launcher: a WinEvent hook reports when a particular
 * button in the core's main window is invoked, and a pump method locates that window, runs one
 * update download at a time and mirrors its progress into the window title and taskbar button. The
 * hook callback, the pump and a background download task share the progress counters and the
 * pending result. Because the hook is out of context, its events arrive only while the creating
 * thread dispatches messages in PumpEvents. The expected order is Attach, repeated PumpEvents
 * while the core runs, FinishAfterCoreExit, then Dispose.
 */
using System; using System.IO; using System.Threading; using System.Threading.Tasks; using System.Runtime.InteropServices; using System.Text;

internal sealed class FileCheckUpdateWatcher : IDisposable
{
    private const uint EventObjectInvoked=0x8013,PmRemove=0x0001,GaRoot=2;
    /// <summary>
    /// The delegate is kept in a field so the garbage collector cannot free it while the native
    /// hook still points to it.
    /// </summary>
    private readonly WinEventDelegate callback; private readonly uint pid; private IntPtr hook,main;
    private string originalTitle="PentaClash",lastTitle=""; private Task<LauncherAutoUpdater.PendingUpdate?>? checking;
    private LauncherAutoUpdater.PendingUpdate? pending; private bool startupRequested,disposed;
    private readonly CancellationTokenSource cancel=new(); private bool handedOff;
    /// <summary>
    /// downloaded and total are written by the download task's progress callback and read by Paint,
    /// hence the Interlocked calls; nextPaint throttles Paint to once per 250 ms.
    /// </summary>
    private long downloaded,total; private long nextPaint; private ITaskbarList3? taskbar; private object? taskbarObject;

    private FileCheckUpdateWatcher(uint corePid)
    {
        // The hook is limited to the core's process id; a zero handle is only logged, leaving the
        // startup check as the only trigger.
        pid=corePid; callback=OnWinEvent; hook=SetWinEventHook(EventObjectInvoked,EventObjectInvoked,0,callback,pid,0,0);
        LauncherAutoUpdater.WriteStatus(hook!=0 ? "Game-file check event hook attached." : "WARNING: Game-file check event hook unavailable.");
    }
    public static FileCheckUpdateWatcher Attach(int corePid) => new((uint)corePid);

    static string ClassName(IntPtr h){var s=new StringBuilder(100);GetClassNameW(h,s,s.Capacity);return s.ToString();}
    void FindMain()
    {
        EnumWindows((h,_)=>{ GetWindowThreadProcessId(h,out uint processId);
            if(processId!=pid || !IsWindowVisible(h) || ClassName(h)!="PentaClashMain") return true;
            // Enumeration stops at the first visible top-level window of the core process with the
            // expected class; its title becomes the base text for Paint, and an empty title keeps
            // the default.
            main=h; var sb=new StringBuilder(256); GetWindowTextW(h,sb,sb.Capacity); if(sb.Length>0) originalTitle=sb.ToString(); return false; },0);
    }
    void BeginCheck(string reason)
    {
        // At most one check runs, and none starts after disposal or once an update is pending, so
        // repeated button clicks do not queue extra downloads.
        if(disposed || pending!=null || checking!=null) return;
        Interlocked.Exchange(ref downloaded,0); Interlocked.Exchange(ref total,0);
        checking=Task.Run(()=>LauncherAutoUpdater.DownloadUpdate(reason,cancel.Token,(done,size)=>{Interlocked.Exchange(ref total,size);Interlocked.Exchange(ref downloaded,done);}));
    }
    void OnWinEvent(IntPtr sender,uint evt,IntPtr hwnd,int obj,int child,uint thread,uint time)
    {
        // Only an invoke event on a Button with control ID 1011 whose root window has the main
        // window class starts a check.
        if(disposed || evt!=EventObjectInvoked || hwnd==0 || GetDlgCtrlID(hwnd)!=1011 || ClassName(hwnd)!="Button" || ClassName(GetAncestor(hwnd,GaRoot))!="PentaClashMain") return;
        LauncherAutoUpdater.WriteStatus("Game file verification started. Checking launcher version concurrently.");
        BeginCheck("game-file-check");
    }
    void Collect()
    {
        if(checking==null || !checking.IsCompleted) return;
        // A faulted or canceled task is logged and leaves pending null, so a later trigger may
        // start a fresh check.
        try{pending=checking.GetAwaiter().GetResult();}catch(Exception e){ LauncherAutoUpdater.WriteStatus("Update check error: "+e.Message); }
        checking=null; if(pending!=null) LauncherAutoUpdater.WriteStatus("Launcher update verified; installation deferred until the main window closes.");
    }
    void Paint()
    {
        if(main==0 || Environment.TickCount64<nextPaint) return; nextPaint=Environment.TickCount64+250;
        long size=Interlocked.Read(ref total),done=Interlocked.Read(ref downloaded); string t=originalTitle; uint tb=0;
        // A pending update forces done and size to 1 so the taskbar shows a full bar; for example,
        // 3,000,000 of 12,000,000 bytes shows 25% in the title and a quarter-filled bar.
        if(pending!=null){ t+=" | Update ready - close launcher to install"; tb=TBPF_NORMAL; done=size=1; }
        else if(checking!=null){ if(size>0){ t+=" | Launcher update: "+(done*100/size)+"%"; tb=TBPF_NORMAL;} else {t+=" | Checking launcher update...";tb=TBPF_INDETERMINATE;} }
        // The title is resent only when it changes, and the abort-if-hung flag with a 100 ms
        // timeout keeps a frozen core window from stalling the pump.
        if(t!=lastTitle){SendMessageTimeoutW(main,WmSetText,0,t,SmtoAbortIfHung,100,out _);lastTitle=t;}
        try{
            // If creating the COM object throws, both fields stay null and creation is retried on
            // the next paint; the empty catch keeps taskbar failures from interrupting pumping.
            if(taskbar==null && taskbarObject==null){taskbarObject=Activator.CreateInstance(Type.GetTypeFromCLSID(TaskbarListClsid)!);taskbar=(ITaskbarList3)taskbarObject!;taskbar?.HrInit();}
            // tb stays 0 when no check is running, which clears any progress indicator.
            taskbar?.SetProgressState(main,tb); if(tb==TBPF_NORMAL && size>0) taskbar?.SetProgressValue(main,(ulong)Math.Clamp(done,0,size),(ulong)size);
        }catch{}
    }
    public void PumpEvents()
    {
        if(disposed)return;
        while(PeekMessageW(out var msg,0,0,0,PmRemove)){TranslateMessage(in msg);DispatchMessageW(in msg);}
        // The startup check waits until the main window is found, so title and taskbar updates
        // have a target, and it is requested only once.
        if(!startupRequested){FindMain();if(main!=0){startupRequested=true;LauncherAutoUpdater.WriteStatus("Native main window visible; starting background update check.");BeginCheck("startup-background");}}
        Collect();Paint();
    }
    public void FinishAfterCoreExit()
    {
        Collect();
        // An unfinished download is canceled and given two seconds; a result that completes within
        // that window is still collected and can be installed.
        if(pending==null && checking!=null){cancel.Cancel();try{checking.Wait(TimeSpan.FromSeconds(2));}catch{}Collect();}
        // handedOff tells Dispose the staged file now belongs to the installer; on failure it
        // stays false so the staged file gets deleted.
        if(pending!=null){ try{LauncherAutoUpdater.InstallPending(pending);handedOff=true;}catch(Exception e){LauncherAutoUpdater.WriteStatus("Replacement failed: "+e.Message);} }
    }
    public void Dispose()
    {
        // Canceling before unhooking and deleting stops any running download from continuing to
        // report progress after disposal.
        if(disposed)return;disposed=true;cancel.Cancel();if(hook!=0)UnhookWinEvent(hook);
        if(!handedOff && pending!=null){try{File.Delete(pending.StagedExe);}catch{}}
        if(taskbarObject!=null){try{Marshal.FinalReleaseComObject(taskbarObject);}catch{}}
        cancel.Dispose();
    }

    delegate bool EnumCallback(IntPtr hwnd,IntPtr extra);
    delegate void WinEventDelegate(IntPtr hook,uint evt,IntPtr hwnd,int obj,int child,uint thread,uint time);
    [StructLayout(LayoutKind.Sequential)] struct Point{public int X,Y;} [StructLayout(LayoutKind.Sequential)] struct Message{public IntPtr Hwnd;public uint Id;public UIntPtr Wparam;public IntPtr Lparam;public uint Time;public Point Position;public uint Private;}
    const uint WmSetText=0x000C,SmtoAbortIfHung=0x0002,TBPF_NORMAL=2,TBPF_INDETERMINATE=1;
    static readonly Guid TaskbarListClsid=new("56FDF344-FD6D-11D0-958A-006097C9A090");
    [ComImport,Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEA84"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] interface ITaskbarList3{void HrInit();void AddTab(IntPtr h);void DeleteTab(IntPtr h);void ActivateTab(IntPtr h);void SetActiveAlt(IntPtr h);void MarkFullscreenWindow(IntPtr h,[MarshalAs(UnmanagedType.Bool)]bool full);void SetProgressValue(IntPtr h,ulong completed,ulong total);void SetProgressState(IntPtr h,uint flags);}
    [DllImport("user32.dll")] static extern IntPtr SetWinEventHook(uint min,uint max,IntPtr module,WinEventDelegate callback,uint pid,uint thread,uint flags);
    [DllImport("user32.dll")] static extern bool UnhookWinEvent(IntPtr hook);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern int GetClassNameW(IntPtr h,StringBuilder text,int max);[DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern int GetWindowTextW(IntPtr h,StringBuilder text,int max);
    [DllImport("user32.dll")] static extern int GetDlgCtrlID(IntPtr h); [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr h,uint flags);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumCallback cb,IntPtr extra); [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h,out uint processId); [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr SendMessageTimeoutW(IntPtr h,uint msg,IntPtr w,string l,uint flags,uint timeout,out UIntPtr result);
    [DllImport("user32.dll")] static extern bool PeekMessageW(out Message msg,IntPtr h,uint min,uint max,uint remove);[DllImport("user32.dll")] static extern bool TranslateMessage(in Message msg);[DllImport("user32.dll")] static extern IntPtr DispatchMessageW(in Message msg);
}
