// Sketch's parts that run without WPF: the debugger rules of ScriptDebug, driven as the Coder's
// instrumented code drives them, and the Matrix3D composition Canvas builds its transforms from.
using BelleVia.Sketch;
using Xunit;

// ScriptDebug is static: every test class that drives it belongs in this collection.
[CollectionDefinition("ScriptDebug", DisableParallelization = true)]
public class ScriptDebugCollection { }

[Collection("ScriptDebug")]
public class ScriptDebugTests
{
    // Records each pause with the call stack and the callback block seen then.
    sealed class Host : IScriptDebugHost
    {
        public readonly List<(int Site, object[] Values, (int Method, int Site)[] Frames, bool Blocked)> Pauses = new();
        public Func<int, int> Answer = _ => 1;
        public Action OnPoll;

        public int Pause(int site, object[] values)
        {
            Pauses.Add((site, values, ScriptDebug.Frames(), ScriptDebug.CallbacksBlocked));
            return Answer(site);
        }

        public void Poll() => OnPoll?.Invoke();
    }

    static Host Start(int mode, params int[] breakpoints)
    {
        var host = new Host();
        ScriptDebug.Host = host;
        var bits = new bool[40];
        foreach (int b in breakpoints) bits[b] = true;
        ScriptDebug.SetBreakpoints(bits);
        ScriptDebug.Begin(10, mode);
        return host;
    }

    // What DebugInstrumenter makes of: top level sites 10, 11 (calls method 0), 12; method 0 has
    // sites 20 and 21 and throws after them when asked.
    static void Site(int n, object[] values = null)
    {
        if (ScriptDebug.Hit(n)) ScriptDebug.Pause(n, values);
    }

    static void Method(bool fail)
    {
        ScriptDebug.Enter(0);
        try
        {
            Site(20, new object[] { 7 });
            Site(21);
            if (fail) throw new InvalidOperationException();
        }
        finally { ScriptDebug.Leave(); }
    }

    static void Script(bool fail = false)
    {
        Site(10, new object[] { "a" });
        Site(11);
        Method(fail);
        Site(12);
    }

    [Fact]
    public void Breakpoint_pauses_with_values_and_frames_innermost_first()
    {
        var host = Start(1, 20);
        Script();
        var pause = Assert.Single(host.Pauses);
        Assert.Equal(20, pause.Site);
        Assert.Equal(new object[] { 7 }, pause.Values);
        Assert.Equal(new[] { (0, 20), (-1, 11) }, pause.Frames);
        Assert.Equal(new[] { (-1, 12) }, ScriptDebug.Frames());
    }

    [Fact]
    public void Step_mode_pauses_at_each_site_until_continue()
    {
        var host = Start(2, 21);
        // Step at 10 and 11, continue at 20: the next pause is the breakpoint at 21.
        host.Answer = site => site < 20 ? 2 : 1;
        Script();
        Assert.Equal(new[] { 10, 11, 20, 21 }, host.Pauses.Select(p => p.Site));
        Assert.Equal(new object[] { "a" }, host.Pauses[0].Values);
    }

    [Fact]
    public void Loop_break_pauses_and_keeps_the_condition()
    {
        var host = Start(1, 15);
        int rounds = 0;
        while ((!ScriptDebug.Hit(15) || ScriptDebug.Break(15, null)) && rounds < 3) rounds++;
        Assert.Equal(3, rounds);
        Assert.Equal(4, host.Pauses.Count);
    }

    [Fact]
    public void Leave_runs_on_exceptions_and_no_host_never_pauses()
    {
        Start(1, 20);
        Assert.Throws<InvalidOperationException>(() => Script(fail: true));
        Assert.Equal(new[] { (-1, 11) }, ScriptDebug.Frames());

        ScriptDebug.Host = null;
        ScriptDebug.Begin(10, 2);
        Assert.False(ScriptDebug.Hit(10));
    }

