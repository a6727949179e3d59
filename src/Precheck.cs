/*
 * Plain data holders for precheck output. PrecheckResult holds one check's criterion, actual
 * value, status and advice as text, and PrecheckOverallResult groups a list of them with an
 * overall result and a local end time kept as a string.
 */
using System.Collections.Generic;
using Obrotro.MetaInstaller.Exceptions;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.MetaInstaller
{
    public class PrecheckResult
    {
        public string Criteria
        {
            get;
            set;
        }

        public string Actual
        {
            get;
            set;
        }

        public string Status
        {
            get;
            set;
        }

        public string FixSuggestion
        {
            get;
            set;
        }
    }

    public class PrecheckOverallResult
    {
        public string PrecheckLocalEndTime
        {
            get;
            set;
        }

        public string OverallResult
        {
            get;
            set;
        }

        public List<PrecheckResult> PrecheckDetails
        {
            get;
            set;
        }
    }
}
