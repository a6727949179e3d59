// Part of the stand-in for System.Management.Automation (Windows PowerShell 5.1): parser for
// the PowerShell subset the stand-in runs: statements separated by newlines or ';', pipelines of
// commands with -Name, -Name:value and positional arguments, assignments with type casts,
// return/exit/throw, param blocks, script blocks, variables (also $env:NAME), member access and
// indexing, @( ), $( ), ( ), @{ }, quoted strings with $variable expansion, numbers, comma
// arrays, -not/! and the comparison and logical operators. Anything else is a ParseException.
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace System.Management.Automation.StandIn
{
    internal sealed class Parser
    {
        /// <summary>
        /// Real PowerShell parses all of these keywords. In this stub, a statement that begins with
        /// any of them throws a ParseException, so if/else, loops, functions and try/catch cannot
        /// be used in scripts run here.
        /// </summary>
        private static readonly HashSet<string> UnsupportedKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "if", "else", "elseif", "foreach", "for", "while", "do", "until", "switch", "function", "filter",
            "try", "catch", "finally", "trap", "break", "continue", "begin", "process", "end", "class", "enum",
            "workflow", "data", "using", "dynamicparam", "configuration"
        };

        private static readonly HashSet<string> ComparisonOperators = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "eq", "ne", "gt", "ge", "lt", "le", "like", "notlike", "match", "notmatch", "contains", "notcontains", "in", "notin"
        };

        private readonly string text;
        private int pos;

        private Parser(string text)
        {
            this.text = text ?? string.Empty;
        }

        /// <summary>Parses a whole script: an optional param block, then statements.</summary>
        public static ScriptBlockAst ParseScript(string script)
        {
            var parser = new Parser(script);
            ScriptBlockAst block = parser.ParseScriptBlockBody(null);
            if (!parser.AtEnd)
            {
                throw parser.Error("Unexpected token '" + parser.Current + "' in expression or statement.");
            }
            block.Text = script;
            return block;
        }

        private bool AtEnd
        {
            get { return pos >= text.Length; }
        }

        private char Current
        {
            get { return pos < text.Length ? text[pos] : '\0'; }
        }

        private char Peek(int offset = 1)
        {
            return pos + offset < text.Length ? text[pos + offset] : '\0';
        }

        private ParseException Error(string message)
        {
            int line = 1;
            for (int i = 0; i < pos && i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    line++;
                }
            }
            return new ParseException(string.Format(CultureInfo.InvariantCulture, "At line:{0} char:{1}: {2}",
                line, pos - text.LastIndexOf('\n', Math.Max(0, Math.Min(pos, text.Length) - 1)), message));
        }

        private static bool IsIdentStart(char c)
        {
            return char.IsLetter(c) || c == '_';
        }

        private static bool IsIdentChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }

        /// <summary>Skips blanks, line continuations and comments, but not newlines.</summary>
        private void SkipSpace()
        {
            while (!AtEnd)
            {
                char c = Current;
                if (c == ' ' || c == '\t' || c == '\r' || c == '\f' || c == '\v' || c == '\u00a0')
                {
                    pos++;
                }
                else if (c == '`' && (Peek() == '\n' || (Peek() == '\r' && Peek(2) == '\n')))
                {
                    pos += Peek() == '\n' ? 2 : 3;
                }
                else if (c == '<' && Peek() == '#')
                {
                    int close = text.IndexOf("#>", pos + 2, StringComparison.Ordinal);
                    if (close < 0)
                    {
                        throw Error("The string is missing the terminator: #>.");
                    }
                    pos = close + 2;
                }
                else if (c == '#')
                {
                    while (!AtEnd && Current != '\n')
                    {
                        pos++;
                    }
                }
                else
                {
                    break;
                }
            }
        }

        private void SkipSpaceAndNewlines()
        {
            while (true)
            {
                SkipSpace();
                if (Current == '\n' && !AtEnd)
                {
                    pos++;
                    continue;
                }
                break;
            }
        }

        private bool AtStatementEnd()
        {
            return AtEnd || Current == '\n' || Current == ';' || Current == ')' || Current == '}';
        }

        private void Expect(char c)
        {
            if (Current != c || AtEnd)
            {
                throw Error("Missing '" + c + "'" + (AtEnd ? " at the end of the script." : " before '" + Current + "'."));
            }
            pos++;
        }

        private string PeekIdentifier()
        {
            int end = pos;
            while (end < text.Length && (IsIdentChar(text[end]) || text[end] == '-'))
            {
                end++;
            }
            return text.Substring(pos, end - pos);
        }

        // ---- statements -------------------------------------------------------------------

        /// <summary>Statements up to <paramref name="closer"/> (not consumed), or to the end.</summary>
        private ScriptBlockAst ParseScriptBlockBody(char? closer)
        {
            var block = new ScriptBlockAst();
            SkipSeparators();
            if (IsIdentStart(Current) && string.Equals(PeekIdentifier(), "param", StringComparison.OrdinalIgnoreCase))
            {
                int save = pos;
                pos += 5;
                SkipSpaceAndNewlines();
                if (Current == '(')
                {
                    block.Parameters = ParseParamBlock();
                }
                else
                {
                    pos = save;
                }
            }
            block.Statements = ParseStatementList(closer);
            return block;
        }

        private void SkipSeparators()
        {
            while (true)
            {
                SkipSpaceAndNewlines();
                if (Current == ';' && !AtEnd)
                {
                    pos++;
                    continue;
                }
                break;
            }
        }

        private List<StatementAst> ParseStatementList(char? closer)
        {
            var statements = new List<StatementAst>();
            while (true)
            {
                SkipSeparators();
                if (AtEnd)
                {
                    if (closer != null)
                    {
                        throw Error("Missing closing '" + closer + "' in statement block or type definition.");
                    }
                    break;
                }
                if (closer != null && Current == closer)
                {
                    break;
                }
                if (Current == ')' || Current == '}')
                {
                    throw Error("Unexpected token '" + Current + "' in expression or statement.");
                }
                statements.Add(ParseStatement());
                SkipSpace();
                if (AtEnd || Current == '\n' || Current == ';')
                {
                    continue;
                }
                if (closer != null && Current == closer)
                {
                    break;
                }
                throw Error("Unexpected token '" + Current + "' in expression or statement.");
            }
            return statements;
        }

        private List<ParameterDeclAst> ParseParamBlock()
        {
            Expect('(');
            var parameters = new List<ParameterDeclAst>();
            while (true)
            {
                SkipSpaceAndNewlines();
                if (Current == ')')
                {
                    pos++;
                    return parameters;
                }
                var decl = new ParameterDeclAst();
                while (Current == '[')
                {
                    string bracket = ReadBracketed();
                    // A bracket with a parenthesis, such as an attribute like
                    // [Parameter(Mandatory)], is read and then dropped, so parameter attributes
                    // have no effect here. Real PowerShell applies them, for example by requiring
                    // a Mandatory argument.
                    if (bracket.IndexOf('(') < 0)
                    {
                        decl.TypeName = bracket;
                    }
                    SkipSpaceAndNewlines();
                }
                if (Current != '$')
                {
                    throw Error("Missing ')' in function parameter list.");
                }
                decl.Name = ReadVariableName();
                SkipSpaceAndNewlines();
                if (Current == '=')
                {
                    pos++;
                    SkipSpaceAndNewlines();
                    decl.Default = ParseExpression();
                    SkipSpaceAndNewlines();
                }
                parameters.Add(decl);
                if (Current == ',')
                {
                    pos++;
                    continue;
                }
                if (Current != ')')
                {
                    throw Error("Missing ')' in function parameter list.");
                }
            }
        }

        /// <summary>Reads "[...]" with nested brackets and returns what is inside.</summary>
        private string ReadBracketed()
        {
            int start = pos;
            int depth = 0;
            while (!AtEnd)
            {
                char c = Current;
                pos++;
                if (c == '[')
                {
                    depth++;
                }
                else if (c == ']')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return text.Substring(start + 1, pos - start - 2).Trim();
                    }
                }
            }
            throw Error("Missing ']'.");
        }

        private StatementAst ParseStatement()
        {
            SkipSpace();
            if (IsIdentStart(Current))
            {
                string word = PeekIdentifier();
                string lower = word.ToLowerInvariant();
                if (lower == "return" || lower == "exit" || lower == "throw")
                {
                    pos += word.Length;
                    SkipSpace();
                    var flow = new FlowAst { Keyword = lower };
                    if (!AtStatementEnd())
                    {
                        flow.Value = ParsePipeline();
                    }
                    return flow;
                }
                if (UnsupportedKeywords.Contains(word) || lower == "param")
                {
                    throw Error("The '" + word + "' keyword is not supported by this PowerShell stand-in.");
                }
            }

            if (Current == '$' || Current == '[')
            {
                int save = pos;
                AssignmentAst assignment = TryParseAssignment();
                if (assignment != null)
                {
                    return assignment;
                }
                pos = save;
            }
            return new PipelineStatementAst { Pipeline = ParsePipeline() };
        }

        private AssignmentAst TryParseAssignment()
        {
            var casts = new List<string>();
            while (Current == '[')
            {
                string typeName = ReadTypeName();
                if (typeName == null)
                {
                    return null;
                }
                casts.Add(typeName);
                SkipSpace();
            }
            if (Current != '$')
            {
                return null;
            }
            string name = ReadVariableName();
            SkipSpace();
            if (Current != '=' || Peek() == '=')
            {
                return null;
            }
            pos++;
            SkipSpaceAndNewlines();
            var assignment = new AssignmentAst { Variable = name, Value = ParsePipeline() };
            assignment.Casts.AddRange(casts);
            return assignment;
        }

        /// <summary>Reads "[TypeName]" or "[Type[]]"; null (position unspecified) if it is not one.</summary>
        private string ReadTypeName()
        {
            if (Current != '[')
            {
                return null;
            }
            int start = pos + 1;
            int end = start;
            while (end < text.Length && (IsIdentChar(text[end]) || text[end] == '.'))
            {
                end++;
            }
            if (end == start)
            {
                return null;
            }
            string name = text.Substring(start, end - start);
            if (end + 1 < text.Length && text[end] == '[' && text[end + 1] == ']')
            {
                name += "[]";
                end += 2;
            }
            if (end >= text.Length || text[end] != ']')
            {
                return null;
            }
            pos = end + 1;
            return name;
        }

        // ---- pipelines and commands -------------------------------------------------------

        private PipelineAst ParsePipeline()
        {
            var pipeline = new PipelineAst();
            bool first = true;
            while (true)
            {
                SkipSpace();
                if (AtStatementEnd() || Current == '|')
                {
                    throw Error("An empty pipe element is not allowed.");
                }
                // The call operator & and dot-sourcing throw here, while real PowerShell runs the
                // command or script that follows them.
                if (Current == '&' || (Current == '.' && (Peek() == ' ' || Peek() == '\'' || Peek() == '"' || Peek() == '$')))
                {
                    throw Error("The '" + Current + "' operator is not supported by this PowerShell stand-in.");
                }
                if (!first || IsIdentStart(Current))
                {
                    pipeline.Elements.Add(ParseCommand());
                }
                else
                {
                    pipeline.Elements.Add(new ExpressionElementAst { Expression = ParseExpression() });
                }
                first = false;
                SkipSpace();
                if (Current == '|' && Peek() != '|' && !AtEnd)
                {
                    pos++;
                    SkipSpaceAndNewlines();
                    continue;
                }
                return pipeline;
            }
        }

        private static bool EndsBareword(char c)
        {
            return c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == ';' || c == '|' || c == ')' ||
                   c == '}' || c == '(' || c == '{' || c == ',' || c == '\0';
        }

        private CommandAst ParseCommand()
        {
            int start = pos;
            while (!AtEnd && !EndsBareword(Current))
            {
                pos++;
            }
            if (pos == start)
            {
                throw Error("Unexpected token '" + Current + "' in expression or statement.");
            }
            var command = new CommandAst { Name = text.Substring(start, pos - start) };
            while (true)
            {
                SkipSpace();
                if (AtStatementEnd() || Current == '|')
                {
                    return command;
                }
                if (Current == '-' && IsIdentStart(Peek()))
                {
                    pos++;
                    int nameStart = pos;
                    while (!AtEnd && IsIdentChar(Current))
                    {
                        pos++;
                    }
                    var argument = new ArgumentAst { ParameterName = text.Substring(nameStart, pos - nameStart) };
                    if (Current == ':' && !AtEnd)
                    {
                        pos++;
                        SkipSpace();
                        argument.Value = ParseArgumentValue();
                    }
                    command.Arguments.Add(argument);
                    continue;
                }
                command.Arguments.Add(new ArgumentAst { Value = ParseArgumentList() });
            }
        }

        /// <summary>An argument value, with "a,b,c" read as an array.</summary>
        private ExprAst ParseArgumentList()
        {
            ExprAst first = ParseArgumentValue();
            SkipSpace();
            if (Current != ',')
            {
                return first;
            }
            var array = new ArrayLiteralAst();
            array.Items.Add(first);
            while (Current == ',' && !AtEnd)
            {
                pos++;
                SkipSpaceAndNewlines();
                array.Items.Add(ParseArgumentValue());
                SkipSpace();
            }
            return array;
        }

        /// <summary>One value in argument mode: a bareword is a string (or a number).</summary>
        private ExprAst ParseArgumentValue()
        {
            char c = Current;
            if (c == '$' || c == '\'' || c == '"' || c == '(' || c == '@' || c == '{')
            {
                return ParsePostfix(ParsePrimary());
            }
            int start = pos;
            while (!AtEnd && !EndsBareword(Current))
            {
                if (Current == '\'' || Current == '"')
                {
                    break;
                }
                pos++;
            }
            if (pos == start)
            {
                throw Error("Unexpected token '" + Current + "' in expression or statement.");
            }
            string word = text.Substring(start, pos - start);
            object number = ParseNumber(word);
            return new ConstantAst { Value = number ?? word };
        }

        private static object ParseNumber(string word)
        {
            if (word.Length == 0 || !(char.IsDigit(word[0]) || ((word[0] == '-' || word[0] == '.') && word.Length > 1 && char.IsDigit(word[1]))))
            {
                return null;
            }
            // Only plain decimal integers and floating-point text are turned into numbers. Real
            // PowerShell also reads hex such as 0x10, multiplier suffixes such as 1kb (1024) and
            // type suffixes. Here these stay strings in argument mode or throw in expression mode.
            if (int.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int i))
            {
                return i;
            }
            if (long.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l))
            {
                return l;
            }
            if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                return d;
            }
            return null;
        }

        // ---- expressions ------------------------------------------------------------------

        private ExprAst ParseExpression()
        {
            // No arithmetic operators are parsed. For example, "1 + 2" stops at '+', and the
            // statement list then throws, where real PowerShell gives 3.
            ExprAst left = ParseComparison();
            while (true)
            {
                SkipSpace();
                string op = TryReadOperator(o => o == "and" || o == "or" || o == "xor");
                if (op == null)
                {
                    return left;
                }
                SkipSpaceAndNewlines();
                left = new BinaryAst { Operator = op, Left = left, Right = ParseComparison() };
            }
        }

        private ExprAst ParseComparison()
        {
            ExprAst left = ParseComma();
            while (true)
            {
                SkipSpace();
                string op = TryReadOperator(o =>
                    ComparisonOperators.Contains(o) ||
                    ((o.StartsWith("i", StringComparison.Ordinal) || o.StartsWith("c", StringComparison.Ordinal)) &&
                     ComparisonOperators.Contains(o.Substring(1))));
                if (op == null)
                {
                    return left;
                }
                SkipSpaceAndNewlines();
                left = new BinaryAst { Operator = op, Left = left, Right = ParseComma() };
            }
        }

        /// <summary>Reads "-name" when <paramref name="accept"/> takes the lower-case name.</summary>
        private string TryReadOperator(Func<string, bool> accept)
        {
            if (Current != '-' || !IsIdentStart(Peek()))
            {
                return null;
            }
            int end = pos + 1;
            while (end < text.Length && IsIdentChar(text[end]))
            {
                end++;
            }
            string name = text.Substring(pos + 1, end - pos - 1).ToLowerInvariant();
            if (!accept(name))
            {
                return null;
            }
            pos = end;
            return name;
        }

        private ExprAst ParseComma()
        {
            ExprAst first = ParseUnary();
            SkipSpace();
            if (Current != ',' || AtEnd)
            {
                return first;
            }
            var array = new ArrayLiteralAst();
            array.Items.Add(first);
            while (Current == ',' && !AtEnd)
            {
                pos++;
                SkipSpaceAndNewlines();
                array.Items.Add(ParseUnary());
                SkipSpace();
            }
            return array;
        }

        private ExprAst ParseUnary()
        {
            SkipSpace();
            if (Current == '!')
            {
                pos++;
                return new UnaryAst { Operator = "not", Operand = ParseUnary() };
            }
            if (TryReadOperator(o => o == "not") != null)
            {
                SkipSpace();
                return new UnaryAst { Operator = "not", Operand = ParseUnary() };
            }
            if (Current == '-' && (char.IsDigit(Peek()) || Peek() == '$' || Peek() == '('))
            {
                pos++;
                return new UnaryAst { Operator = "minus", Operand = ParseUnary() };
            }
            if (Current == '[')
            {
                int save = pos;
                string typeName = ReadTypeName();
                if (typeName != null)
                {
                    if (Current == ':' && Peek() == ':')
                    {
                        // Static member access such as [Type]::Member throws in this stub. Real
                        // PowerShell supports it.
                        throw Error("Static member access ([" + typeName + "]::) is not supported by this PowerShell stand-in.");
                    }
                    SkipSpace();
                    if (AtStatementEnd() || Current == '|' || Current == ',' || Current == ']')
                    {
                        // A type literal on its own, such as [int] as a value, throws here. Real
                        // PowerShell returns the type object.
                        throw Error("Type literals ([" + typeName + "]) are not supported by this PowerShell stand-in.");
                    }
                    return new CastAst { TypeName = typeName, Operand = ParseUnary() };
                }
                pos = save;
            }
            return ParsePostfix(ParsePrimary());
        }

        private ExprAst ParsePostfix(ExprAst expression)
        {
            while (true)
            {
                if (Current == '.' && IsIdentStart(Peek()))
                {
                    pos++;
                    int start = pos;
                    while (!AtEnd && IsIdentChar(Current))
                    {
                        pos++;
                    }
                    string member = text.Substring(start, pos - start);
                    if (Current == '(')
                    {
                        // Method calls on values throw in this stub. Real PowerShell invokes the
                        // .NET method.
                        throw Error("Method calls (." + member + "()) are not supported by this PowerShell stand-in.");
                    }
                    expression = new MemberAst { Target = expression, Member = member };
                }
                else if (Current == '[' && !AtEnd)
                {
                    pos++;
                    SkipSpaceAndNewlines();
                    ExprAst index = ParseExpression();
                    SkipSpaceAndNewlines();
                    Expect(']');
                    expression = new IndexAst { Target = expression, Index = index };
                }
                else
                {
                    return expression;
                }
            }
        }

        private ExprAst ParsePrimary()
        {
            char c = Current;
            if (AtEnd)
            {
                throw Error("You must provide a value expression following the operator.");
            }
            if (c == '$' && Peek() == '(')
            {
                pos += 2;
                var statements = ParseStatementList(')');
                Expect(')');
                return new SubExpressionAst { Statements = statements };
            }
            if (c == '@' && Peek() == '(')
            {
                pos += 2;
                var statements = ParseStatementList(')');
                Expect(')');
                return new SubExpressionAst { Statements = statements, ForceArray = true };
            }
            if (c == '@' && Peek() == '{')
            {
                pos += 2;
                return ParseHashtable();
            }
            if (c == '$')
            {
                return new VariableAst { Name = ReadVariableName() };
            }
            if (c == '(')
            {
                pos++;
                SkipSpaceAndNewlines();
                PipelineAst pipeline;
                if (Current == '$' || Current == '[')
                {
                    int save = pos;
                    AssignmentAst assignment = TryParseAssignment();
                    if (assignment != null)
                    {
                        // In real PowerShell, an assignment in parentheses such as ($x = 5)
                        // assigns the value and also outputs it. This stub rejects it.
                        throw Error("Assignments inside parentheses are not supported by this PowerShell stand-in.");
                    }
                    pos = save;
                }
                pipeline = ParsePipeline();
                SkipSpaceAndNewlines();
                Expect(')');
                return new ParenAst { Pipeline = pipeline };
            }
            if (c == '\'')
            {
                return new ConstantAst { Value = ReadSingleQuoted() };
            }
            if (c == '"')
            {
                return ReadDoubleQuoted();
            }
            if (c == '{')
            {
                return new ScriptBlockExprAst { ScriptBlock = ParseScriptBlock() };
            }
            if (char.IsDigit(c) || (c == '.' && char.IsDigit(Peek())))
            {
                int start = pos;
                while (!AtEnd && (char.IsLetterOrDigit(Current) || Current == '.'))
                {
                    pos++;
                }
                string word = text.Substring(start, pos - start);
                object number = ParseNumber(word);
                if (number == null)
                {
                    throw Error("Unexpected token '" + word + "' in expression or statement.");
                }
                return new ConstantAst { Value = number };
            }
            // Here-strings (@' '@ and @" "@) and other forms real PowerShell accepts end up here
            // as an unexpected-token error.
            throw Error("Unexpected token '" + c + "' in expression or statement.");
        }

        private ScriptBlockAst ParseScriptBlock()
        {
            int start = pos;
            Expect('{');
            ScriptBlockAst block = ParseScriptBlockBody('}');
            Expect('}');
            block.Text = text.Substring(start + 1, pos - start - 2);
            return block;
        }

        private HashtableAst ParseHashtable()
        {
            var table = new HashtableAst();
            while (true)
            {
                SkipSeparators();
                if (Current == '}' && !AtEnd)
                {
                    pos++;
                    return table;
                }
                ExprAst key;
                if (Current == '\'' || Current == '"' || Current == '$')
                {
                    key = ParsePrimary();
                }
                else
                {
                    int start = pos;
                    while (!AtEnd && (IsIdentChar(Current) || Current == '.' || Current == '-'))
                    {
                        pos++;
                    }
                    if (pos == start)
                    {
                        throw Error("Missing key before '=' in hash literal.");
                    }
                    // An unquoted key is always stored as a string. For example, @{1='a'} gets the
                    // string key "1", where real PowerShell stores the integer 1.
                    key = new ConstantAst { Value = text.Substring(start, pos - start) };
                }
                SkipSpace();
                Expect('=');
                SkipSpaceAndNewlines();
                table.Pairs.Add(new KeyValuePair<ExprAst, PipelineAst>(key, ParsePipeline()));
                SkipSpace();
                if (Current != '\n' && Current != ';' && Current != '}')
                {
                    throw Error("Missing statement after '=' in hash literal.");
                }
            }
        }

        /// <summary>Reads "$name", "${name}" or "$scope:name" and returns the name.</summary>
        private string ReadVariableName()
        {
            Expect('$');
            if (Current == '{')
            {
                int close = text.IndexOf('}', pos);
                if (close < 0)
                {
                    throw Error("Missing '}' in variable name.");
                }
                string braced = text.Substring(pos + 1, close - pos - 1);
                pos = close + 1;
                return braced;
            }
            int start = pos;
            while (!AtEnd && (IsIdentChar(Current) || (Current == ':' && Peek() != ':' && pos > start && IsIdentStart(Peek()))))
            {
                pos++;
            }
            if (pos == start)
            {
                if (Current == '?' || Current == '$' || Current == '^')
                {
                    pos++;
                    return text.Substring(start, 1);
                }
                throw Error("Invalid variable reference: '$' was not followed by a valid variable name character.");
            }
            return text.Substring(start, pos - start);
        }

        private string ReadSingleQuoted()
        {
            Expect('\'');
            var value = new StringBuilder();
            while (true)
            {
                if (AtEnd)
                {
                    throw Error("The string is missing the terminator: '.");
                }
                char c = Current;
                pos++;
                if (c == '\'')
                {
                    if (Current == '\'')
                    {
                        value.Append('\'');
                        pos++;
                        continue;
                    }
                    return value.ToString();
                }
                value.Append(c);
            }
        }

        private ExprAst ReadDoubleQuoted()
        {
            Expect('"');
            var result = new ExpandableStringAst();
            var literal = new StringBuilder();
            while (true)
            {
                if (AtEnd)
                {
                    throw Error("The string is missing the terminator: \".");
                }
                char c = Current;
                if (c == '"')
                {
                    pos++;
                    if (Current == '"')
                    {
                        literal.Append('"');
                        pos++;
                        continue;
                    }
                    break;
                }
                if (c == '`' && pos + 1 < text.Length)
                {
                    char e = Peek();
                    pos += 2;
                    switch (e)
                    {
                        case 'n': literal.Append('\n'); break;
                        case 'r': literal.Append('\r'); break;
                        case 't': literal.Append('\t'); break;
                        case '0': literal.Append('\0'); break;
                        case 'a': literal.Append('\a'); break;
                        case 'b': literal.Append('\b'); break;
                        // Windows PowerShell 5.1 has no `e escape and gives a plain 'e' for it,
                        // but this stub turns it into the ESC character, as later PowerShell
                        // versions do.
                        case 'e': literal.Append('\u001b'); break;
                        case 'f': literal.Append('\f'); break;
                        case 'v': literal.Append('\v'); break;
                        default: literal.Append(e); break;
                    }
                    continue;
                }
                if (c == '$' && (Peek() == '(' || Peek() == '{' || IsIdentStart(Peek())))
                {
                    if (literal.Length > 0)
                    {
                        result.Parts.Add(literal.ToString());
                        literal.Clear();
                    }
                    if (Peek() == '(')
                    {
                        pos += 2;
                        var statements = ParseStatementList(')');
                        Expect(')');
                        result.Parts.Add(new SubExpressionAst { Statements = statements });
                    }
                    else
                    {
                        result.Parts.Add(new VariableAst { Name = ReadVariableName() });
                    }
                    continue;
                }
                literal.Append(c);
                pos++;
            }
            if (literal.Length > 0 || result.Parts.Count == 0)
            {
                result.Parts.Add(literal.ToString());
            }
            if (result.Parts.Count == 1 && result.Parts[0] is string only)
            {
                return new ConstantAst { Value = only };
            }
            return result;
        }
    }
}
