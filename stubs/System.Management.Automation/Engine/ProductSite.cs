// Part of the stand-in for System.Management.Automation (Windows PowerShell 5.1): the product's
// cmdlets (Broker, Configuration, Host, EnvTest and Call Home snap-ins/modules) that the
// project's scripts call, answered from a site file whose path is in the environment variable
// OBROTRO_PS_SITE (format: README.md beside this project). Without that variable there is no
// product on the machine: its cmdlets, snap-ins and modules do not exist, so scripts get
// PowerShell's own errors for them.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation.StandIn
{
    internal static class ProductSite
    {
        public const string EnvironmentVariable = "OBROTRO_PS_SITE";

        private static readonly object FileLock = new object();

        private static readonly string[] DefaultSnapins =
        {
            "Obrotro.Broker.Admin.V2", "Obrotro.Configuration.Admin.V2", "Obrotro.EnvTest.Admin.V1", "Obrotro.Host.Admin.V2"
        };

        private static readonly string[] DefaultModules =
        {
            "Obrotro.Configuration.PowerShellSnapIn.dll", "Obrotro.EnvTest.PowerShellSnapIn.dll", "TelemetryModule.dll"
        };

        private static readonly Dictionary<string, CommandInfo> Cmdlets = new[]
        {
            Product("Get-BrokerController", GetBrokerController),
            Product("Get-BrokerDbConnection", GetBrokerDbConnection),
            Product("Test-BrokerDbConnection", TestBrokerDbConnection,
                new ParameterSpec("DBConnection") { Position = 0, Mandatory = true }),
            Product("Get-ConfigSite", GetConfigSite),
            Product("Set-ConfigSiteMetadata", SetConfigSiteMetadata,
                new ParameterSpec("Name") { Mandatory = true }, new ParameterSpec("Value") { Mandatory = true }),
            Product("Get-ConfigEnabledFeature", GetConfigEnabledFeature),
            Product("Export-ConfigFeatureTable", ExportConfigFeatureTable),
            Product("Get-EnvTestServiceStatus", GetEnvTestServiceStatus),
            Product("Get-EnvTestDefinition", GetEnvTestDefinition,
                new ParameterSpec("TestId") { Position = 0 }),
            Product("New-EnvTestDiscoveryTargetDefinition", NewEnvTestDiscoveryTargetDefinition,
                new ParameterSpec("TestId") { Position = 0, Mandatory = true },
                new ParameterSpec("TargetIdType"), new ParameterSpec("TargetId")),
            Product("Start-EnvTestTask", StartEnvTestTask,
                new ParameterSpec("InputObject") { Position = 0, FromPipeline = true },
                new ParameterSpec("RunAsynchronously") { IsSwitch = true }),
            Product("Get-EnvTestTask", GetEnvTestTask,
                new ParameterSpec("TaskId") { Position = 0 }),
            Product("Enable-ObrotroCallHome", EnableCallHome,
                new ParameterSpec("Credential"), new ParameterSpec("UploadToken"), new ParameterSpec("MasterImage") { IsSwitch = true }),
            Product("Disable-ObrotroCallHome", DisableCallHome),
            Product("Get-ObrotroCallHome", GetCallHome),
            Product("Test-ObrotroCallHomeUploadCredentials", TestCallHomeCredentials,
                new ParameterSpec("Credential") { Position = 0, Mandatory = true }),
            Product("Get-ObrotroCallHomeUploadTokenMfa", GetCallHomeUploadToken,
                new ParameterSpec("IdentityToken") { Position = 0, Mandatory = true }),
        }.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<Guid, EnvTestTask> Tasks = new Dictionary<Guid, EnvTestTask>();

        private static string SitePath
        {
            get { return Environment.GetEnvironmentVariable(EnvironmentVariable); }
        }

        private static bool Present
        {
            get { return !string.IsNullOrEmpty(SitePath); }
        }

        // ---- the site file ------------------------------------------------------------------

        /// <summary>Reads the site file; a file that cannot be read fails the cmdlet.</summary>
        private static JObject Load()
        {
            string path = SitePath;
            try
            {
                lock (FileLock)
                {
                    using (var reader = new JsonTextReader(new StreamReader(path)) { DateParseHandling = DateParseHandling.None })
                    {
                        return JObject.Load(reader);
                    }
                }
            }
            catch (Exception e)
            {
                throw new CmdletInvocationException("The site file '" + path + "' (" + EnvironmentVariable + ") cannot be read: " + e.Message, e);
            }
        }

        private static JObject TryLoad()
        {
            try
            {
                return Present ? Load() : null;
            }
            catch (CmdletInvocationException)
            {
                return null;
            }
        }

        private static void Save(JObject site)
        {
            lock (FileLock)
            {
                string path = SitePath;
                string temporary = path + ".tmp";
                File.WriteAllText(temporary, site.ToString(Formatting.Indented));
                File.Copy(temporary, path, true);
                File.Delete(temporary);
            }
        }

        private static JToken Member(JToken token, string name)
        {
            return token is JObject obj ? obj.GetValue(name, StringComparison.OrdinalIgnoreCase) : null;
        }

        private static string Text(JToken token, string name)
        {
            JToken value = Member(token, name);
            return value == null || value.Type == JTokenType.Null ? null : value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None);
        }

        private static JObject EnsureObject(JObject parent, string name)
        {
            if (Member(parent, name) is JObject existing)
            {
                return existing;
            }
            var created = new JObject();
            parent[name] = created;
            return created;
        }

        private static IEnumerable<JToken> Items(JToken token, string name)
        {
            return Member(token, name) as JArray ?? Enumerable.Empty<JToken>();
        }

        /// <summary>
        /// JSON as pipeline values: strings, numbers (int when they fit), booleans, null, arrays
        /// of strings as string[], other arrays as object[], objects as property bags.
        /// </summary>
        private static object ToValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.String:
                    return (string)token;
                case JTokenType.Integer:
                {
                    long value = (long)token;
                    return value >= int.MinValue && value <= int.MaxValue ? (object)(int)value : value;
                }
                case JTokenType.Float:
                    return (double)token;
                case JTokenType.Boolean:
                    return (bool)token;
                case JTokenType.Array:
                {
                    var items = (JArray)token;
                    if (items.All(item => item.Type == JTokenType.String))
                    {
                        return items.Select(item => (string)item).ToArray();
                    }
                    return items.Select(ToValue).ToArray();
                }
                case JTokenType.Object:
                    return ToPSObject((JObject)token);
                default:
                    return token.ToString(Formatting.None);
            }
        }

        /// <summary>An object as a property bag; the named members become Dictionary&lt;string,string&gt;.</summary>
        private static PSObject ToPSObject(JObject source, params string[] dictionaryMembers)
        {
            var result = new PSObject();
            foreach (JProperty property in source.Properties())
            {
                if (dictionaryMembers.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                {
                    result.AddNoteProperty(property.Name, ToDictionary(property.Value));
                }
                else
                {
                    result.AddNoteProperty(property.Name, ToValue(property.Value));
                }
            }
            foreach (string name in dictionaryMembers)
            {
                if (result.Properties[name] == null)
                {
                    result.AddNoteProperty(name, new Dictionary<string, string>());
                }
            }
            return result;
        }

        private static Dictionary<string, string> ToDictionary(JToken token)
        {
            var dictionary = new Dictionary<string, string>();
            if (token is JObject obj)
            {
                foreach (JProperty property in obj.Properties())
                {
                    dictionary[property.Name] = property.Value.Type == JTokenType.Null ? null
                        : property.Value.Type == JTokenType.String ? (string)property.Value : property.Value.ToString(Formatting.None);
                }
            }
            return dictionary;
        }

        // ---- lookup -------------------------------------------------------------------------

        /// <summary>The product cmdlet of this name, when a site is given and does not list it as absent.</summary>
        public static CommandInfo Resolve(string name)
        {
            if (!Present || !Cmdlets.TryGetValue(name, out CommandInfo info))
            {
                return null;
            }
            JObject site = TryLoad();
            if (site != null && Items(site, "absentCmdlets").Any(a => string.Equals((string)a, info.Name, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            return info;
        }

        /// <summary>Snap-ins registered on the machine: the site's "snapins", or the product's four; none without a site.</summary>
        public static List<string> RegisteredSnapins()
        {
            if (!Present)
            {
                return new List<string>();
            }
            JObject site = TryLoad();
            JToken listed = Member(site, "snapins");
            return listed is JArray array ? array.Select(s => (string)s).ToList() : DefaultSnapins.ToList();
        }

        /// <summary>
        /// The module that Import-Module -Name <paramref name="name"/> loads: the one of the
        /// site's "modules" (default: the product's three DLLs) with the same file name; null
        /// when there is none or no site.
        /// </summary>
        public static string FindModule(string name)
        {
            if (!Present || string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Only the part of the name after its last slash or backslash is compared with the
            // listed modules, so any directory given is ignored, whereas PowerShell's own
            // Import-Module loads a module from the path it is given.
            string file = name.Substring(Math.Max(name.LastIndexOf('\\'), name.LastIndexOf('/')) + 1);
            JToken listed = Member(TryLoad(), "modules");
            IEnumerable<string> modules = listed is JArray array ? array.Select(m => (string)m) : DefaultModules;
            return modules.FirstOrDefault(m =>
                string.Equals(m, file, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Path.GetFileNameWithoutExtension(m), file, StringComparison.OrdinalIgnoreCase));
        }

        private static CommandInfo Product(string name, Action<CmdletContext, JObject> body, params ParameterSpec[] parameters)
        {
            return new CommandInfo(name, name, c =>
            {
                JObject site = Load();
                if (!Failed(c, site))
                {
                    body(c, site);
                }
            }, parameters);
        }

        /// <summary>
        /// Applies the site's "failures" entry for this cmdlet: a terminating one is thrown as
        /// CmdletInvocationException, another is written as an error record and the cmdlet gives
        /// no output.
        /// </summary>
        private static bool Failed(CmdletContext c, JObject site)
        {
            JToken failure = Member(Member(site, "failures"), c.Info.Name);
            if (failure == null || failure.Type == JTokenType.Null)
            {
                return false;
            }
            string message = failure.Type == JTokenType.String ? (string)failure : Text(failure, "message") ?? c.Info.Name + " failed.";
            string errorId = Text(failure, "errorId") ?? "ProductCmdletError";
            ErrorCategory category = ErrorCategory.NotSpecified;
            string categoryText = Text(failure, "category");
            if (categoryText != null)
            {
                Enum.TryParse(categoryText, true, out category);
            }
            var record = new ErrorRecord(new RuntimeException(message), errorId, category, null).WithCommand(c.Info.Name);
            if ((bool?)Member(failure, "terminating") == true)
            {
                throw new CmdletInvocationException(record);
            }
            c.WriteError(record);
            return true;
        }

        // ---- Broker -------------------------------------------------------------------------

        private static void GetBrokerController(CmdletContext c, JObject site)
        {
            foreach (JObject controller in Items(site, "controllers").OfType<JObject>())
            {
                c.WriteObject(ToPSObject(controller));
            }
        }

        private static void GetBrokerDbConnection(CmdletContext c, JObject site)
        {
            string connection = Text(Member(site, "database"), "connectionString");
            if (connection != null)
            {
                c.WriteObject(connection);
            }
        }

        private static void TestBrokerDbConnection(CmdletContext c, JObject site)
        {
            JToken database = Member(site, "database");
            var result = new PSObject();
            result.AddNoteProperty("ServiceStatus", database == null ? "DBUnconfigured" : Text(database, "serviceStatus") ?? "OK");
            result.AddNoteProperty("ExtraInfo", ToDictionary(Member(database, "extraInfo")));
            c.WriteObject(result);
        }

        // ---- Configuration ------------------------------------------------------------------

        private static void GetConfigSite(CmdletContext c, JObject site)
        {
            if (Member(site, "site") is JObject configSite)
            {
                c.WriteObject(ToPSObject(configSite, "MetaDataMap"));
            }
        }

        private static void SetConfigSiteMetadata(CmdletContext c, JObject site)
        {
            JObject configSite = EnsureObject(site, "site");
            JObject map = EnsureObject(configSite, "MetaDataMap");
            map[c.GetString("Name")] = c.GetString("Value");
            Save(site);
        }

        private static void GetConfigEnabledFeature(CmdletContext c, JObject site)
        {
            foreach (JToken feature in Items(site, "enabledFeatures"))
            {
                c.WriteObject((string)feature);
            }
        }

        private static void ExportConfigFeatureTable(CmdletContext c, JObject site)
        {
            c.WriteObject(Text(site, "featureTable") ?? "<FeatureTable />");
        }

        // ---- Host (the XDHyp: drive) --------------------------------------------------------

        /// <summary>Get-ChildItem on XDHyp:\ (its folders) and XDHyp:\Connections (the site's hostConnections).</summary>
        public static void ListHypervisorPath(CmdletContext c, string fullPath, string rest)
        {
            JObject site = Load();
            string folder = rest.Trim('\\', '/');
            if (folder.Length == 0)
            {
                foreach (string name in new[] { "Connections", "HostingUnits" })
                {
                    var item = new PSObject();
                    item.AddNoteProperty("PSChildName", name);
                    item.AddNoteProperty("PSPath", "XDHyp:\\" + name);
                    c.WriteObject(item);
                }
                return;
            }
            if (string.Equals(folder, "Connections", StringComparison.OrdinalIgnoreCase))
            {
                foreach (JObject connection in Items(site, "hostConnections").OfType<JObject>())
                {
                    c.WriteObject(ToPSObject(connection));
                }
                return;
            }
            if (string.Equals(folder, "HostingUnits", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            c.WriteError(new ErrorRecord(new ItemNotFoundException("Cannot find path '" + fullPath + "' because it does not exist."),
                "PathNotFound", ErrorCategory.ObjectNotFound, fullPath));
        }

        // ---- EnvTest ------------------------------------------------------------------------

        private static void GetEnvTestServiceStatus(CmdletContext c, JObject site)
        {
            c.WriteObject(Text(Member(site, "envTest"), "serviceStatus") ?? "OK");
        }

        private static IEnumerable<JObject> Definitions(JObject site)
        {
            return Items(Member(site, "envTest"), "definitions").OfType<JObject>();
        }

        private static void GetEnvTestDefinition(CmdletContext c, JObject site)
        {
            string pattern = c.GetString("TestId") ?? "*";
            foreach (JObject definition in Definitions(site))
            {
                if (Lang.WildcardMatch(pattern, Text(definition, "TestId") ?? string.Empty))
                {
                    c.WriteObject(ToPSObject(definition));
                }
            }
        }

        private static void NewEnvTestDiscoveryTargetDefinition(CmdletContext c, JObject site)
        {
            string testId = c.GetString("TestId");
            if (!Definitions(site).Any(d => string.Equals(Text(d, "TestId"), testId, StringComparison.OrdinalIgnoreCase)))
            {
                c.WriteError(new ErrorRecord(new ItemNotFoundException("No environment test with the id '" + testId + "' is defined on this site."),
                    "TestDefinitionNotFound", ErrorCategory.ObjectNotFound, testId));
                return;
            }
            var definition = new PSObject();
            definition.AddNoteProperty("TestId", testId);
            definition.AddNoteProperty("TargetIdType", c.GetString("TargetIdType"));
            definition.AddNoteProperty("TargetId", c.GetString("TargetId"));
            c.WriteObject(definition);
        }

        private static void StartEnvTestTask(CmdletContext c, JObject site)
        {
            var definitions = c.GetList("InputObject").Concat(c.Input ?? Enumerable.Empty<object>()).Where(d => d != null).ToList();
            if (definitions.Count == 0)
            {
                if (c.Input != null)
                {
                    return;
                }
                throw c.Terminate(new ErrorRecord(new ParameterBindingException("No test definitions were given to run."),
                    "NoTestDefinitions", ErrorCategory.InvalidArgument, null));
            }
            JToken envTest = Member(site, "envTest");
            int perPoll = (int?)Member(envTest, "testsPerPoll") ?? 1;
            var task = new EnvTestTask
            {
                Id = Guid.NewGuid(),
                TestsPerPoll = Math.Max(1, perPoll),
                FinalStatus = Text(envTest, "finalStatus") ?? "Finished"
            };
            foreach (object definition in definitions)
            {
                string testId = Lang.ToStr(Lang.GetMember(definition, "TestId"));
                task.Results.Add(PlanResults(site, testId));
            }
            task.Completed = c.Switch("RunAsynchronously") ? 0 : task.Results.Count;
            lock (Tasks)
            {
                Tasks[task.Id] = task;
            }
            c.WriteObject(TaskObject(task));
        }

        private static void GetEnvTestTask(CmdletContext c, JObject site)
        {
            List<EnvTestTask> selected;
            lock (Tasks)
            {
                if (c.Has("TaskId"))
                {
                    string text = c.GetString("TaskId");
                    if (!Guid.TryParse(text, out Guid id) || !Tasks.TryGetValue(id, out EnvTestTask found))
                    {
                        c.WriteError(new ErrorRecord(new ItemNotFoundException("No environment test task with the id '" + text + "' exists."),
                            "TaskNotFound", ErrorCategory.ObjectNotFound, text));
                        return;
                    }
                    selected = new List<EnvTestTask> { found };
                }
                else
                {
                    selected = Tasks.Values.ToList();
                }
                foreach (EnvTestTask task in selected)
                {
                    // An asynchronous task moves on by TestsPerPoll tests each time it is read.
                    task.Completed = Math.Min(task.Results.Count, task.Completed + task.TestsPerPoll);
                }
            }
            foreach (EnvTestTask task in selected)
            {
                c.WriteObject(TaskObject(task));
            }
        }

        private static PSObject TaskObject(EnvTestTask task)
        {
            var result = new PSObject();
            result.AddNoteProperty("TaskId", task.Id);
            result.AddNoteProperty("Status", task.Completed >= task.Results.Count ? task.FinalStatus : "Running");
            result.AddNoteProperty("CompletedTests", task.Completed);
            result.AddNoteProperty("TestResults", task.Results.Take(task.Completed).SelectMany(r => r).Cast<object>().ToArray());
            return result;
        }

        /// <summary>
        /// The results a test gives: those the site's envTest.results lists for it, or else a
        /// pass with one component per controller (ServiceInstance scope) or one for the site.
        /// </summary>
        private static List<EnvTestResult> PlanResults(JObject site, string testId)
        {
            JObject definition = Definitions(site).FirstOrDefault(d => string.Equals(Text(d, "TestId"), testId, StringComparison.OrdinalIgnoreCase));
            string scope = Text(definition, "TestScope") ?? "Site";
            JToken configured = Member(Member(Member(site, "envTest"), "results"), testId);
            DateTime now = DateTime.Now;
            if (configured != null && configured.Type != JTokenType.Null)
            {
                IEnumerable<JObject> entries = configured is JArray array ? array.OfType<JObject>() : new[] { configured as JObject }.Where(e => e != null);
                return entries.Select(entry => new EnvTestResult
                {
                    TestId = Text(entry, "TestId") ?? testId,
                    TargetObject = Text(entry, "TargetObject") ?? string.Empty,
                    TestComponentStatus = Text(entry, "TestComponentStatus") ?? "CompletePassed",
                    TestStartTime = Date(entry, "TestStartTime", now),
                    TestEndTime = Date(entry, "TestEndTime", now),
                    TestScope = Text(entry, "TestScope") ?? scope,
                    TestServiceTarget = Text(entry, "TestServiceTarget") ?? string.Empty,
                    TestComponents = Member(entry, "TestComponents") is JArray components
                        ? components.OfType<JObject>().Select(component => (object)new EnvTestComponent
                        {
                            TestId = Text(component, "TestId") ?? testId,
                            TestComponentStartTime = Date(component, "TestComponentStartTime", now),
                            TestComponentEndTime = Date(component, "TestComponentEndTime", now),
                            TestComponentEndpoint = Text(component, "TestComponentEndpoint") ?? string.Empty,
                            TestComponentStatus = Text(component, "TestComponentStatus") ?? "CompletePassed",
                            TestComponentTarget = Text(component, "TestComponentTarget") ?? string.Empty,
                            ResultDetails = Items(component, "ResultDetails").OfType<JObject>().Select(detail => (object)new EnvTestResultDetail
                            {
                                Severity = Text(detail, "Severity") ?? string.Empty,
                                Action = Text(detail, "Action") ?? string.Empty,
                                Explanation = Text(detail, "Explanation") ?? string.Empty,
                                ServiceSource = Text(detail, "ServiceSource") ?? string.Empty,
                                IssueId = Text(detail, "IssueId") ?? string.Empty
                            }).ToArray()
                        }).ToArray()
                        : null
                }).ToList();
            }

            List<string> targets = string.Equals(scope, "ServiceInstance", StringComparison.OrdinalIgnoreCase)
                ? Items(site, "controllers").Select(controller => Text(controller, "DNSName")).Where(n => n != null).ToList()
                : new List<string> { Text(Member(site, "site"), "SiteId") ?? "Site" };
            return new List<EnvTestResult>
            {
                new EnvTestResult
                {
                    TestId = testId,
                    TargetObject = string.Empty,
                    TestComponentStatus = "CompletePassed",
                    TestStartTime = now,
                    TestEndTime = now,
                    TestScope = scope,
                    TestServiceTarget = string.Empty,
                    TestComponents = targets.Select(target => (object)new EnvTestComponent
                    {
                        TestId = testId,
                        TestComponentStartTime = now,
                        TestComponentEndTime = now,
                        TestComponentEndpoint = string.Empty,
                        TestComponentStatus = "CompletePassed",
                        TestComponentTarget = target,
                        ResultDetails = new object[0]
                    }).ToArray()
                }
            };
        }

        private static DateTime Date(JToken token, string name, DateTime fallback)
        {
            string text = Text(token, name);
            return text != null && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value)
                ? value
                : fallback;
        }

        private sealed class EnvTestTask
        {
            public Guid Id;
            public int TestsPerPoll;
            public string FinalStatus;
            public int Completed;
            public readonly List<List<EnvTestResult>> Results = new List<List<EnvTestResult>>();
        }

        // ---- Call Home (TelemetryModule) ----------------------------------------------------

        private static ErrorRecord Forbidden(string message, object target)
        {
            return new ErrorRecord(new UnauthorizedAccessException(message), "UserAuthenticationForbidden", ErrorCategory.AuthenticationError, target);
        }

        private static PSCredential CredentialParameter(CmdletContext c)
        {
            if (Lang.Unwrap(c.Get("Credential")) is PSCredential credential)
            {
                return credential;
            }
            throw c.Terminate(new ErrorRecord(new ParameterBindingException(
                "Cannot process argument transformation on parameter 'Credential'. A PSCredential object is needed."),
                "CredentialAttribute", ErrorCategory.InvalidArgument, c.Get("Credential")));
        }

        private static bool IsAccount(JObject site, PSCredential credential)
        {
            string password = credential.PlainPassword();
            return Items(Member(site, "callHome"), "accounts").Any(account =>
                string.Equals(Text(account, "userName"), credential.UserName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Text(account, "password"), password, StringComparison.Ordinal));
        }

        private static void EnableCallHome(CmdletContext c, JObject site)
        {
            JObject callHome = EnsureObject(site, "callHome");
            if (c.Has("Credential"))
            {
                PSCredential credential = CredentialParameter(c);
                if (!IsAccount(site, credential))
                {
                    c.WriteError(Forbidden("The upload service refused the credentials of '" + credential.UserName + "'.", credential.UserName));
                    return;
                }
                callHome["enabledBy"] = credential.UserName;
            }
            else if (c.Has("UploadToken"))
            {
                string token = c.GetString("UploadToken");
                if (!(Member(callHome, "uploadTokens") is JObject tokens) ||
                    !tokens.Properties().Any(p => string.Equals(Text(tokens, p.Name), token, StringComparison.Ordinal)))
                {
                    c.WriteError(Forbidden("The upload service refused the upload token.", null));
                    return;
                }
                callHome["enabledBy"] = "UploadToken";
            }
            else
            {
                throw c.Terminate(new ErrorRecord(new ParameterBindingException("Parameter set cannot be resolved using the specified named parameters."),
                    "AmbiguousParameterSet", ErrorCategory.InvalidArgument, null));
            }
            callHome["enabled"] = true;
            callHome["masterImage"] = c.Switch("MasterImage");
            Save(site);
        }

        private static void DisableCallHome(CmdletContext c, JObject site)
        {
            JObject callHome = EnsureObject(site, "callHome");
            callHome["enabled"] = false;
            Save(site);
        }

        private static void GetCallHome(CmdletContext c, JObject site)
        {
            JToken callHome = Member(site, "callHome");
            var result = new PSObject();
            result.AddNoteProperty("IsEnabled", (bool?)Member(callHome, "enabled") ?? false);
            result.AddNoteProperty("MasterImage", (bool?)Member(callHome, "masterImage") ?? false);
            c.WriteObject(result);
        }

        private static void TestCallHomeCredentials(CmdletContext c, JObject site)
        {
            c.WriteObject(IsAccount(site, CredentialParameter(c)) ? "Valid" : "Invalid");
        }

        private static void GetCallHomeUploadToken(CmdletContext c, JObject site)
        {
            string identityToken = c.GetString("IdentityToken");
            string uploadToken = Text(Member(Member(site, "callHome"), "uploadTokens"), identityToken);
            if (uploadToken == null)
            {
                c.WriteError(Forbidden("The identity token was not accepted.", null));
                return;
            }
            c.WriteObject(uploadToken);
        }
    }

    /// <summary>One result of an environment test, read by the caller through reflection.</summary>
    internal sealed class EnvTestResult
    {
        public string TestId { get; set; }
        public string TargetObject { get; set; }
        public string TestComponentStatus { get; set; }
        public DateTime TestStartTime { get; set; }
        public DateTime TestEndTime { get; set; }
        public string TestScope { get; set; }
        public string TestServiceTarget { get; set; }
        public object[] TestComponents { get; set; }
    }

    /// <summary>One component (one target) of an environment test result.</summary>
    internal sealed class EnvTestComponent
    {
        public string TestId { get; set; }
        public DateTime TestComponentStartTime { get; set; }
        public DateTime TestComponentEndTime { get; set; }
        public string TestComponentEndpoint { get; set; }
        public string TestComponentStatus { get; set; }
        public string TestComponentTarget { get; set; }
        public object[] ResultDetails { get; set; }
    }

    /// <summary>One finding of a test component.</summary>
    internal sealed class EnvTestResultDetail
    {
        public string Severity { get; set; }
        public string Action { get; set; }
        public string Explanation { get; set; }
        public string ServiceSource { get; set; }
        public string IssueId { get; set; }
    }
}
