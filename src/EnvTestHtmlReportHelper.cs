using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using Obrotro.Console.Common;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Helper class to construct the HTML report containing the Test results.
    /// </summary>
    public static class EnvTestHtmlReportHelper
    {
        /// <summary>
        /// Constructs the HTML Report from the <paramref name="testResultsDictionary"/>.
        /// <see cref="TestDefinition"/> will contain all the test runs requested. <see cref="TestResult"/>
        /// will contain all the TestResults from
        /// </summary>
        /// <param name="testResultsDictionary">
        /// Test results dictionary.
        /// Key - <see cref="TestDefinition"/>
        /// Value - <see cref="TestResult"/>
        /// </param>
        public static void ConstructTestReport(Dictionary<TestDefinition, List<TestResult>> testResultsDictionary)
        {
            // The XML is built in full first because the transform needs the complete document as
            // its input.
            var doc = CreateReportXml(testResultsDictionary);
            TransformReportXml(doc);
        }

        /// <summary>
        /// Returns the localized string for the test result status
        /// </summary>
        /// <param name="result">The test result that needs to be converted to a localized string</param>
        /// <returns>The localized equivalent of <paramref name="result"/> </returns>
        public static string LocalizeResult(TestResultStatus result)
        {
            switch (result)
            {
                case TestResultStatus.Warnings:
                    return Resources.TestReport_Status_Warnings;
                case TestResultStatus.NotRun:
                    return Resources.TestReport_Status_NotRun;
                case TestResultStatus.Successful:
                    return Resources.TestReport_Status_Successful;
                // Any status not listed here, including values added to the enum later, is
                // reported as failed.
                default:
                    return Resources.TestReport_Status_Failed;
            }
        }

        /// <summary>
        /// Create Report XML document that serves as the input to the XSLT that will transform
        /// it to the final HTML.
        /// </summary>
        /// <param name="testResultsDictionary">
        /// Test results dictionary.
        /// Key - <see cref="TestDefinition"/>
        /// Value - <see cref="TestResult"/>
        /// </param>
        /// <returns>The environment test of the XML file.</returns>
        private static XmlDocument CreateReportXml(Dictionary<TestDefinition, List<TestResult>> testResultsDictionary)
        {
            var doc = new XmlDocument();
            var elementRoot = doc.CreateElement("TestResultData");
            doc.AppendChild(elementRoot);
            elementRoot.SetAttribute("mainTitle", Resources.TestReport_MainTitle);
            // The resource string is a format pattern with one placeholder, which receives the
            // current Windows user name.
            elementRoot.SetAttribute("createdBy", string.Format(CultureInfo.CurrentCulture, Resources.TestReport_CreatedBy, Environment.UserName));
            // Formatted with the current culture, so the text depends on the user's regional
            // settings and isn't meant to be parsed back.
            elementRoot.SetAttribute("reportTime", DateTime.Now.ToString(CultureInfo.CurrentCulture));

            // Table header adding
            elementRoot.SetAttribute("testNameHdr", Resources.TestReport_TestName);
            elementRoot.SetAttribute("dateTimeHdr", Resources.TestReport_DateTime);
            elementRoot.SetAttribute("testResultHdr", Resources.TestReport_TestResult);
            elementRoot.SetAttribute("controllersHdr", Resources.TestReport_ListOfControllers);
            elementRoot.SetAttribute("serviceHdr", Resources.TestReport_TargetService);
            elementRoot.SetAttribute("runOnSiteHdr", Resources.TestReport_RunOnSite);

            // Construct test node, filter nodes which has only notrun tests.
            List<TestNode> testNodes = new List<TestNode>();
            foreach (var kvp in testResultsDictionary)
            {
                var test = kvp.Key;
                var testResults = kvp.Value;
                // A test is left out of the report when none of its results ran, and also when its
                // result list is empty.
                if (testResults.Any(x => x.ResultStatus != TestResultStatus.NotRun))
                {
                    var testDescription = test.Description;
                    // Only the first result's scope is used to decide the layout for the whole
                    // test, and a missing scope counts as not being a service instance.
                    var isServiceInstance = (testResults.FirstOrDefault()?.TestScope ?? string.Empty) == "ServiceInstance";
                    var testNode = GetTestNode(testResults, doc, test.TestId, testDescription, isServiceInstance);
                    if (testNode != null)
                    {
                        testNodes.Add(testNode);
                    }
                }
            }

            // Sort the test nodes based on TestResult and add the xml element to the XML tree.
            foreach (var xmlElement in testNodes.OrderBy(t => t.ResultStatus).Select(t => t.Element))
            {
                elementRoot.AppendChild(xmlElement);
            }

            return doc;
        }

        /// <summary>
        /// Get the each test node from the test results.
        /// </summary>
        /// <param name="testResults">The list of the test results.</param>
        /// <param name="doc">Environment test Xml document.</param>
        /// <param name="shortName">The test ID.</param>
        /// <param name="description">The description for the test ID.</param>
        /// <param name="isServiceInstance">Whether the document is for service instance.</param>
        /// <returns>A test node.</returns>
        private static TestNode GetTestNode(List<TestResult> testResults, XmlDocument doc, string shortName, string description, bool isServiceInstance)
        {
            // Only the first result feeds the node, so any further results for the same test are
            // not shown in the report.
            var testResult = testResults?.FirstOrDefault();
            if (testResult == null)
            {
                return null;
            }

            XmlElement testNode = doc.CreateElement("Test");
            testNode.SetAttribute("shortName", shortName);
            testNode.SetAttribute("description", description);
            testNode.SetAttribute("dateTime", testResult.TestEndTime);
            testNode.SetAttribute("service", testResult.TestServiceTarget);
            testNode.SetAttribute("result", LocalizeResult(testResult.ResultStatus));

            var compResults = testResult.TestComponents;

            // Only set controllers attribute for service instance tests.
            if (isServiceInstance)
            {
                // Set controllers attribute to the comma-separated list of controllers.
                testNode.SetAttribute("controllers", compResults?.Select(x => x.TestComponentTarget).ToList().ValuesAsString(true) ?? string.Empty);
            }
            else
            {
                // Set testRunOnSite attribute to 'true'
                testNode.SetAttribute("testRunOnSite", "true");
            }

            // Add details for each component result.
            if (compResults != null)
            {
                foreach (var comp in compResults)
                {
                    // The overall test status is passed in so every detail line of a test that did
                    // not run is marked NotRun, whatever severity its component reported.
                    AddDetails(comp, testNode, doc, isServiceInstance, testResult.ResultStatus);
                }
            }

            return new TestNode(testNode, testResult.ResultStatus);
        }

        /// <summary>
        /// Add the details node to the test node.
        /// </summary>
        /// <param name="component">The test component.</param>
        /// <param name="node">Test node already created.</param>
        /// <param name="doc">Environment test Xml document.</param>
        /// <param name="showControllerName">Whether is show controller name or not.</param>
        /// <param name="componentResult">The component result of the test</param>
        private static void AddDetails(TestComponent component, XmlNode node, XmlDocument doc, bool showControllerName, TestResultStatus componentResult)
        {
            var results = component?.TestComponentResults;
            // A component with no results adds no Detail elements.
            if (results == null || !results.Any())
            {
                return;
            }

            foreach (var res in results)
            {
                XmlElement e = doc.CreateElement("Detail");
                node.AppendChild(e);
                if (componentResult == TestResultStatus.NotRun)
                {
                    // The enum name is written here instead of the localized text, so the
                    // stylesheet sees a fixed value.
                    e.SetAttribute("severity", TestResultStatus.NotRun.ToString());
                }
                else
                {
                    e.SetAttribute("severity", res.Severity);
                }

                e.SetAttribute("action", res.Action);
                e.SetAttribute("explanation", res.Explanation);
                e.SetAttribute("serviceSource", res.ServiceSource);
                if (showControllerName)
                {
                    // Only filled for service-instance tests, matching the controllers attribute
                    // set on the parent node.
                    e.SetAttribute("target", string.Format(CultureInfo.CurrentCulture, Resources.TestReport_Controller, component.TestComponentTarget));
                }
            }
        }

        /// <summary>
        /// Transforms the Report XML using the XSLT stylesheet.
        /// </summary>
        /// <param name="doc">The XML Report created previously.</param>
        private static void TransformReportXml(XmlDocument doc)
        {
            var asm = Assembly.GetExecutingAssembly();
            var dirName = Path.GetDirectoryName(asm.Location);
            // GetDirectoryName returns null for a root path, and Path.Combine would throw on it,
            // so a clearer exception is raised first.
            if (dirName == null)
            {
                throw new DirectoryNotFoundException(asm.Location);
            }

            // The stylesheet must ship in the same folder as this assembly.
            var xslLocation = Path.Combine(dirName, "ObrotroEnvTestReport.xslt");
            // The report goes to the log folder under a fixed name, so each run overwrites the
            // report from the previous run.
            var outputFile = Path.Combine(Log.DefaultLogPath, "PreliminarySiteTestResult.html");

            var transformer = new XslCompiledTransform();
            transformer.Load(xslLocation);

            // The writer uses the stylesheet's own output settings, so the HTML method and
            // encoding chosen in the XSLT are kept.
            using (var writer = XmlWriter.Create(outputFile, transformer.OutputSettings))
            {
                transformer.Transform(doc, null, writer);
            }
        }
    }
}
