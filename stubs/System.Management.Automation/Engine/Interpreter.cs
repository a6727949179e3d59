// Part of the stand-in for System.Management.Automation (Windows PowerShell 5.1): runs the
// syntax tree from Parser.cs. Scripts given to a runspace run in its global scope, so variables
// stay for later pipelines of the same runspace, as with Command(script, true) in PowerShell.
// Errors follow PowerShell's three kinds: non-terminating (written to the error stream),
// statement-terminating (an unknown command, a parameter binding error: written to the error
// stream, the script goes on with its next statement) and script-terminating (throw, a failing
// cmdlet's CmdletInvocationException, an error under ErrorAction Stop: thrown from Invoke).
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation.Host;

namespace System.Management.Automation.StandIn
{
    internal sealed class Scope
    {
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public Scope(Scope parent)
        {
            Parent = parent;
        }

        public Scope Parent { get; }

        public bool TryGet(string name, out object value)
        {
            for (Scope scope = this; scope != null; scope = scope.Parent)
            {
                if (scope.variables.TryGetValue(name, out value))
                {
                    return true;
                }
            }
            value = null;
            return false;
        }

        public void Set(string name, object value)
        {
            variables[name] = value;
        }
    }

    /// <summary>What a runspace keeps between pipelines.</summary>
    internal sealed class SessionState
    {
        public SessionState(PSHost host)
        {
            Host = host;
            Global = new Scope(null);
        }

        public PSHost Host { get; }

        public Scope Global { get; }