    [Fact]
    public void Stop_request_throws_at_the_next_site_or_after_the_pause()
    {
        var host = Start(1, 12);
        host.OnPoll = () => { if (ScriptDebug.Frames()[0].Method == 0) ScriptDebug.RequestStop(); };
        Assert.Throws<ScriptStoppedException>(() => Script());
        Assert.Empty(host.Pauses);
        Assert.Throws<ScriptStoppedException>(ScriptDebug.ThrowIfStopped);

        // A stop chosen while paused ends the script when the pause returns.
        host = Start(1, 10);
        host.Answer = _ => { ScriptDebug.RequestStop(); return 1; };
        Assert.Throws<ScriptStoppedException>(() => Script());
        Assert.Single(host.Pauses);

        // The next run starts clean.
        Start(1);
        ScriptDebug.ThrowIfStopped();
        Script();
    }

    [Fact]
    public void Callbacks_are_blocked_while_paused_and_while_a_block_lasts()
    {
        var host = Start(1, 10);
        Script();
        Assert.True(host.Pauses[0].Blocked);
        Assert.False(ScriptDebug.CallbacksBlocked);

        var outer = ScriptDebug.BlockCallbacks();
        using (ScriptDebug.BlockCallbacks()) Assert.True(ScriptDebug.CallbacksBlocked);
        Assert.True(ScriptDebug.CallbacksBlocked);
        outer.Dispose();
        outer.Dispose();
        Assert.False(ScriptDebug.CallbacksBlocked);
        using (ScriptDebug.BlockCallbacks()) Assert.True(ScriptDebug.CallbacksBlocked);
    }
}

public class Matrix3DTests
{
    static void Near((double X, double Y, double Z) expected, (double X, double Y, double Z) actual)
    {
        Assert.Equal(expected.X, actual.X, 9);
        Assert.Equal(expected.Y, actual.Y, 9);
        Assert.Equal(expected.Z, actual.Z, 9);
    }

    [Fact]
    public void From2D_maps_like_a_2D_matrix_and_keeps_z()
    {
        // x' = a x + c y + e, y' = b x + d y + f
        Near((1 * 2 + 3 * 5 + 7, 2 * 2 + 4 * 5 + 8, 9), Matrix3D.From2D(1, 2, 3, 4, 7, 8).Apply(2, 5, 9));
    }

    [Fact]
    public void Left_operand_is_applied_first()
    {
        var t = Matrix3D.Translate(10, 0, 0);
        var s = Matrix3D.Scale(2, 3, 4);
        Near((22, 3, 4), (t * s).Apply(1, 1, 1));
        Near((12, 3, 4), (s * t).Apply(1, 1, 1));

        // Canvas: Translate(10, 0) then Rotate(π/2) makes _matrix = R * T; y points down, so
        // the turn takes x to y (clockwise on the screen).
        var r = Matrix3D.RotateZ(Math.PI / 2);
        Near((10, 1, 0), (r * t).Apply(1, 0, 0));
        Near((0, 1, 0), Matrix3D.RotateX(Math.PI / 2).Apply(0, 0, -1));
        Near((1, 0, 0), Matrix3D.RotateY(Math.PI / 2).Apply(0, 0, 1));

        // Composition is associative as the orbit's _view product relies on.
        var a = Matrix3D.RotateX(0.3) * Matrix3D.Translate(1, 2, 3);
        var b = Matrix3D.RotateY(-1.1) * Matrix3D.Scale(2, 1, 1);
        Near((a * (b * r)).Apply(1, 2, 3), ((a * b) * r).Apply(1, 2, 3));
        Near(a.Apply(4, 5, 6), (Matrix3D.Identity * a * Matrix3D.Identity).Apply(4, 5, 6));
    }

    [Fact]
    public void Determinant_tells_mirroring_and_16_value_constructor_reads_rows()
    {
        Assert.Equal(24, Matrix3D.Scale(2, 3, 4).Determinant, 9);
        Assert.Equal(-1, Matrix3D.Scale(-1, 1, 1).Determinant, 9);
        Assert.Equal(1, (Matrix3D.RotateX(0.7) * Matrix3D.RotateY(1.3) * Matrix3D.Translate(5, 6, 7)).Determinant, 9);
        // ApplyMatrix passes the 3×3 rows then the offsets.
        Near((1 + 4 * 2 + 7 * 3 + 10, 2 + 5 * 2 + 8 * 3 + 11, 3 + 6 * 2 + 9 * 3 + 12),
            new Matrix3D(1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12).Apply(1, 2, 3));
    }
}
