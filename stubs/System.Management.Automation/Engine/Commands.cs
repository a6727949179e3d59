// Part of the stand-in for System.Management.Automation (Windows PowerShell 5.1): command
// lookup, parameter binding (names, unique prefixes, -Name:value, switches, positions, mandatory
// parameters, the common parameters) and the built-in cmdlets the project's scripts use
// (Write-Output, Write-Error, Out-Null, Where-Object, ForEach-Object, Get-PSSnapin,
// Add-PSSnapin, Import-Module, Get-ChildItem and their aliases). Product cmdlets are in
// ProductSite.cs; any other name gets PowerShell's "is not recognized" error record.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management.Automation.StandIn
{
    internal delegate void CmdletBody(CmdletContext context);

    internal sealed class ParameterSpec
    {
        public ParameterSpec(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool IsSwitch { get; set; }

        public int Position { get; set; } = -1;

        public bool Mandatory { get; set; }

        public bool FromPipeline { get; set; }
    }

    internal sealed class CommandInfo
    {
        public CommandInfo(string name, string implementingType, CmdletBody body, params ParameterSpec[] parameters)
        {
            Name = name;
            ImplementingType = implementingType;
            Body = body;
            Parameters = new List<ParameterSpec>(parameters ?? new ParameterSpec[0]);
        }

        public string Name { get; }

        /// <summary>The name that follows the comma in the ids of this command's errors.</summary>
        public string ImplementingType { get; }

        public CmdletBody Body { get; }

        public List<ParameterSpec> Parameters { get; }
    }

    /// <summary>One argument as given: -Name (NoValue), -Name value / -Name:value, or a value.</summary>
    internal sealed class ArgValue
    {
        public ArgValue(string name, object value, bool noValue)
        {
            Name = name;
            Value = value;
            NoValue = noValue;
        }

        public string Name { get; }

        public object Value { get; }

        public bool NoValue { get; }
    }

    internal static class Binder
    {
        private static readonly ParameterSpec[] CommonParameters =
        {
            new ParameterSpec("ErrorAction"), new ParameterSpec("WarningAction"), new ParameterSpec("InformationAction"),
            new ParameterSpec("ErrorVariable"), new ParameterSpec("WarningVariable"), new ParameterSpec("InformationVariable"),
            new ParameterSpec("OutVariable"), new ParameterSpec("OutBuffer"), new ParameterSpec("PipelineVariable"),
            new ParameterSpec("Verbose") { IsSwitch = true }, new ParameterSpec("Debug") { IsSwitch = true },
            new ParameterSpec("WhatIf") { IsSwitch = true }, new ParameterSpec("Confirm") { IsSwitch = true }
        };

        private static StatementTerminatingException Fail(CommandInfo info, string message, string errorId, object target)
        {
            var record = new ErrorRecord(new ParameterBindingException(message), errorId, ErrorCategory.InvalidArgument, target);
            return new StatementTerminatingException(record.WithCommand(info.ImplementingType ?? info.Name));
        }

        /// <summary>
        /// Parameters are matched only by full name or unique prefix. This stub knows no parameter
        /// aliases, which PowerShell also accepts.
        /// </summary>
        private static ParameterSpec Resolve(CommandInfo info, string name, bool withCommon)
        {
            IEnumerable<ParameterSpec> all = withCommon ? info.Parameters.Concat(CommonParameters) : info.Parameters;
            ParameterSpec exact = all.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
            {
                return exact;
            }
            var matches = all.Where(p => p.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1)
            {
                return matches[0];
            }
            if (matches.Count > 1)
            {
                throw Fail(info, string.Format(CultureInfo.InvariantCulture,
                    "Parameter cannot be processed because the parameter name '{0}' is ambiguous. Possible matches include: {1}.",
                    name, string.Join(" ", matches.Select(m => "-" + m.Name))), "AmbiguousParameter", name);
            }
            throw Fail(info, "A parameter cannot be found that matches parameter name '" + name + "'.", "NamedParameterNotFound", name);
        }

        /// <summary>
        /// Binds the arguments to the command's parameters; the common parameters are taken out
        /// (ErrorAction is returned). Errors are statement-terminating, as in PowerShell.
        /// </summary>
        public static Dictionary<string, object> Bind(CommandInfo info, IList<ArgValue> arguments, bool hasPipelineInput,
                                                      bool withCommon, out string errorAction)
        {
            errorAction = null;
            var bound = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var positional = new List<object>();
            for (int i = 0; i < arguments.Count; i++)
            {
                ArgValue argument = arguments[i];
                if (argument.Name == null)
                {
                    positional.Add(argument.Value);
                    continue;
                }
                ParameterSpec parameter = Resolve(info, argument.Name, withCommon);
                object value;
                if (parameter.IsSwitch)
                {
                    value = argument.NoValue || Lang.IsTrue(argument.Value);
                }
                else if (!argument.NoValue)
                {
                    value = argument.Value;
                }
                else if (i + 1 < arguments.Count && arguments[i + 1].Name == null)
                {
                    value = arguments[++i].Value;
                }
                else
                {
                    // The message always names 'System.Object'. PowerShell names the parameter's
                    // declared type.
                    throw Fail(info, "Missing an argument for parameter '" + parameter.Name +
                        "'. Specify a parameter of type 'System.Object' and try again.", "MissingArgument", parameter.Name);
                }
                if (bound.ContainsKey(parameter.Name))
                {
                    throw Fail(info, "Cannot bind parameter because parameter '" + parameter.Name +
                        "' is specified more than once.", "ParameterAlreadyBound", parameter.Name);
                }
                bound[parameter.Name] = value;
            }

            foreach (object value in positional)
            {
                ParameterSpec parameter = info.Parameters
                    .Where(p => p.Position >= 0 && !bound.ContainsKey(p.Name))
                    .OrderBy(p => p.Position)
                    .FirstOrDefault();
                if (parameter == null)
                {
                    throw Fail(info, "A positional parameter cannot be found that accepts argument '" + Lang.ToStr(value) + "'.",
                        "PositionalParameterNotFound", value);
                }
                bound[parameter.Name] = value;
            }

            foreach (ParameterSpec parameter in info.Parameters.Where(p => p.Mandatory))
            {
                if (!bound.TryGetValue(parameter.Name, out object value))
                {
                    if (parameter.FromPipeline && hasPipelineInput)
                    {
                        continue;
                    }
                    throw Fail(info, "Cannot process command because of one or more missing mandatory parameters: " + parameter.Name + ".",
                        "MissingMandatoryParameter", parameter.Name);
                }
                if (value == null || (Lang.Unwrap(value) is string text && text.Length == 0))
                {
                    throw Fail(info, "Cannot bind argument to parameter '" + parameter.Name + "' because it is " +
                        (value == null ? "null." : "an empty string."),
                        value == null ? "ParameterArgumentValidationErrorNullNotAllowed" : "ParameterArgumentValidationErrorEmptyStringNotAllowed",
                        parameter.Name);
                }
            }

            if (withCommon)
            {
                // Common parameters other than ErrorAction are accepted and then dropped in this
                // stub, so -Verbose, -WhatIf, -OutVariable and -ErrorVariable have no effect,
                // unlike PowerShell.
                foreach (ParameterSpec common in CommonParameters)
                {
                    if (info.Parameters.Any(p => string.Equals(p.Name, common.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    if (bound.TryGetValue(common.Name, out object value))
                    {
                        if (common.Name == "ErrorAction")
                        {
                            errorAction = Lang.ToStr(value);
                        }
                        bound.Remove(common.Name);
                    }
                }
            }
            return bound;
        }
    }

    /// <summary>What a cmdlet body sees: its bound parameters, its input, and its output.</summary>
    internal sealed class CmdletContext
    {
        private readonly Dictionary<string, object> bound;

        public CmdletContext(CommandInfo info, Dictionary<string, object> bound, List<object> input, ExecutionContext execution, string errorAction)
        {
            Info = info;
            this.bound = bound;
            Input = input;
            Execution = execution;
            ErrorAction = errorAction;
        }

        public CommandInfo Info { get; }

        /// <summary>Objects piped in; null when the command is first in its pipeline.</summary>
        public List<object> Input { get; }

        public ExecutionContext Execution { get; }

        public SessionState Session
        {
            get { return Execution.Session; }
        }

        public string ErrorAction { get; }

        public List<object> Output { get; } = new List<object>();

        public bool Has(string name)
        {
            return bound.ContainsKey(name);
        }

        public object Get(string name)
        {
            return bound.TryGetValue(name, out object value) ? value : null;
        }

        public string GetString(string name)
        {
            return Has(name) ? Lang.ToStr(Get(name)) : null;
        }

        public bool Switch(string name)
        {
            return Has(name) && Lang.IsTrue(Get(name));
        }

        /// <summary>The values of a parameter that takes one value or several.</summary>
        public IEnumerable<object> GetList(string name)
        {
            return Has(name) ? Lang.Enumerate(Get(name)) : Enumerable.Empty<object>();
        }

        public void WriteObject(object value)
        {
            Output.Add(value);
        }

        public void WriteError(ErrorRecord record)
        {
            Execution.WriteError(record.WithCommand(Info.ImplementingType ?? Info.Name), ErrorAction);
        }

        public StatementTerminatingException Terminate(ErrorRecord record)
        {
            return new StatementTerminatingException(record.WithCommand(Info.ImplementingType ?? Info.Name));
        }
    }

    internal static class Commands
    {
        private const string Ns = "Microsoft.PowerShell.Commands.";

        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ls", "Get-ChildItem" }, { "dir", "Get-ChildItem" }, { "gci", "Get-ChildItem" },
            { "where", "Where-Object" }, { "?", "Where-Object" },
            { "%", "ForEach-Object" }, { "foreach", "ForEach-Object" },
            { "echo", "Write-Output" }, { "write", "Write-Output" },
            { "gsnp", "Get-PSSnapin" }, { "asnp", "Add-PSSnapin" }, { "ipmo", "Import-Module" }
        };

        private static readonly Dictionary<string, CommandInfo> Builtins = new[]
        {
            new CommandInfo("Write-Output", Ns + "WriteOutputCommand", WriteOutput,
                new ParameterSpec("InputObject") { Position = 0, FromPipeline = true }),
            new CommandInfo("Write-Error", Ns + "WriteErrorCommand", WriteError,
                new ParameterSpec("Message") { Position = 0 }, new ParameterSpec("ErrorId"),
                new ParameterSpec("Category"), new ParameterSpec("TargetObject")),
            new CommandInfo("Out-Null", Ns + "OutNullCommand", c => { },
                new ParameterSpec("InputObject") { FromPipeline = true }),
            new CommandInfo("Where-Object", Ns + "WhereObjectCommand", WhereObject,
                new ParameterSpec("FilterScript") { Position = 0, Mandatory = true },
                new ParameterSpec("InputObject") { FromPipeline = true }),
            new CommandInfo("ForEach-Object", Ns + "ForEachObjectCommand", ForEachObject,
                new ParameterSpec("Process") { Position = 0, Mandatory = true },
                new ParameterSpec("InputObject") { FromPipeline = true }),
            new CommandInfo("Get-PSSnapin", Ns + "GetPSSnapinCommand", GetPSSnapin,
                new ParameterSpec("Name") { Position = 0 }, new ParameterSpec("Registered") { IsSwitch = true }),
            new CommandInfo("Add-PSSnapin", Ns + "AddPSSnapinCommand", AddPSSnapin,
                new ParameterSpec("Name") { Position = 0, Mandatory = true, FromPipeline = true },
                new ParameterSpec("PassThru") { IsSwitch = true }),
            new CommandInfo("Import-Module", Ns + "ImportModuleCommand", ImportModule,
                new ParameterSpec("Name") { Position = 0, Mandatory = true, FromPipeline = true },
                new ParameterSpec("Force") { IsSwitch = true }, new ParameterSpec("Global") { IsSwitch = true },
                new ParameterSpec("PassThru") { IsSwitch = true }, new ParameterSpec("DisableNameChecking") { IsSwitch = true }),
            new CommandInfo("Get-ChildItem", Ns + "GetChildItemCommand", GetChildItem,
                new ParameterSpec("Path") { Position = 0, FromPipeline = true }, new ParameterSpec("Force") { IsSwitch = true }),
        }.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);

        /// <summary>A built-in cmdlet, then a product cmdlet of the site; null when there is none.</summary>
        public static CommandInfo Resolve(string name)
        {
            // Only the listed aliases, the built-ins and the product cmdlets resolve here. Unlike
            // PowerShell, this stub finds no functions, scripts or external programs.
            if (Aliases.TryGetValue(name, out string target))
            {
                name = target;
            }
            if (Builtins.TryGetValue(name, out CommandInfo builtin))
            {
                return builtin;
            }
            return ProductSite.Resolve(name);
        }

        /// <summary>PowerShell's error for an unknown command name.</summary>
        public static ErrorRecord NotFound(string name)
        {
            var exception = new CommandNotFoundException(string.Format(CultureInfo.InvariantCulture,
                "The term '{0}' is not recognized as the name of a cmdlet, function, script file, or operable program. " +
                "Check the spelling of the name, or if a path was included, verify that the path is correct and try again.", name))
            {
                CommandName = name
            };
            return new ErrorRecord(exception, "CommandNotFoundException", ErrorCategory.ObjectNotFound, name);
        }

        public static List<object> Invoke(CommandAst command, List<object> input, ExecutionContext context)
        {
            CommandInfo info = Resolve(command.Name);
            if (info == null)
            {
                throw new StatementTerminatingException(NotFound(command.Name));
            }
            var arguments = new List<ArgValue>();
            foreach (ArgumentAst argument in command.Arguments)
            {
                if (argument.ParameterName != null && argument.Value == null)
                {
                    arguments.Add(new ArgValue(argument.ParameterName, null, true));
                }
                else
                {
                    arguments.Add(new ArgValue(argument.ParameterName, Interpreter.Evaluate(argument.Value, context), false));
                }
            }
            return Run(info, arguments, input, context);
        }

        public static List<object> Run(CommandInfo info, IList<ArgValue> arguments, List<object> input, ExecutionContext context)
        {
            Dictionary<string, object> bound = Binder.Bind(info, arguments, input != null, true, out string errorAction);
            var cmdlet = new CmdletContext(info, bound, input, context, errorAction);
            try
            {
                // The body runs once, with the whole input list in Input. PowerShell instead
                // passes each piped object through the cmdlet's process step as it arrives.
                info.Body(cmdlet);
            }
            catch (Exception e) when (!(e is RuntimeException) && !(e is StatementTerminatingException) && !(e is ControlFlowSignal))
            {
                // As in PowerShell, an exception escaping a cmdlet stops the script.
                throw new CmdletInvocationException(
                    new ErrorRecord(e, e.GetType().Name, ErrorCategory.NotSpecified, null).WithCommand(info.ImplementingType ?? info.Name));
            }
            return cmdlet.Output;
        }

        /// <summary>The pipeline input, or else the values of the given parameter.</summary>
        private static IEnumerable<object> InputOr(CmdletContext c, string parameter)
        {
            return c.Input ?? c.GetList(parameter);
        }

        // ---- built-in cmdlets ---------------------------------------------------------------

        private static void WriteOutput(CmdletContext c)
        {
            foreach (object item in c.GetList("InputObject"))
            {
                c.WriteObject(item);
            }
            if (c.Input != null)
            {
                c.Output.AddRange(c.Input);
            }
        }

        private static void WriteError(CmdletContext c)
        {
            string message = c.GetString("Message") ?? string.Empty;
            ErrorCategory category = ErrorCategory.NotSpecified;
            if (c.Has("Category"))
            {
                // An unknown category name leaves NotSpecified in this stub, because a failed
                // TryParse yields the enum's zero value. PowerShell rejects such a value when it
                // binds -Category.
                Enum.TryParse(c.GetString("Category"), true, out category);
            }
            string id = c.GetString("ErrorId") ?? "Microsoft.PowerShell.Commands.WriteErrorException";
            c.Execution.WriteError(new ErrorRecord(new RuntimeException(message), id, category, c.Get("TargetObject")), c.ErrorAction);
        }

        private static ScriptBlockValue ScriptBlockParameter(CmdletContext c, string name)
        {
            if (Lang.Unwrap(c.Get(name)) is ScriptBlockValue block)
            {
                return block;
            }
            throw c.Terminate(new ErrorRecord(new ParameterBindingException(string.Format(CultureInfo.InvariantCulture,
                "Cannot bind parameter '{0}'. Cannot convert the \"{1}\" value of type \"{2}\" to type \"System.Management.Automation.ScriptBlock\".",
                name, Lang.ToStr(c.Get(name)), c.Get(name)?.GetType().FullName)), "CannotConvertArgument", ErrorCategory.InvalidArgument, c.Get(name)));
        }

        private static void WhereObject(CmdletContext c)
        {
            // Only the script-block form is supported. PowerShell's comparison form, such as
            // Where-Object Name -eq value, fails here.
            ScriptBlockValue filter = ScriptBlockParameter(c, "FilterScript");
            foreach (object item in InputOr(c, "InputObject"))
            {
                if (Lang.IsTrue(Lang.Collapse(Interpreter.InvokeScriptBlock(filter, item, c.Execution))))
                {
                    c.WriteObject(item);
                }
            }
        }

        private static void ForEachObject(CmdletContext c)
        {
            // Only -Process is supported. PowerShell's -Begin, -End and member-name forms of
            // ForEach-Object are not.
            ScriptBlockValue process = ScriptBlockParameter(c, "Process");
            foreach (object item in InputOr(c, "InputObject"))
            {
                c.Output.AddRange(Interpreter.InvokeScriptBlock(process, item, c.Execution));
            }
        }

        /// <summary>
        /// Snap-ins come back as plain objects with three note properties and a fixed PSVersion of
        /// 5.1, not as PowerShell's PSSnapInInfo.
        /// </summary>
        private static PSObject SnapinInfo(string name)
        {
            var info = new PSObject();
            info.AddNoteProperty("Name", name);
            info.AddNoteProperty("PSVersion", new Version(5, 1));
            info.AddNoteProperty("Description", "Snap-in " + name);
            return info;
        }

        private static void GetPSSnapin(CmdletContext c)
        {
            List<string> known = c.Switch("Registered")
                ? ProductSite.RegisteredSnapins()
                : new[] { "Microsoft.PowerShell.Core" }.Concat(c.Session.LoadedSnapins).ToList();
            var patterns = c.Has("Name") ? c.GetList("Name").Select(Lang.ToStr).ToList() : new List<string> { "*" };
            foreach (string pattern in patterns)
            {
                var matches = known.Where(name => Lang.WildcardMatch(pattern, name)).ToList();
                if (matches.Count == 0 && !Lang.HasWildcard(pattern))
                {
                    c.WriteError(new ErrorRecord(new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                        "No Windows PowerShell snap-ins matching the pattern '{0}' were found. Check the pattern and then try the command again.", pattern)),
                        "NoPSSnapInsFound", ErrorCategory.InvalidArgument, pattern));
                }
                foreach (string match in matches)
                {
                    c.WriteObject(SnapinInfo(match));
                }
            }
        }

        private static void AddPSSnapin(CmdletContext c)
        {
            var names = c.GetList("Name").Select(Lang.ToStr).ToList();
            if (c.Input != null)
            {
                names.AddRange(c.Input.Select(item => Lang.Unwrap(item) is string s ? s : Lang.ToStr(Lang.GetMember(item, "Name"))));
            }
            List<string> registered = ProductSite.RegisteredSnapins();
            foreach (string name in names)
            {
                var matches = registered.Where(r => Lang.WildcardMatch(name, r)).ToList();
                if (matches.Count == 0)
                {
                    string message = Lang.HasWildcard(name)
                        ? "No Windows PowerShell snap-ins matching the pattern '" + name + "' were found. Check the pattern and then try the command again."
                        : "The Windows PowerShell snap-in '" + name + "' is not installed on this computer.";
                    c.WriteError(new ErrorRecord(new ArgumentException(message), "AddPSSnapInRead", ErrorCategory.InvalidArgument, name));
                    continue;
                }
                foreach (string match in matches)
                {
                    if (!c.Session.LoadedSnapins.Add(match) && !Lang.HasWildcard(name))
                    {
                        c.WriteError(new ErrorRecord(new ArgumentException("Cannot add Windows PowerShell snap-in " + match +
                            " because it is already added. Verify the name of the snap-in, and then try again."),
                            "AddPSSnapInRead", ErrorCategory.InvalidArgument, match));
                    }
                    else if (c.Switch("PassThru"))
                    {
                        c.WriteObject(SnapinInfo(match));
                    }
                }
            }
        }

        private static void ImportModule(CmdletContext c)
        {
            var names = c.GetList("Name").Select(Lang.ToStr).ToList();
            if (c.Input != null)
            {
                names.AddRange(c.Input.Select(Lang.ToStr));
            }
            foreach (string name in names)
            {
                string module = ProductSite.FindModule(name);
                if (module == null)
                {
                    c.WriteError(new ErrorRecord(new FileNotFoundException(string.Format(CultureInfo.InvariantCulture,
                        "The specified module '{0}' was not loaded because no valid module file was found in any module directory.", name)),
                        "Modules_ModuleNotFound", ErrorCategory.ResourceUnavailable, name));
                    continue;
                }
                c.Session.ImportedModules.Add(module);
                if (c.Switch("PassThru"))
                {
                    var info = new PSObject();
                    info.AddNoteProperty("Name", Path.GetFileNameWithoutExtension(module));
                    // Path holds the name as given, not the module file that was found. PowerShell
                    // returns a PSModuleInfo whose Path is the resolved file.
                    info.AddNoteProperty("Path", name);
                    c.WriteObject(info);
                }
            }
        }

        private static readonly Regex DriveQualified = new Regex(@"^(?<drive>[A-Za-z][A-Za-z0-9_]+):(?<rest>.*)$");

        /// <summary>
        /// Only -Path and -Force are declared, so -Recurse, -Filter and the like fail binding here.
        /// -Force is accepted but changes nothing: hidden items are listed either way, whereas
        /// PowerShell hides them without -Force.
        /// </summary>
        private static void GetChildItem(CmdletContext c)
        {
            var paths = (c.Input ?? c.GetList("Path")).Select(Lang.ToStr).ToList();
            if (paths.Count == 0)
            {
                paths.Add(Directory.GetCurrentDirectory());
            }
            foreach (string path in paths)
            {
                // The drive pattern needs at least two characters, so a single-letter path such as
                // C:\ goes to the file system. Of the named drives, only XDHyp is served, and only
                // once a snap-in whose name starts with "Obrotro.Host.Admin." is loaded. Drives
                // that PowerShell provides, such as HKLM: or Env:, give DriveNotFound here.
                Match drive = DriveQualified.Match(path);
                if (drive.Success)
                {
                    string driveName = drive.Groups["drive"].Value;
                    if (string.Equals(driveName, "XDHyp", StringComparison.OrdinalIgnoreCase) &&
                        c.Session.LoadedSnapins.Any(s => s.StartsWith("Obrotro.Host.Admin.", StringComparison.OrdinalIgnoreCase)))
                    {
                        ProductSite.ListHypervisorPath(c, path, drive.Groups["rest"].Value);
                        continue;
                    }
                    c.WriteError(new ErrorRecord(new ItemNotFoundException(
                        "Cannot find drive. A drive with the name '" + driveName + "' does not exist."),
                        "DriveNotFound", ErrorCategory.ObjectNotFound, driveName));
                    continue;
                }
                // Paths are taken literally and wildcards are not expanded, so a path such as
                // *.txt gives PathNotFound where PowerShell would list the matches.
                if (Directory.Exists(path))
                {
                    var directory = new DirectoryInfo(path);
                    foreach (DirectoryInfo child in directory.GetDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        c.WriteObject(child);
                    }
                    foreach (FileInfo child in directory.GetFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        c.WriteObject(child);
                    }
                }
                else if (File.Exists(path))
                {
                    c.WriteObject(new FileInfo(path));
                }
                else
                {
                    c.WriteError(new ErrorRecord(new ItemNotFoundException(
                        "Cannot find path '" + Path.GetFullPath(path) + "' because it does not exist."),
                        "PathNotFound", ErrorCategory.ObjectNotFound, path));
                }
            }
        }
    }
}