        public HashSet<string> LoadedSnapins { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public HashSet<string> ImportedModules { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>One running pipeline: its session, current scope and error stream.</summary>
    internal sealed class ExecutionContext
    {
        public ExecutionContext(SessionState session, Scope scope, List<ErrorRecord> errors)
        {
            Session = session;
            Scope = scope;
            Errors = errors;
        }

        public SessionState Session { get; }

        public Scope Scope { get; }

        public List<ErrorRecord> Errors { get; }

        public ExecutionContext WithScope(Scope scope)
        {
            return new ExecutionContext(Session, scope, Errors);
        }

        public object GetVariable(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "true": return true;
                case "false": return false;
                case "null": return null;
                case "psitem": name = "_"; break;
                case "host": return Session.Host;
            }
            if (name.StartsWith("env:", StringComparison.OrdinalIgnoreCase))
            {
                return Environment.GetEnvironmentVariable(name.Substring(4));
            }
            return Scope.TryGet(name, out object value) ? value : null;
        }

        public void SetVariable(string name, object value)
        {
            switch (name.ToLowerInvariant())
            {
                // Assigning to $null throws here as well, unlike PowerShell, where only $true and
                // $false are read-only and "$null = ..." simply discards the value.
                case "true":
                case "false":
                case "null":
                    throw new StatementTerminatingException(new ErrorRecord(
                        new RuntimeException("Cannot overwrite variable " + name + " because it is read-only or constant."),
                        "VariableNotWritable", ErrorCategory.InvalidOperation, name));
            }
            if (name.StartsWith("env:", StringComparison.OrdinalIgnoreCase))
            {
                Environment.SetEnvironmentVariable(name.Substring(4), value == null ? null : Lang.ToStr(value));
                return;
            }
            Scope.Set(name, value);
        }

        private string ErrorActionPreference()
        {
            return Lang.ToStr(GetVariable("ErrorActionPreference"));
        }

        /// <summary>A non-terminating error, handled as the error action says.</summary>
        public void WriteError(ErrorRecord record, string errorAction)
        {
            string action = string.IsNullOrEmpty(errorAction) ? ErrorActionPreference() : errorAction;
            if (string.Equals(action, "SilentlyContinue", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(action, "Ignore", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (string.Equals(action, "Stop", StringComparison.OrdinalIgnoreCase))
            {
                throw new ActionPreferenceStopException(record);
            }
            // Any other action, Inquire included, just records the error here, unlike PowerShell,
            // where Inquire prompts the user through the host.
            Errors.Add(record);
        }

        /// <summary>A statement stopped with this error; the script goes on unless the preference is Stop.</summary>
        public void ReportStatementError(ErrorRecord record)
        {
            string action = ErrorActionPreference();
            if (string.Equals(action, "Stop", StringComparison.OrdinalIgnoreCase))
            {
                throw record.Exception as RuntimeException ?? new ActionPreferenceStopException(record);
            }
            if (string.Equals(action, "SilentlyContinue", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(action, "Ignore", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            Errors.Add(record);
        }
    }

    /// <summary>An error that ends the current statement only.</summary>
    internal sealed class StatementTerminatingException : Exception
    {
        public StatementTerminatingException(ErrorRecord record) : base(record.Exception.Message, record.Exception)
        {
            Record = record;
        }

        public ErrorRecord Record { get; }
    }

    internal abstract class ControlFlowSignal : Exception
    {
    }

    internal sealed class ReturnSignal : ControlFlowSignal
    {
    }

    internal sealed class ExitSignal : ControlFlowSignal
    {
        public ExitSignal(int code)
        {
            Code = code;
        }

        public int Code { get; }
    }

    /// <summary>A script block as a value ({ ... }).</summary>
    internal sealed class ScriptBlockValue
    {
        public ScriptBlockValue(ScriptBlockAst ast)
        {
            Ast = ast;
        }

        public ScriptBlockAst Ast { get; }

        public override string ToString()
        {
            return Ast.Text ?? string.Empty;
        }
    }

    internal static class Interpreter
    {
        /// <summary>
        /// Runs a script as a command: binds <paramref name="arguments"/> to its param block
        /// (or $args), makes <paramref name="input"/> its $input, and returns its output. At the
        /// top level "exit" asks the host to exit.
        /// </summary>
        public static List<object> RunScript(ScriptBlockAst script, IList<ArgValue> arguments, List<object> input,
                                             ExecutionContext context, bool topLevel)
        {
            var output = new List<object>();
            BindScriptParameters(script, arguments, context);
            if (input != null)
            {
                context.SetVariable("input", input.ToArray());
            }
            try
            {
                ExecuteStatements(script.Statements, context, output);
            }
            catch (ReturnSignal)
            {
            }
            catch (ExitSignal exit) when (topLevel)
            {
                context.Session.Host?.SetShouldExit(exit.Code);
            }
            return output;
        }

        private static void BindScriptParameters(ScriptBlockAst script, IList<ArgValue> arguments, ExecutionContext context)
        {
            arguments = arguments ?? new List<ArgValue>();
            if (script.Parameters == null)
            {
                var args = new List<object>();
                foreach (ArgValue argument in arguments)
                {
                    if (argument.Name != null)
                    {
                        args.Add("-" + argument.Name);
                    }
                    if (!argument.NoValue)
                    {
                        args.Add(argument.Value);
                    }
                }
                context.SetVariable("args", args.ToArray());
                return;
            }

            var info = new CommandInfo("script", null, null, null);
            for (int i = 0; i < script.Parameters.Count; i++)
            {
                ParameterDeclAst declaration = script.Parameters[i];
                bool isSwitch = string.Equals(declaration.TypeName, "switch", StringComparison.OrdinalIgnoreCase);
                info.Parameters.Add(new ParameterSpec(declaration.Name) { IsSwitch = isSwitch, Position = isSwitch ? -1 : i });
            }
            Dictionary<string, object> bound = Binder.Bind(info, arguments, false, false, out _);
            foreach (ParameterDeclAst declaration in script.Parameters)
            {
                object value;
                if (!bound.TryGetValue(declaration.Name, out value))
                {
                    value = declaration.Default != null
                        ? Evaluate(declaration.Default, context)
                        : (string.Equals(declaration.TypeName, "switch", StringComparison.OrdinalIgnoreCase) ? (object)false : null);
                }
                // A type name outside Lang's list is skipped and the bound value kept, unlike
                // PowerShell, which fails on a parameter type it cannot find; a [switch] parameter
                // ends up as a plain bool here, not a SwitchParameter.
                if (!string.IsNullOrEmpty(declaration.TypeName) && Lang.IsKnownType(declaration.TypeName))
                {
                    value = Lang.Convert(declaration.TypeName, value);
                }
                context.SetVariable(declaration.Name, value);
            }
            // $args is always empty once a param block exists, while PowerShell puts the arguments
            // that a param block without CmdletBinding leaves unbound into $args.
            context.SetVariable("args", new object[0]);
        }

        /// <summary>Runs a script block in a child scope with $_ set, for Where-Object and ForEach-Object.</summary>
        public static List<object> InvokeScriptBlock(ScriptBlockValue block, object dollarUnder, ExecutionContext context)
        {
            // The block runs in its own child scope, so the variables it assigns are gone
            // afterwards, unlike PowerShell, where Where-Object and ForEach-Object blocks run in
            // the caller's scope: after 1..3 | ForEach-Object { $last = $_ }, $last is 3 there but
            // unset here.
            var scope = new Scope(context.Scope);
            scope.Set("_", dollarUnder);
            var output = new List<object>();
            try
            {
                ExecuteStatements(block.Ast.Statements, context.WithScope(scope), output);
            }
            catch (ReturnSignal)
            {
            }
            return output;
        }

        public static void ExecuteStatements(List<StatementAst> statements, ExecutionContext context, List<object> output)
        {
            foreach (StatementAst statement in statements)
            {
                try
                {
                    ExecuteStatement(statement, context, output);
                }
                catch (StatementTerminatingException error)
                {
                    context.ReportStatementError(error.Record);
                }
            }
        }

        private static void ExecuteStatement(StatementAst statement, ExecutionContext context, List<object> output)
        {
            switch (statement)
            {
                case PipelineStatementAst pipeline:
                    output.AddRange(RunPipeline(pipeline.Pipeline, context));
                    return;

                case AssignmentAst assignment:
                {
                    object value = EvaluatePipelineValue(assignment.Value, context);
                    // The casts convert only this one value and leave no type constraint on the
                    // variable: after [int]$n = 5, a later $n = 'a' stores 'a' here, while
                    // PowerShell tries to convert it to int and fails.
                    for (int i = assignment.Casts.Count - 1; i >= 0; i--)
                    {
                        value = Lang.Convert(assignment.Casts[i], value);
                    }
                    context.SetVariable(assignment.Variable, value);
                    return;
                }

                case FlowAst flow when flow.Keyword == "return":
                    if (flow.Value != null)
                    {
                        output.AddRange(RunPipeline(flow.Value, context));
                    }
                    throw new ReturnSignal();

                case FlowAst flow when flow.Keyword == "exit":
                {
                    object code = flow.Value == null ? 0 : EvaluatePipelineValue(flow.Value, context);
                    throw new ExitSignal((int)Lang.Convert("int", code ?? 0));
                }

                case FlowAst flow when flow.Keyword == "throw":
                {
                    object value = flow.Value == null ? null : EvaluatePipelineValue(flow.Value, context);
                    value = Lang.Unwrap(value);
                    if (value is ErrorRecord record)
                    {
                        throw new RuntimeException(record.Exception.Message, record.Exception, record);
                    }
                    if (value is RuntimeException runtime)
                    {
                        throw runtime;
                    }
                    if (value is Exception exception)
                    {
                        throw new RuntimeException(exception.Message, exception);
                    }
                    string message = value == null ? "ScriptHalted" : Lang.ToStr(value);
                    var thrown = new RuntimeException(message);
                    throw new RuntimeException(message, null, new ErrorRecord(thrown, message, ErrorCategory.OperationStopped, value));
                }

                default:
                    throw new InvalidOperationException("Unknown statement " + statement.GetType().Name);
            }
        }

        /// <summary>
        /// The value of a pipeline used as a value: a lone expression as it is, otherwise the
        /// output collected (nothing: null, one object: that object, more: an array).
        /// </summary>
        public static object EvaluatePipelineValue(PipelineAst pipeline, ExecutionContext context)
        {
            if (pipeline.Elements.Count == 1 && pipeline.Elements[0] is ExpressionElementAst only)
            {
                return Evaluate(only.Expression, context);
            }
            return Lang.Collapse(RunPipeline(pipeline, context));
        }

        public static List<object> RunPipeline(PipelineAst pipeline, ExecutionContext context)
        {
            List<object> items = null;
            foreach (PipelineElementAst element in pipeline.Elements)
            {
                if (element is ExpressionElementAst expression)
                {
                    items = Lang.Enumerate(Evaluate(expression.Expression, context)).ToList();
                }
                else
                {
                    items = Commands.Invoke((CommandAst)element, items, context);
                }
            }
            return items ?? new List<object>();
        }

        public static object Evaluate(ExprAst expression, ExecutionContext context)
        {
            switch (expression)
            {
                case ConstantAst constant:
                    return constant.Value;

                case ExpandableStringAst expandable:
                    return string.Concat(expandable.Parts.Select(part =>
                        part as string ?? Lang.ToStr(Evaluate((ExprAst)part, context))));

                case VariableAst variable:
                    return context.GetVariable(variable.Name);

                case MemberAst member:
                    return Lang.GetMember(Evaluate(member.Target, context), member.Member);

                case IndexAst index:
                    return Lang.GetIndex(Evaluate(index.Target, context), Evaluate(index.Index, context));

                case ArrayLiteralAst array:
                    return array.Items.Select(item => Evaluate(item, context)).ToArray();

                case SubExpressionAst sub:
                {
                    var output = new List<object>();
                    ExecuteStatements(sub.Statements, context, output);
                    return sub.ForceArray ? output.ToArray() : Lang.Collapse(output);
                }

                case ParenAst paren:
                    return EvaluatePipelineValue(paren.Pipeline, context);

                case HashtableAst table:
                {
                    var result = new Hashtable(StringComparer.OrdinalIgnoreCase);
                    foreach (var pair in table.Pairs)
                    {
                        result[Lang.Unwrap(Evaluate(pair.Key, context))] = EvaluatePipelineValue(pair.Value, context);
                    }
                    return result;
                }

                case ScriptBlockExprAst block:
                    return new ScriptBlockValue(block.ScriptBlock);

                case CastAst cast:
                    return Lang.Convert(cast.TypeName, Evaluate(cast.Operand, context));

                case UnaryAst unary when unary.Operator == "not":
                    return !Lang.IsTrue(Evaluate(unary.Operand, context));

                case UnaryAst unary:
                {
                    object value = Lang.Unwrap(Evaluate(unary.Operand, context));
                    if (value is int i)
                    {
                        return -i;
                    }
                    if (value is long l)
                    {
                        return -l;
                    }
                    return -(double)Lang.Convert("double", value);
                }

                case BinaryAst binary when binary.Operator == "and":
                    return Lang.IsTrue(Evaluate(binary.Left, context)) && Lang.IsTrue(Evaluate(binary.Right, context));

                case BinaryAst binary when binary.Operator == "or":
                    return Lang.IsTrue(Evaluate(binary.Left, context)) || Lang.IsTrue(Evaluate(binary.Right, context));

                case BinaryAst binary when binary.Operator == "xor":
                    return Lang.IsTrue(Evaluate(binary.Left, context)) ^ Lang.IsTrue(Evaluate(binary.Right, context));

                case BinaryAst binary:
                    return Lang.Compare(binary.Operator, Evaluate(binary.Left, context), Evaluate(binary.Right, context));

                default:
                    throw new InvalidOperationException("Unknown expression " + expression.GetType().Name);
            }
        }
    }
}
