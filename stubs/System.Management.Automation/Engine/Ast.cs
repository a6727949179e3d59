// Part of the stand-in for System.Management.Automation (Windows PowerShell 5.1): the syntax
// tree of the small PowerShell subset the stand-in runs.
using System.Collections.Generic;

namespace System.Management.Automation.StandIn
{
    internal abstract class StatementAst
    {
    }

    /// <summary>A pipeline whose output goes to the output of the enclosing script.</summary>
    internal sealed class PipelineStatementAst : StatementAst
    {
        public PipelineAst Pipeline;
    }

    /// <summary>[type]$name = pipeline</summary>
    internal sealed class AssignmentAst : StatementAst
    {
        public string Variable;
        public List<string> Casts = new List<string>();
        public PipelineAst Value;
    }

    /// <summary>return / exit / throw, each with an optional pipeline.</summary>
    internal sealed class FlowAst : StatementAst
    {
        public string Keyword;
        public PipelineAst Value;
    }

    internal sealed class PipelineAst
    {
        public List<PipelineElementAst> Elements = new List<PipelineElementAst>();
    }

    internal abstract class PipelineElementAst
    {
    }

    internal sealed class ExpressionElementAst : PipelineElementAst
    {
        public ExprAst Expression;
    }

    internal sealed class CommandAst : PipelineElementAst
    {
        public string Name;
        public List<ArgumentAst> Arguments = new List<ArgumentAst>();
    }

    /// <summary>
    /// One argument: "-Name" (ParameterName set, Value null), "-Name:value" (both set) or a
    /// value (ParameterName null).
    /// </summary>
    internal sealed class ArgumentAst
    {
        public string ParameterName;
        public ExprAst Value;
    }

    internal abstract class ExprAst
    {
    }

    internal sealed class ConstantAst : ExprAst
    {
        public object Value;
    }

    /// <summary>A double-quoted string: literal text and expressions to expand.</summary>
    internal sealed class ExpandableStringAst : ExprAst
    {
        public List<object> Parts = new List<object>(); // string or ExprAst
    }

    internal sealed class VariableAst : ExprAst
    {
        public string Name;
    }

    internal sealed class MemberAst : ExprAst
    {
        public ExprAst Target;
        public string Member;
    }

    internal sealed class IndexAst : ExprAst
    {
        public ExprAst Target;
        public ExprAst Index;
    }

    internal sealed class ArrayLiteralAst : ExprAst
    {
        public List<ExprAst> Items = new List<ExprAst>();
    }

    /// <summary>$( statements ) or, with ForceArray, @( statements ).</summary>
    internal sealed class SubExpressionAst : ExprAst
    {
        public List<StatementAst> Statements;
        public bool ForceArray;
    }

    /// <summary>( pipeline )</summary>
    internal sealed class ParenAst : ExprAst
    {
        public PipelineAst Pipeline;
    }

    internal sealed class HashtableAst : ExprAst
    {
        public List<KeyValuePair<ExprAst, PipelineAst>> Pairs = new List<KeyValuePair<ExprAst, PipelineAst>>();
    }

    internal sealed class ScriptBlockExprAst : ExprAst
    {
        public ScriptBlockAst ScriptBlock;
    }

    internal sealed class CastAst : ExprAst
    {
        public string TypeName;
        public ExprAst Operand;
    }

    internal sealed class UnaryAst : ExprAst
    {
        public string Operator; // "not" or "minus"
        public ExprAst Operand;
    }

    internal sealed class BinaryAst : ExprAst
    {
        public string Operator; // lower case, without the dash: "eq", "and", "like", ...
        public ExprAst Left;
        public ExprAst Right;
    }

    internal sealed class ParameterDeclAst
    {
        public string Name;
        public string TypeName;
        public ExprAst Default;
    }

    internal sealed class ScriptBlockAst
    {
        public string Text;
        public List<ParameterDeclAst> Parameters; // null when there is no param block
        public List<StatementAst> Statements = new List<StatementAst>();
    }
}
