/*
 * Rewrites the single syntax tree of a Sketch program so that each statement and loop condition
 * calls ScriptDebug.Hit with a numbered site and, when hit, Pause or Break with an object[]
 * snapshot of the variables in scope there; method bodies get Enter/Leave calls. Build runs the
 * rewriter, emits the result and, on errors, reads the annotations on inserted nodes to disable
 * one site's snapshot or one method's wrapping, then reruns with a fresh rewriter. Site and method
 * numbers are offset by firstSite and firstMethod, so ids continue past those DebugHost has
 * already appended to its session lists. All semantic queries use the model of the original tree,
 * so positions always refer to the unrewritten source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace Coder.Core.Debugging;

/// <summary>
/// Inserts the debugger's per-site checks into a Sketch program before it
/// runs. Every statement and every loop condition gets a numbered site with
/// a position-sorted snapshot of the variables visible there, and each method
/// body is wrapped in enter/leave calls.
///
/// Conditions keep their original expression; a check is only prepended
/// with &amp;&amp;. Async methods and iterators are never wrapped.
/// </summary>
internal sealed class DebugInstrumenter : CSharpSyntaxRewriter
{
    /// <summary>The result of instrumenting one compilation.</summary>
    public sealed class Result
    {
        /// <summary>
        /// Bytes of the emitted assembly for the successful round.
        /// </summary>
        public byte[] Image = null!;
        /// <summary>
        /// Sites reserved in that round, in reservation order; entry i has the id firstSite + i.
        /// </summary>
        public List<DebugSite> Sites = null!;
        /// <summary>
        /// Display names in method-index order; entry i is entered as firstMethod + i.
        /// </summary>
        public List<string> Methods = null!;
        /// <summary>
        /// How many sites lost their snapshot plus how many methods lost their wrapping before emit
        /// succeeded.
        /// </summary>
        public int Reduced;
        /// <summary>
        /// True when success came only in the round without snapshots or wrapping.
        /// </summary>
        public bool Minimal;
    }

    /// <summary>
    /// The global:: qualifier stops user types named BelleVia from capturing the inserted calls.
    /// </summary>
    private const string ScriptDebugType = "global::BelleVia.Sketch.ScriptDebug";
    /// <summary>
    /// Annotation kinds for inserted checks and wrapped methods; their data is the round-local
    /// index that Build parses back from an error location.
    /// </summary>
    private const string SiteAnnotation = "coder-debug-site";
    private const string MethodAnnotation = "coder-debug-method";
    /// <summary>
    /// Upper bound on snapshot entries; Variables keeps the first 60 of its result, and because
    /// "this" and script fields are appended last, they are dropped first.
    /// </summary>
    private const int MaxVariables = 60;
    /// <summary>
    /// Used for the type names stored in DebugSite.Types.
    /// </summary>
    private static readonly SymbolDisplayFormat TypeFormat = SymbolDisplayFormat.MinimallyQualifiedFormat;
    private readonly SemanticModel _model;
    private readonly CSharpParseOptions _options;
    private readonly List<DebugSite> _sites = new List<DebugSite>();
    private readonly List<string> _methods = new List<string>();
    /// <summary>
    /// Length of text ahead of the user's source in the tree; NewSite subtracts it so site
    /// positions index the user's source as DebugHost sees it.
    /// </summary>
    private readonly int _prefix;
    private readonly int _firstSite;
    private readonly int _firstMethod;
    /// <summary>
    /// These two sets belong to Build and persist across rounds; they hold round-local indexes, not
    /// global ids.
    /// </summary>
    private readonly ISet<int> _noVars;
    private readonly ISet<int> _noWrap;
    /// <summary>
    /// When set, no snapshots are taken (every site passes "null") and no body is wrapped.
    /// </summary>
    private readonly bool _minimal;
    /// <summary>
    /// Null unless the compilation is a script; only then are script-class fields offered in
    /// snapshots.
    /// </summary>
    private readonly INamedTypeSymbol? _scriptClass;

    /// <summary>
    /// One instance per round, so _sites and _methods restart empty each time.
    /// </summary>
    private DebugInstrumenter(SemanticModel model, CSharpParseOptions options, int prefix, int firstSite,
        int firstMethod, ISet<int> noVars, ISet<int> noWrap, bool minimal)
    {
        _model = model;
        _options = options;
        _prefix = prefix;
        _firstSite = firstSite;
        _firstMethod = firstMethod;
        _noVars = noVars;
        _noWrap = noWrap;
        _minimal = minimal;
        _scriptClass = model.Compilation.ScriptClass;
    }

    /// <summary>
    /// Instruments the compilation's (single) syntax tree and emits it. An
    /// error inside an inserted site drops that site's variable snapshot, an
    /// error inside a wrapped method drops the wrapping, and the compilation
    /// is retried. Errors that cannot be attributed switch to a minimal round;
    /// if that fails too, or after five rounds, debugging is not possible.
    /// </summary>
    public static Result Build(CSharpCompilation compilation, SyntaxTree tree, int prefixLength,
        int firstSite, int firstMethod)
    {
        // Taken once from the original tree; every round rewrites that same tree, so the model
        // stays valid for all rounds.
        var model = compilation.GetSemanticModel(tree);
        var noVars = new HashSet<int>();
        var noWrap = new HashSet<int>();
        var minimal = false;
        // Only return or throw leaves this loop; the throw at round 4 caps the work at five emits.
        for (var round = 0; ; round++)
        {
            // Numbering stays identical between rounds because NewSite and Wrap reserve their
            // index before checking noVars, noWrap or minimal, so disabling one site never shifts
            // the numbers of later ones.
            var instrumenter = new DebugInstrumenter(model, (CSharpParseOptions)tree.Options, prefixLength,
                firstSite, firstMethod, noVars, noWrap, minimal);
            var root = instrumenter.Visit(tree.GetRoot());
            var instrumentedTree = tree.WithRootAndOptions(root, tree.Options);
            // Only this tree is swapped, so references and other trees of the compilation are
            // kept.
            var instrumented = compilation.ReplaceSyntaxTree(tree, instrumentedTree);
            using var stream = new System.IO.MemoryStream();
            var emitResult = instrumented.Emit(stream);
            if (emitResult.Success)
                return new Result
                {
                    Image = stream.ToArray(),
                    Sites = instrumenter._sites,
                    Methods = instrumenter._methods,
                    Reduced = noVars.Count + noWrap.Count,
                    Minimal = minimal
                };
            // Warnings never cause a retry.
            var errors = emitResult.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
            // A failing minimal round has nothing left to remove, and a fifth failure ends the
            // attempts.
            if (minimal || round >= 4)
                throw new InvalidOperationException("Debugging is not possible for this program: " +
                    errors.FirstOrDefault());
            // Errors inside an inserted site or wrapped method disable that
            // site or method; anything else falls back to the minimal round.
            var handled = true;
            // What earlier rounds disabled; a second error in a site or method disabled in this
            // round is still progress.
            var oldVars = new HashSet<int>(noVars);
            // Snapshots of the sets as they stood before this round's errors are recorded.
            var oldWrap = new HashSet<int>(noWrap);
            foreach (var diagnostic in errors)
            {
                // Errors in metadata or in another tree cannot be tied to an inserted node.
                if (!diagnostic.Location.IsInSource || diagnostic.Location.SourceTree != instrumentedTree)
                {
                    handled = false;
                    continue;
                }
                // root is the text of instrumentedTree, so the diagnostic span finds the node in
                // it and its annotations are still attached.
                var node = root.FindNode(diagnostic.Location.SourceSpan);
                // The nearest annotated ancestor wins, so an error inside a site check within a
                // wrapped method disables only that site's snapshot, not the method's wrapping.
                var synthesized = node.AncestorsAndSelf().FirstOrDefault(
                    n => n.HasAnnotations(SiteAnnotation) || n.HasAnnotations(MethodAnnotation));
                if (synthesized is null)
                {
                    handled = false;
                    continue;
                }
                if (synthesized.HasAnnotations(SiteAnnotation))
                {
                    var site = int.Parse(synthesized.GetAnnotations(SiteAnnotation).First().Data!);
                    // Annotation data is the round-local index (number minus _firstSite), which is
                    // what noVars and noWrap hold. Re-adding an index that an earlier round
                    // disabled means the error persists, so there is no progress.
                    if (!noVars.Add(site) && oldVars.Contains(site))
                        handled = false; // no progress - fall through to the minimal round
                }
                else
                {
                    // Same progress rule as for sites, applied to method wrapping.
                    var method = int.Parse(synthesized.GetAnnotations(MethodAnnotation).First().Data!);
                    if (!noWrap.Add(method) && oldWrap.Contains(method))
                        handled = false;
                }
            }
            // One unattributable error is enough to make the next round minimal, even if other
            // errors were handled.
            if (!handled)
                minimal = true;
        }
    }

    /// <summary>
    /// In a script, top-level statements and script fields are members of the compilation unit, so
    /// their sites are inserted here as extra global statements.
    /// </summary>
    public override SyntaxNode? VisitCompilationUnit(CompilationUnitSyntax node)
    {
        var members = new List<MemberDeclarationSyntax>();
        foreach (var member in node.Members)
        {
            // The site goes before the statement, so a pause happens before the statement runs.
            if (member is GlobalStatementSyntax { Statement: var statement } && NeedsSite(statement))
                members.Add(SyntaxFactory.GlobalStatement(SiteStatement(statement, HeaderSpan(statement), statement)));
            else if (member is FieldDeclarationSyntax field &&
                field.Declaration.Variables.Any(v => v.Initializer is not null))
                members.Add(SyntaxFactory.GlobalStatement(SiteStatement(field, field.Span, null)));
            // The visited member follows its site, so nested code inside it is instrumented too.
            members.Add((MemberDeclarationSyntax)Visit(member)!);
        }
        return node.WithMembers(SyntaxFactory.List(members));
    }

    /// <summary>
    /// Statements does the visiting of each child itself, so base.VisitBlock is not needed.
    /// </summary>
    public override SyntaxNode? VisitBlock(BlockSyntax node)
    {
        return node.WithStatements(Statements(node.Statements));
    }

    /// <summary>
    /// Labels are visited as well, since case patterns and guards may hold lambdas that need
    /// wrapping.
    /// </summary>
    public override SyntaxNode? VisitSwitchSection(SwitchSectionSyntax node)
    {
        return node.WithLabels(VisitList(node.Labels))
            .WithStatements(Statements(node.Statements));
    }

    /// <summary>
    /// Builds the new statement list: a check before each statement that needs one, followed by the
    /// statement's rewritten form.
    /// </summary>
    private SyntaxList<StatementSyntax> Statements(SyntaxList<StatementSyntax> statements)
    {
        var list = new List<StatementSyntax>();
        foreach (var statement in statements)
        {
            if (NeedsSite(statement))
                list.Add(SiteStatement(statement, HeaderSpan(statement), statement));
            list.Add((StatementSyntax)Visit(statement)!);
        }
        return SyntaxFactory.List(list);
    }

    /// <summary>
    /// Blocks are skipped because their own statements get sites; while, for and do get sites
    /// through their conditions instead; a labeled statement's inner statement gets the site; try,
    /// checked and unsafe consist of blocks; local functions do not run where they are declared.
    /// </summary>
    private static bool NeedsSite(StatementSyntax s) =>
        s is not (BlockSyntax or LocalFunctionStatementSyntax or EmptyStatementSyntax
            or LabeledStatementSyntax or WhileStatementSyntax or ForStatementSyntax
            or DoStatementSyntax or TryStatementSyntax or CheckedStatementSyntax
            or UnsafeStatementSyntax);

    /// <summary>
    /// Used for statements embedded in if, else and loop bodies, which are not members of a
    /// statement list; blocks come back unchanged because their contents already carry sites.
    /// </summary>
    private StatementSyntax Embed(StatementSyntax original, StatementSyntax? visited)
    {
        if (!NeedsSite(original))
            return visited!;
        // "if (Hit(n)) Pause(n, v);\n" + "visited" as a block: the check can
        // never become the body of an if/else/loop by itself.
        return SyntaxFactory.Block(SiteStatement(original, HeaderSpan(original), original), visited!);
    }

    /// <summary>
    /// The span a site reports, so a breakpoint maps to the statement header rather than its whole
    /// body: for "if (a)\n{ ... }" only "if (a)" counts.
    /// </summary>
    private static TextSpan HeaderSpan(StatementSyntax s) => s switch
    {
        IfStatementSyntax n => FromTo(n, n.CloseParenToken),
        WhileStatementSyntax n => FromTo(n, n.CloseParenToken),
        ForStatementSyntax n => FromTo(n, n.CloseParenToken),
        CommonForEachStatementSyntax n => FromTo(n, n.CloseParenToken),
        UsingStatementSyntax n => FromTo(n, n.CloseParenToken),
        LockStatementSyntax n => FromTo(n, n.CloseParenToken),
        FixedStatementSyntax n => FromTo(n, n.CloseParenToken),
        SwitchStatementSyntax n => n.CloseParenToken.IsKind(SyntaxKind.None)
            ? TextSpan.FromBounds(n.SpanStart, n.Expression.Span.End)
            : FromTo(n, n.CloseParenToken),
        DoStatementSyntax n => TextSpan.FromBounds(n.WhileKeyword.SpanStart, n.SemicolonToken.Span.End),
        _ => s.Span
    };

    private static TextSpan FromTo(SyntaxNode start, SyntaxToken end) =>
        TextSpan.FromBounds(start.SpanStart, end.Span.End);

    /// <summary>
    /// NeedsSite is asked about the original branch while the visited branch is embedded; an "else
    /// if" branch is itself an if statement, so each link of the chain gets its own site.
    /// </summary>
    public override SyntaxNode? VisitIfStatement(IfStatementSyntax node)
    {
        var visited = (IfStatementSyntax)base.VisitIfStatement(node)!;
        visited = visited.WithStatement(Embed(node.Statement, visited.Statement));
        if (node.Else is not null)
            visited = visited.WithElse(visited.Else!.WithStatement(Embed(node.Else.Statement, visited.Else.Statement)));
        return visited;
    }

    /// <summary>
    /// The check runs each time the condition is evaluated, that is before every iteration,
    /// including the first.
    /// </summary>
    public override SyntaxNode? VisitWhileStatement(WhileStatementSyntax node)
    {
        var visited = (WhileStatementSyntax)base.VisitWhileStatement(node)!;
        // A constant true condition stays as it is, so the compiler still knows that the loop ends
        // only by break or return; its check goes first into the body instead.
        if (_model.GetConstantValue(node.Condition).Value is true)
            return visited.WithStatement(SyntaxFactory.Block(SiteStatement(node.Condition, HeaderSpan(node), node.Condition),
                Embed(node.Statement, visited.Statement)));
        return visited
            .WithCondition(Condition(HeaderSpan(node), node.Condition, node.Condition, visited.Condition))
            .WithStatement(Embed(node.Statement, visited.Statement));
    }

    /// <summary>
    /// The condition runs after the body, so the check fires once per iteration after the body has
    /// run.
    /// </summary>
    public override SyntaxNode? VisitDoStatement(DoStatementSyntax node)
    {
        var visited = (DoStatementSyntax)base.VisitDoStatement(node)!;
        // As in a while loop, but the check goes last into the body, where the condition runs.
        if (_model.GetConstantValue(node.Condition).Value is true)
            return visited.WithStatement(SyntaxFactory.Block(Embed(node.Statement, visited.Statement),
                SiteStatement(node.Condition, HeaderSpan(node), node.Condition)));
        return visited
            .WithCondition(Condition(HeaderSpan(node), node.Condition, node.Condition, visited.Condition))
            .WithStatement(Embed(node.Statement, visited.Statement));
    }

    /// <summary>
    /// With no condition, the body stands in as the flow node for data-flow analysis; the check
    /// then sits at the start of the body, after the initializer has run.
    /// </summary>
    public override SyntaxNode? VisitForStatement(ForStatementSyntax node)
    {
        var visited = (ForStatementSyntax)base.VisitForStatement(node)!;
        SyntaxNode flow = node.Condition is null ? node.Statement : node.Condition;
        // As in a while loop, a missing or constant true condition stays as it is.
        if (node.Condition is null || _model.GetConstantValue(node.Condition).Value is true)
            return visited.WithStatement(SyntaxFactory.Block(SiteStatement(flow, HeaderSpan(node), flow),
                Embed(node.Statement, visited.Statement)));
        return visited
            .WithCondition(Condition(HeaderSpan(node), flow, node.Condition, visited.Condition))
            .WithStatement(Embed(node.Statement, visited.Statement));
    }

    /// <summary>
    /// The foreach header's site comes from the enclosing list or Embed; only the body is handled
    /// here.
    /// </summary>
    public override SyntaxNode? VisitForEachStatement(ForEachStatementSyntax node)
    {
        var visited = (ForEachStatementSyntax)base.VisitForEachStatement(node)!;
        return visited.WithStatement(Embed(node.Statement, visited.Statement));
    }

    public override SyntaxNode? VisitForEachVariableStatement(ForEachVariableStatementSyntax node)
    {
        var visited = (ForEachVariableStatementSyntax)base.VisitForEachVariableStatement(node)!;
        return visited.WithStatement(Embed(node.Statement, visited.Statement));
    }

    public override SyntaxNode? VisitUsingStatement(UsingStatementSyntax node)
    {
        var visited = (UsingStatementSyntax)base.VisitUsingStatement(node)!;
        return visited.WithStatement(Embed(node.Statement, visited.Statement));
    }

    public override SyntaxNode? VisitLockStatement(LockStatementSyntax node)
    {
        var visited = (LockStatementSyntax)base.VisitLockStatement(node)!;
        return visited.WithStatement(Embed(node.Statement, visited.Statement));
    }

    public override SyntaxNode? VisitFixedStatement(FixedStatementSyntax node)
    {
        var visited = (FixedStatementSyntax)base.VisitFixedStatement(node)!;
        return visited.WithStatement(Embed(node.Statement, visited.Statement));
    }

    /// <summary>
    /// The label itself gets no site; its inner statement does, inside a block after the label, so
    /// a goto to the label still runs the check.
    /// </summary>
    public override SyntaxNode? VisitLabeledStatement(LabeledStatementSyntax node)
    {
        var visited = (LabeledStatementSyntax)base.VisitLabeledStatement(node)!;
        return visited.WithStatement(Embed(node.Statement, visited.Statement));
    }

    /// <summary>
    /// Rewrites a condition expression: the original expression is kept and
    /// a check is prepended with &amp;&amp;. Without a condition the check
    /// alone becomes the condition.
    /// </summary>
    private ExpressionSyntax Condition(TextSpan span, SyntaxNode flow, ExpressionSyntax? original, ExpressionSyntax? visited)
    {
        // Variables are looked up where the original condition starts, or at the flow node when
        // there is no condition.
        var position = (original ?? flow).SpanStart;
        var (number, vars) = NewSite(span, position, flow);
        // If Hit is false, the left operand is true at once and only the original condition
        // decides; if Hit is true, Break's result decides and a false result ends the loop without
        // evaluating the condition.
        var check = SyntaxFactory
            .ParseExpression($"(!{ScriptDebugType}.Hit({number}) || {ScriptDebugType}.Break({number}, {vars}))", 0, _options, true)
            .WithAdditionalAnnotations(new SyntaxAnnotation(SiteAnnotation, (number - _firstSite).ToString()));
        // Without a condition, the check alone decides. When the site is hit, the loop continues
        // only if Break returns true.
        if (visited is null)
            return check;
        // The parentheses keep precedence: "a || b" becomes "check && (a || b)", not "check && a
        // || b".
        return SyntaxFactory.BinaryExpression(SyntaxKind.LogicalAndExpression, check,
            SyntaxFactory.ParenthesizedExpression(visited));
    }

    /// <summary>
    /// Emits the statement form of a site; its position and flow node are taken from the original
    /// node, so snapshots see the variables in scope before that statement.
    /// </summary>
    private StatementSyntax SiteStatement(SyntaxNode original, TextSpan span, SyntaxNode? flow)
    {
        var (number, vars) = NewSite(span, original.SpanStart, flow);
        return SyntaxFactory
            .ParseStatement($"if ({ScriptDebugType}.Hit({number})) {ScriptDebugType}.Pause({number}, {vars});", 0, _options, true)
            .WithAdditionalAnnotations(new SyntaxAnnotation(SiteAnnotation, (number - _firstSite).ToString()));
    }

    /// <summary>
    /// Each method-like member is visited first, so its body is already instrumented when Wrap puts
    /// the enter/leave frame around it.
    /// </summary>
    public override SyntaxNode? VisitMethodDeclaration(MethodDeclarationSyntax node) =>
        WrapMember(node, (BaseMethodDeclarationSyntax)base.VisitMethodDeclaration(node)!);
    public override SyntaxNode? VisitConstructorDeclaration(ConstructorDeclarationSyntax node) =>
        WrapMember(node, (BaseMethodDeclarationSyntax)base.VisitConstructorDeclaration(node)!);
    public override SyntaxNode? VisitDestructorDeclaration(DestructorDeclarationSyntax node) =>
        WrapMember(node, (BaseMethodDeclarationSyntax)base.VisitDestructorDeclaration(node)!);
    public override SyntaxNode? VisitOperatorDeclaration(OperatorDeclarationSyntax node) =>
        WrapMember(node, (BaseMethodDeclarationSyntax)base.VisitOperatorDeclaration(node)!);
    public override SyntaxNode? VisitConversionOperatorDeclaration(ConversionOperatorDeclarationSyntax node) =>
        WrapMember(node, (BaseMethodDeclarationSyntax)base.VisitConversionOperatorDeclaration(node)!);

    /// <summary>
    /// An expression body becomes a block, and the semicolon that ended the "=&gt;" form is
    /// dropped; the annotation on the whole member lets Build disable its wrapping.
    /// </summary>
    private SyntaxNode? WrapMember(BaseMethodDeclarationSyntax node, BaseMethodDeclarationSyntax visited)
    {
        var block = Wrap(node, node.Body, node.ExpressionBody?.Expression, visited.Body,
            visited.ExpressionBody?.Expression,
            _model.GetDeclaredSymbol(node), out var method);
        if (block is null)
            return visited;
        return visited.WithBody(block).WithExpressionBody(null).WithSemicolonToken(default)
            .WithAdditionalAnnotations(new SyntaxAnnotation(MethodAnnotation, method.ToString()));
    }

    public override SyntaxNode? VisitAccessorDeclaration(AccessorDeclarationSyntax node)
    {
        var visited = (AccessorDeclarationSyntax)base.VisitAccessorDeclaration(node)!;
        // Auto-accessors such as "get;" have no body and take no method index.
        if (node.Body is null && node.ExpressionBody is null)
            return visited;
        var block = Wrap(node, node.Body, node.ExpressionBody?.Expression, visited.Body,
            visited.ExpressionBody?.Expression,
            _model.GetDeclaredSymbol(node), out var method);
        if (block is null)
            return visited;
        return visited.WithBody(block).WithExpressionBody(null).WithSemicolonToken(default)
            .WithAdditionalAnnotations(new SyntaxAnnotation(MethodAnnotation, method.ToString()));
    }

    /// <summary>
    /// Local functions are wrapped like methods; NeedsSite keeps a site from appearing before their
    /// declaration.
    /// </summary>
    public override SyntaxNode? VisitLocalFunctionStatement(LocalFunctionStatementSyntax node)
    {
        var visited = (LocalFunctionStatementSyntax)base.VisitLocalFunctionStatement(node)!;
        var block = Wrap(node, node.Body, node.ExpressionBody?.Expression, visited.Body,
            visited.ExpressionBody?.Expression,
            _model.GetDeclaredSymbol(node), out var method);
        if (block is null)
            return visited;
        return visited.WithBody(block).WithExpressionBody(null).WithSemicolonToken(default)
            .WithAdditionalAnnotations(new SyntaxAnnotation(MethodAnnotation, method.ToString()));
    }

    public override SyntaxNode? VisitParenthesizedLambdaExpression(ParenthesizedLambdaExpressionSyntax node) =>
        WrapLambda(node, (AnonymousFunctionExpressionSyntax)base.VisitParenthesizedLambdaExpression(node)!);
    public override SyntaxNode? VisitSimpleLambdaExpression(SimpleLambdaExpressionSyntax node) =>
        WrapLambda(node, (AnonymousFunctionExpressionSyntax)base.VisitSimpleLambdaExpression(node)!);
    public override SyntaxNode? VisitAnonymousMethodExpression(AnonymousMethodExpressionSyntax node) =>
        WrapLambda(node, (AnonymousFunctionExpressionSyntax)base.VisitAnonymousMethodExpression(node)!);

    /// <summary>
    /// The lambda's symbol comes from symbol info, since lambdas are not declarations.
    /// </summary>
    private SyntaxNode? WrapLambda(AnonymousFunctionExpressionSyntax node, AnonymousFunctionExpressionSyntax visited)
    {
        var block = Wrap(node, node.Block, node.ExpressionBody, visited.Block, visited.ExpressionBody,
            _model.GetSymbolInfo(node).Symbol as IMethodSymbol, out var method);
        if (block is null)
            return visited;
        return visited.WithExpressionBody(null).WithBlock(block)
            .WithAdditionalAnnotations(new SyntaxAnnotation(MethodAnnotation, method.ToString()));
    }

    /// <summary>
    /// Wraps a method body's statements in enter/leave calls (and hit-checks
    /// one site for expression bodies). Returns null when the body is not
    /// wrapped - unknown symbols, minimal or disabled methods, async bodies
    /// and iterators.
    /// </summary>
    private BlockSyntax? Wrap(SyntaxNode node, BlockSyntax? block, ExpressionSyntax? expression,
        BlockSyntax? visitedBlock, ExpressionSyntax? visitedExpression, IMethodSymbol? symbol, out int method)
    {
        // The index and display name are registered before any early return, so method numbers
        // stay aligned across rounds even for bodies left unwrapped.
        method = _methods.Count;
        _methods.Add(DisplayName(symbol));
        (int Number, string Vars) entry = expression is null
            ? default
            : NewSite(expression.Span, expression.SpanStart, expression);
        if (symbol is null || _minimal || _noWrap.Contains(method) || symbol.IsAsync || IsIterator(block))
            return null;
        BlockSyntax body;
        if (visitedBlock is not null)
            body = visitedBlock;
        else if (visitedExpression is not null)
        {
            // For "int F() => x + 1;" the body becomes "return x + 1;", for a void "G() => Log();"
            // it becomes "Log();", and "=> throw e" becomes a throw statement, since a throw
            // expression cannot stand alone.
            StatementSyntax statement = visitedExpression switch
            {
                ThrowExpressionSyntax t => SyntaxFactory.ThrowStatement(t.Expression),
                _ when symbol.ReturnsVoid => SyntaxFactory.ExpressionStatement(visitedExpression),
                _ => SyntaxFactory.ReturnStatement(visitedExpression)
            };
            StatementSyntax hit = SyntaxFactory
                .ParseStatement($"if ({ScriptDebugType}.Hit({entry.Number})) {ScriptDebugType}.Pause({entry.Number}, {entry.Vars});", 0, _options, true)
                .WithAdditionalAnnotations(new SyntaxAnnotation(SiteAnnotation, (entry.Number - _firstSite).ToString()));
            body = SyntaxFactory.Block(hit, statement);
        }
        else
            return null;
        // The frame is parsed with an empty try block, which is then swapped for the body; Leave
        // in finally pairs with Enter on normal return and on exceptions.
        var wrapper = (BlockSyntax)SyntaxFactory.ParseStatement(
            $"{{ {ScriptDebugType}.Enter({_firstMethod + method}); try {{ }} finally {{ {ScriptDebugType}.Leave(); }} }}", 0, _options, true);
        var trySt = (TryStatementSyntax)wrapper.Statements[1];
        return wrapper.ReplaceNode(trySt, trySt.WithBlock(body));
    }

    /// <summary>
    /// Yields inside nested lambdas or local functions belong to those, so the search does not
    /// descend into them.
    /// </summary>
    private static bool IsIterator(BlockSyntax? block) =>
        block is not null && block.DescendantNodes(n =>
            n is not AnonymousFunctionExpressionSyntax and not LocalFunctionStatementSyntax).OfType<YieldStatementSyntax>().Any();

    /// <summary>
    /// Names for the frame list, for example "Shape.Area()", "Shape()", "Shape.Size.get" or "lambda
    /// in Shape.Area()"; script-class members and local functions have no owner prefix, and a null
    /// symbol gives "?".
    /// </summary>
    private string DisplayName(IMethodSymbol? m)
    {
        if (m is null)
            return "?";
        if (m.MethodKind == MethodKind.AnonymousFunction)
        {
            // Steps out through nested lambdas to the first enclosing method that is not a lambda.
            var outer = m.ContainingSymbol as IMethodSymbol;
            while (outer is not null && outer.MethodKind == MethodKind.AnonymousFunction)
                outer = outer.ContainingSymbol as IMethodSymbol;
            return outer is not null && outer.Locations.Any(l => l.IsInSource)
                ? "lambda in " + DisplayName(outer) : "lambda";
        }
        var owner = m.ContainingType is not null && !m.ContainingType.IsScriptClass && m.MethodKind != MethodKind.LocalFunction
            ? m.ContainingType.Name + "."
            : "";
        return m.MethodKind switch
        {
            MethodKind.Constructor or MethodKind.StaticConstructor => owner + m.ContainingType?.Name + "()",
            MethodKind.Destructor => owner + "~" + m.ContainingType?.Name + "()",
            MethodKind.PropertyGet or MethodKind.PropertySet or MethodKind.EventAdd or MethodKind.EventRemove =>
                owner + m.AssociatedSymbol?.Name + "." + m.MethodKind switch
                {
                    MethodKind.PropertyGet => "get",
                    MethodKind.PropertySet => "set",
                    MethodKind.EventAdd => "add",
                    _ => "remove"
                },
            _ => owner + m.Name + "()"
        };
    }

    /// <summary>
    /// Reserves a site; returns its id and the "new object[] { ... }"
    /// expression to use as its snapshot argument ("null" for none).
    /// </summary>
    private (int Number, string Vars) NewSite(TextSpan span, int position, SyntaxNode? flow)
    {
        // Index is round-local; Start is shifted by the prefix so it points into the user's
        // source.
        var index = _sites.Count;
        var site = new DebugSite { Start = span.Start - _prefix, Length = span.Length };
        _sites.Add(site);
        // Stays "null" when minimal, disabled or when nothing is visible, so the check passes no
        // array.
        var vars = "null";
        if (!_minimal && !_noVars.Contains(index))
        {
            var variables = Variables(position, flow);
            if (variables.Count > 0)
            {
                site.Names = variables.Select(v => v.Name).ToArray();
                site.Types = variables.Select(v => v.Type).ToArray();
                // The "@" prefix keeps each name a valid identifier even when it matches a
                // keyword.
                vars = "new object[] { " + string.Join(", ", variables.Select(v => v.Expression)) + " }";
            }
        }
        // The caller receives the global id, which is what the inserted calls pass to ScriptDebug.
        return (_firstSite + index, vars);
    }

    private readonly record struct Variable(string Name, string Type, string Expression, int Order);

    /// <summary>
    /// The variables visible at a position, position-ordered: definitely
    /// assigned locals and parameters of the enclosing chain of methods and
    /// lambdas, "this" for instance members, and the script-class fields of
    /// a script; at most MaxVariables.
    /// </summary>
    private List<Variable> Variables(int position, SyntaxNode? flow)
    {
        var found = new List<Variable>();
        // Inside a lambda body this is the lambda, so the chain below starts at the innermost
        // function.
        var enclosing = _model.GetEnclosingSymbol(position);
        // Innermost-first chain; the outermost method decides instance-ness.
        var chain = new List<IMethodSymbol>();
        // For a lambda inside local function L inside method M, the chain is [lambda, L, M]; it
        // stops at the first ordinary method, or at a static lambda or local function, which
        // cannot capture outer variables.
        for (ISymbol? e = enclosing; e is IMethodSymbol m; e = m.ContainingSymbol)
        {
            chain.Add(m);
            if (m.MethodKind != MethodKind.LocalFunction && m.MethodKind != MethodKind.AnonymousFunction)
                break;
            if (m.IsStatic)
                break;
        }
        var innermost = chain.FirstOrDefault();
        var outermost = chain.LastOrDefault();
        var symbols = new List<ISymbol>();
        // With no flow node only parameters are collected.
        if (flow is not null)
        {
            try
            {
                // Only locals assigned on every path to the flow node are taken, so reading them
                // in the snapshot does not make the compiler reject the program as reading an
                // unassigned local.
                var analysis = flow is StatementSyntax s
                    ? _model.AnalyzeDataFlow(s)
                    : flow is ExpressionSyntax e ? _model.AnalyzeDataFlow(e) : null;
                // A failed analysis, or one that throws, leaves just the parameters.
                if (analysis is { Succeeded: true })
                    symbols.AddRange(analysis.DefinitelyAssignedOnEntry);
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        }
        // out parameters are skipped; they are not assigned on entry.
        foreach (var m in chain)
            symbols.AddRange(m.Parameters.Where(p => p.RefKind != RefKind.Out));
        var seen = new HashSet<ISymbol>(SymbolEqualityComparer.Default);
        foreach (var symbol in symbols)
        {
            // A parameter can arrive both from data flow and from the parameter list; the first
            // copy wins.
            if (!seen.Add(symbol))
                continue;
            if (symbol is not (ILocalSymbol or IParameterSymbol { IsThis: false, IsDiscard: false }))
                continue;
            var type = symbol is ILocalSymbol l ? l.Type : ((IParameterSymbol)symbol).Type;
            var isRef = symbol is ILocalSymbol local ? local.IsRef : ((IParameterSymbol)symbol).RefKind != RefKind.None;
            // Unnamed symbols and compiler-generated names starting with '<' cannot be written in
            // source.
            if (symbol.Name.Length == 0 || symbol.Name.StartsWith('<') || !Displayable(type))
                continue;
            // Only variables of the methods in the chain are usable here.
            if (chain.Count > 0 && !chain.Contains(symbol.ContainingSymbol as IMethodSymbol, SymbolEqualityComparer.Default))
                continue;
            // ref/out locals of an OUTER method are not captured.
            if (isRef && !SymbolEqualityComparer.Default.Equals(symbol.ContainingSymbol, innermost))
                continue;
            // The name must bind to this very symbol at the position, so shadowed or out-of-scope
            // variables are skipped.
            if (!Resolves(position, symbol))
                continue;
            // Order is the declaration position, so the sort below yields source order.
            found.Add(new Variable(symbol.Name, type.ToDisplayString(TypeFormat), "@" + symbol.Name, OrderOf(symbol)));
        }
        // Sorting happens before "this" and fields are appended, so those always follow the locals
        // and parameters whatever their Order values.
        found.Sort((a, b) => a.Order.CompareTo(b.Order));
        // "this" when the outermost method is an instance member.
        if (outermost is not null && !outermost.IsStatic && outermost.MethodKind is not (MethodKind.AnonymousFunction
            or MethodKind.LocalFunction) && outermost.ContainingType is { IsScriptClass: false } thisType)
            if (!thisType.IsValueType || chain.Count <= 1)
                found.Add(new Variable("this", thisType.ToDisplayString(TypeFormat), "this", int.MaxValue - 1));
        // Script-class fields; at top level only those declared before the
        // position.
        if (_scriptClass is not null)
        {
            // Script fields are in scope at top level and in instance methods of the script class.
            var atTopLevel = IsTopLevel(position);
            var scriptContext = atTopLevel || (outermost is not null && !outermost.IsStatic &&
                SymbolEqualityComparer.Default.Equals(outermost.ContainingType, _scriptClass));
            if (scriptContext)
                foreach (var f in _scriptClass.GetMembers().OfType<IFieldSymbol>())
                {
                    if ((f.IsImplicitlyDeclared || f.Name.StartsWith('<')) || !Displayable(f.Type))
                        continue;
                    var order = OrderOf(f);
                    // At top level only fields declared before the position are offered: at a site
                    // at position 150, a field declared at 200 is skipped.
                    if (atTopLevel && order >= position)
                        continue;
                    if (!Resolves(position, f))
                        continue;
                    found.Add(new Variable(f.Name, f.Type.ToDisplayString(TypeFormat), "@" + f.Name, int.MaxValue));
                }
        }
        // Cutting the tail keeps the earliest-declared locals when the limit is exceeded.
        return found.Count > MaxVariables ? found.GetRange(0, MaxVariables) : found;
    }

    /// <summary>
    /// A position counts as top level when no method, accessor, lambda, local function or type
    /// declaration encloses its token.
    /// </summary>
    private bool IsTopLevel(int position)
    {
        var token = _model.SyntaxTree.GetRoot().FindToken(position);
        return !token.Parent!.AncestorsAndSelf().Any(a => a is BaseMethodDeclarationSyntax or AccessorDeclarationSyntax
            or AnonymousFunctionExpressionSyntax or LocalFunctionStatementSyntax or BaseTypeDeclarationSyntax);
    }

    private bool Resolves(int position, ISymbol symbol) =>
        _model.LookupSymbols(position, name: symbol.Name).Contains(symbol, SymbolEqualityComparer.Default);

    /// <summary>
    /// Symbols without a source location get int.MaxValue - 2, which sorts them after every
    /// declared one.
    /// </summary>
    private static int OrderOf(ISymbol symbol)
    {
        var location = symbol.Locations.FirstOrDefault(l => l.IsInSource);
        return location is null ? int.MaxValue - 2 : location.SourceSpan.Start;
    }

    /// <summary>
    /// Rejects types that cannot be placed in an object[]: error types, pointers, function
    /// pointers, ref structs such as Span&lt;T&gt;, and void.
    /// </summary>
    private static bool Displayable(ITypeSymbol? type)
    {
        if (type is null)
            return false;
        if (type.TypeKind is TypeKind.Error or TypeKind.Pointer or TypeKind.FunctionPointer)
            return false;
        if (type.IsRefLikeType)
            return false;
        return type.SpecialType != SpecialType.System_Void;
    }

}
