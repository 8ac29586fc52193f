namespace BelleVia.Sketch;

/// <summary>
/// The side of the debugger that the Coder's instrumented scripts call. Every statement gets a
/// numbered site: "if (ScriptDebug.Hit(n)) ScriptDebug.Pause(n, values);", loop conditions get
/// "(!Hit(n) || Break(n, values))", and each method body runs between Enter(m) and Leave().
/// </summary>
public interface IScriptDebugHost
{
    /// <summary>
    /// Shows the pause at the site with its variable values and blocks until the user goes on.
    /// Returns the command: 2 steps to the next site, anything else continues to the next
    /// breakpoint.
    /// </summary>
    int Pause(int site, object[] values);

    /// <summary>
    /// Called at every site so the host can let its user interface run, for example to see a
    /// Stop click while the script is busy.
    /// </summary>
    void Poll();
}

/// <summary>
/// Thrown at the next site (or console write) after a stop was requested. Canvas callbacks
/// swallow it, so a stopped script ends quietly.
/// </summary>
public class ScriptStoppedException : Exception
{
    public ScriptStoppedException() : base("The script was stopped.")
    {
    }
}

/// <summary>
/// Breakpoints, stepping, the call stack and the stop request of the running script.
/// </summary>
public static class ScriptDebug
{
    /// <summary>
    /// Mode 2 pauses at the next site that is hit; mode 1 only at breakpoints.
    /// </summary>
    static int _mode = 1;
    /// <summary>
    /// Sites below this number belong to earlier builds and never pause.
    /// </summary>
    static int _firstSite;
    static bool[] _breakpoints = Array.Empty<bool>();
    static volatile bool _stopRequested;
    static int _blocked;

    /// <summary>
    /// One frame per entered method, innermost last: the method index (-1 for the top level)
    /// and the last site hit in it (-1 before the first). Each thread has its own stack.
    /// </summary>
    [ThreadStatic]
    static List<(int Method, int Site)> _frames;

    static List<(int Method, int Site)> Stack => _frames ??= new() { (-1, -1) };

    /// <summary>
    /// The debugger that pauses the script; null runs without pausing.
    /// </summary>
    public static IScriptDebugHost Host { get; set; }

    /// <summary>
    /// True while canvas callbacks (Draw, Timer, key and mouse handlers) must not run, for example
    /// while the script is paused and the dispatcher keeps pumping.
    /// </summary>
    public static bool CallbacksBlocked => Volatile.Read(ref _blocked) > 0;

    /// <summary>
    /// Blocks the callbacks until the returned object is disposed. Calls nest.
    /// </summary>
    public static IDisposable BlockCallbacks()
    {
        Interlocked.Increment(ref _blocked);
        return new Unblock();
    }

    sealed class Unblock : IDisposable
    {
        bool _done;

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            Interlocked.Decrement(ref _blocked);
        }
    }

    /// <summary>
    /// Starts a run of the build whose sites begin at firstSite: clears the stop request and the
    /// call stack. Mode 2 pauses at the first site hit, mode 1 only at breakpoints.
    /// </summary>
    public static void Begin(int firstSite, int mode)
    {
        _firstSite = firstSite;
        _mode = mode;
        _stopRequested = false;
        _frames = null;
    }

    /// <summary>
    /// One flag per site id; sites beyond the array have no breakpoint.
    /// </summary>
    public static void SetBreakpoints(bool[] breakpoints) => _breakpoints = breakpoints ?? Array.Empty<bool>();

    /// <summary>
    /// Asks the running script to stop at its next site.
    /// </summary>
    public static void RequestStop() => _stopRequested = true;

    /// <summary>
    /// Throws ScriptStoppedException when a stop was requested.
    /// </summary>
    public static void ThrowIfStopped()
    {
        if (_stopRequested) throw new ScriptStoppedException();
    }

    /// <summary>
    /// Called before each statement: records the site in the current frame, polls the host, and
    /// says whether to pause here (stepping, or a breakpoint on the site).
    /// </summary>
    public static bool Hit(int site)
    {
        ThrowIfStopped();
        var stack = Stack;
        stack[^1] = (stack[^1].Method, site);

        // The poll may handle a Stop click, so the request is checked again after it.
        Host?.Poll();
        ThrowIfStopped();

        if (Host is null || site < _firstSite) return false;
        var breakpoints = _breakpoints;
        return _mode == 2 || (site < breakpoints.Length && breakpoints[site]);
    }

    /// <summary>
    /// Pauses at the site through the host, with callbacks blocked while it waits. The host's
    /// answer sets the mode: step (2) or continue (1). A stop during the pause throws here.
    /// </summary>
    public static void Pause(int site, object[] values)
    {
        var host = Host;
        if (host is null) return;

        int command;
        using (BlockCallbacks())
            command = host.Pause(site, values);

        _mode = command == 2 ? 2 : 1;
        ThrowIfStopped();
    }

    /// <summary>
    /// The pause of a loop condition; returns true so the condition goes on to its own test.
    /// </summary>
    public static bool Break(int site, object[] values)
    {
        Pause(site, values);
        return true;
    }

    /// <summary>
    /// A method body starts: a new frame with no site yet.
    /// </summary>
    public static void Enter(int method) => Stack.Add((method, -1));

    /// <summary>
    /// A method body ends (also by an exception). The top-level frame stays.
    /// </summary>
    public static void Leave()
    {
        var stack = Stack;
        if (stack.Count > 1) stack.RemoveAt(stack.Count - 1);
    }

    /// <summary>
    /// The call stack, innermost frame first: method index (-1 = top level) and the last site hit
    /// in that frame (-1 if none).
    /// </summary>
    public static (int Method, int Site)[] Frames()
    {
        var frames = Stack.ToArray();
        Array.Reverse(frames);
        return frames;
    }
}
