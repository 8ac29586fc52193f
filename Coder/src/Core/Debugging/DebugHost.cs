using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.Text;
using BelleVia.Sketch;

namespace Coder.Core.Debugging;

/// <summary>
/// Debug host for instrumented scripts: registers the sites and methods of each build, maps
/// breakpoint lines onto sites, and suspends the script in a nested dispatcher frame when it pauses.
/// </summary>
internal sealed class DebugHost : IScriptDebugHost
{
    /// <summary>All sites that have ever been registered this session, in site-id order.</summary>
    private readonly List<DebugSite> _sites = new();
    private readonly List<string> _methods = new();
    private int _firstSite; // sites of the build this host is currently executing
    private readonly Stopwatch _sincePump = Stopwatch.StartNew();

    public static readonly DebugHost Instance = new();

    public int NextSite => _sites.Count;
    public int NextMethod => _methods.Count;

    /// <summary>Raised on the dispatcher thread while script execution is suspended.</summary>
    public event Action<DebugInfo>? Paused;
    /// <summary>1-based lines with breakpoints right now.</summary>
    public Func<int[]>? BreakpointLines { get; set; }

    private DispatcherFrame? _frame;
    private int _command;
    public bool IsPaused => _frame is not null;

    public void Begin(string source, DebugInstrumenter.Result build, int mode)
    {
        var text = SourceText.From(source);
        foreach (var site in build.Sites)
        {
            site.Line = LineOf(text, site.Start);
            site.EndLine = LineOf(text, site.Start + site.Length);
        }
        // Taken before AddRange, so site ids keep counting across builds and index the whole
        // session's list.
        _firstSite = _sites.Count;
        _sites.AddRange(build.Sites);
        _methods.AddRange(build.Methods);
        ScriptDebug.Host = this;
        ApplyBreakpoints();
        // Any mode other than 2 runs as mode 1.
        ScriptDebug.Begin(_firstSite, mode == 2 ? 2 : 1);
    }

    private static int LineOf(SourceText text, int position) =>
        text.Lines.GetLineFromPosition(Math.Clamp(position, 0, text.Length)).LineNumber + 1;

    /// <summary>Blocks in a nested dispatcher frame until Resume or Stop; returns the command the UI
    /// chose. The dispatcher keeps pumping meanwhile.</summary>
    public int Pause(int site, object?[] values)
    {
        var frames = new List<(string method, DebugSite? site)>();
        foreach (var (methodIndex, siteIndex) in ScriptDebug.Frames())
            frames.Add((methodIndex < 0 ? "(top-level code)" : _methods[methodIndex],
                        siteIndex >= 0 ? _sites[siteIndex] : null));
        var info = DebugFormatter.PauseInfo(_sites[site], values, frames);
        // Default when the frame ends without Resume, as Stop does.
        _command = 1;
        var frame = new DispatcherFrame();
        _frame = frame;
        try
        {
            Paused?.Invoke(info);
            Dispatcher.PushFrame(frame);
        }
        finally
        {
            _frame = null;
            // Restarted so Poll does not pump again right after resuming.
            _sincePump.Restart();
        }
        return _command;
    }

    public void Resume(int command)
    {
        if (_frame is null) return;
        _command = command;
        _frame.Continue = false;
    }

    public void Stop()
    {
        ScriptDebug.RequestStop();
        if (_frame is not null) _frame.Continue = false;
    }

    public void Poll()
    {
        // Pumps at most once per 40 ms to limit the cost of polling.
        if (_sincePump.ElapsedMilliseconds < 40) return;
        // Let queued dispatcher work run; with callbacks blocked, user code can't re-enter the
        // script through it.
        using (ScriptDebug.BlockCallbacks())
            Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.Background);
        _sincePump.Restart();
    }

    // ---- breakpoints: lines → sites of the current build ---------

    public void ApplyBreakpoints()
    {
        var lines = BreakpointLines?.Invoke() ?? Array.Empty<int>();
        // Sized to every site ever registered, so sites of earlier builds always stay false; only
        // the current build's range is set.
        var bits = new bool[_sites.Count];
        foreach (var line in lines)
        {
            // Prefer a statement site that *contains* the line; otherwise the next site from that
            // line on.
            int match = -1;
            for (int i = _firstSite; i < _sites.Count; i++)
            {
                var s = _sites[i];
                if (s.Line <= line && line <= s.EndLine && s.Line > match) match = s.Line;
            }
            if (match < 0)
            {
                match = int.MaxValue;
                for (int i = _firstSite; i < _sites.Count; i++)
                    if (_sites[i].Line >= line && _sites[i].Line < match) match = _sites[i].Line;
                // No site at or after the line, so this breakpoint is dropped.
                if (match == int.MaxValue) continue;
            }
            // Every site starting on the matched line is enabled, not just one.
            for (int i = _firstSite; i < _sites.Count; i++)
                if (_sites[i].Line == match) bits[i] = true;
        }
        ScriptDebug.SetBreakpoints(bits);
    }
}

internal sealed class DebugSite
{
    public int Start, Length;
    public int Line { get; set; }
    public int EndLine { get; set; }
    public string[] Names = Array.Empty<string>();
    public string[] Types = Array.Empty<string>();
}
