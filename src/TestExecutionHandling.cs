using System;
using System.Collections.Generic;
using System.Xml;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Represents a Test (having 0 - n TestComponents) on a target
    /// </summary>
    internal class TestNode
    {
        /// <summary>
        /// The element is fixed at construction and only exposed for reading, so the node always
        /// wraps the same XML element it was built with.
        /// </summary>
        private readonly XmlElement _element;

        /// <summary>
        /// Constructor
        /// </summary>
        internal TestNode(XmlElement element, TestResultStatus result)
        {
            // The element is expected to belong to the report document, because it is later
            // appended to that document's root without being imported.
            _element = element;
            // The status is kept beside the element so nodes can be sorted by result before their
            // elements are attached.
            ResultStatus = result;
        }

        /// <summary>
        /// The node's xml element representation
        /// </summary>
        internal XmlElement Element { get { return _element; } }

        /// <summary>
        /// Test status
        /// </summary>
        internal TestResultStatus ResultStatus { get; set; }

    }

    /// <summary>
    /// Represents a test to be run.
    /// </summary>
    public class TestDefinition
    {
        /// <summary>
        /// Test name
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Description to display the result in the UI/CLI 
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Test Interaction Model ServiceInstance/CustomObject/Static returned by IRCDC_TestDefinitionDetailsProvider
        /// </summary>
        public string InteractionModel { get; set; }

        /// <summary>
        /// Test Interaction Category returned by IRCDC_TestDefinitionDetailsProvider
        /// </summary>
        public string TargetObjectType { get; set; }

        /// <summary>
        /// Test suit id.
        /// </summary>
        internal List<string> TestSuitIds { get { return _testSuitIds; } }

        /// <summary>
        /// TestID returned by DC tests. This is used in the HTML report also.
        /// </summary>
        public string TestId { get; set; }

        /// <summary>
        /// Test scope returned by DC tests.
        /// </summary>
        public string TestScope { get; set; }

        /// <summary>
        /// Created with the object and never replaced, so callers add suite ids to this list and
        /// never get null.
        /// </summary>
        private List<string> _testSuitIds = new List<string>();

    }

    /// <summary>
    /// Class that represents test component results returned by a single Test component.
    /// </summary>
    public class TestComponentResult
    {
        /// <summary>
        /// Severity of the test component result.
        /// </summary>
        public string Severity { get; set; }

        /// <summary>
        /// The suggested action returned by test for a failure condition.
        /// </summary>
        public string Action { get; set; }

        /// <summary>
        /// Explanation for the action (could be a link).
        /// </summary>
        public string Explanation { get; set; }

        /// <summary>
        /// Points to the service that generated the result.
        /// </summary>
        public string ServiceSource { get; set; }

        /// <summary>
        /// Can be used to distinguish the issues. But currently not used.
        /// </summary>
        public string IssueId { get; set; }
    }

    /// <summary>
    /// Class that represents the result of an instance of IFetch_TestComponentResult_Async call.
    /// </summary>
    public class TestComponent
    {
        /// <summary>
        /// Stays null until the getter first runs, which means an object that never reads its
        /// results never allocates the list.
        /// </summary>
        private List<TestComponentResult> _testComponentResults;

        /// <summary>
        /// Gets or sets ID of the test for which results are returned by this test component instance.
        /// </summary>
        public string TestId { get; set; }

        /// <summary>
        /// Gets or sets the test component results.
        /// </summary>
        public IList<TestComponentResult> TestComponentResults
        {
            get
            {
                // Lazy creation means the property never returns null, and callers can add to it
                // without a check.
                _testComponentResults = _testComponentResults ?? new List<TestComponentResult>();
                return _testComponentResults;
            }
        }

        /// <summary>
        /// Gets or sets test component start time.
        /// </summary>
        public string TestComponentStartTime { get; set; }

        /// <summary>
        /// Gets or sets test component end time.
        /// </summary>
        public string TestComponentEndTime { get; set; }

        /// <summary>
        /// Gets or sets Testcomponent's endpoint information.
        /// </summary>
        public string TestComponentEndpoint { get; set; }

        /// <summary>
        /// Gets or sets the test component status.
        /// </summary>
        public string TestComponentStatus { get; set; }

        /// <summary>
        /// The test object of a test execution.
        /// For a given test component instance, this denotes the controller to which the test was executed.
        /// </summary>
        public string TestComponentTarget { get; set; }
    }

    /// <summary>
    /// Class that represents the result of a test execution (by target) , by  a Trigger_TestExecution_Async call.
    /// </summary>
    public class TestTask
    {
        /// <summary>
        /// Stays null until first read through the property.
        /// </summary>
        private List<TestResult> _testResults;

        /// <summary>
        /// Gets test results for the corresponding test execution task.
        /// </summary>
        public IList<TestResult> TestResults
        {
            get
            {
                // The same list instance is returned on every read, so anything added through the
                // property is kept.
                _testResults = _testResults ?? new List<TestResult>();
                return _testResults;
            }
        }

        /// <summary>
        /// Gets or sets the status of the test task. 
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the count of tests completed.
        /// </summary>
        public int? CompletedTests { get; set; }
    }

    /// <summary>
    /// Class that represents the result of a test execution on a specific target.
    /// </summary>
    public class TestResult
    {
        /// <summary>
        /// Stays null until first read through the property.
        /// </summary>
        private List<TestComponent> _testComponents;

        /// <summary>
        /// Gets or sets the targets for test completed.
        /// </summary>
        public object TargetObject { get; set; }

        /// <summary>
        /// Gets or sets the test execution status.
        /// </summary>
        public string TestComponentStatus { get; set; }

        /// <summary>
        /// Gets test component results.
        /// </summary>
        public IList<TestComponent> TestComponents
        {
            get
            {
                // The property never returns null, which lets the report code enumerate components
                // without checking for a missing list.
                _testComponents = _testComponents ?? new List<TestComponent>();
                return _testComponents;
            }
        }

        /// <summary>
        /// Gets or sets the test execution start time.
        /// </summary>
        public string TestStartTime { get; set; }

        /// <summary>
        /// Gets or sets the test execution end time.
        /// </summary>
        public string TestEndTime { get; set; }

        /// <summary>
        /// Gets or sets the ID of test which was called.
        /// </summary>
        public string TestId { get; set; }

        /// <summary>
        /// Gets or sets the scope of the test. 
        /// </summary>
        public string TestScope { get; set; }

        /// <summary>
        /// Gets or sets the name of target service to which the test was run.
        /// </summary>
        public string TestServiceTarget { get; set; }

        /// <summary>
        /// Gets or sets the result of the test.
        /// </summary>
        public TestResultStatus ResultStatus { get; set; }

        /// <summary>
        /// Creates an empty test result.
        /// We have no plans to implement business logic of TestResults XML document, it's too fragile
        /// </summary>
        /// <param name="rawResults">The raw string containing the xml representation of the test result</param>
        /// <param name="testResult">An instance of <see cref="TestResult"/></param>
        /// <returns>Always true.</returns>
        public static bool TryParse(string rawResults, out TestResult testResult)
        {
            // The raw text is not read: every call yields a new result with all members at their
            // defaults.
            testResult = new TestResult();

            // Callers can't use the return value to detect bad input, since parsing never fails.
            return true;
        }
    }
}
