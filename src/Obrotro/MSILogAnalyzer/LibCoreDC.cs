using System.Xml.Serialization;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace Obrotro.MSILogAnalyzer
{
    /// <summary>
    /// Serialized through DataContract, so only members marked DataMember are written, under their
    /// short names such as "sid" or "mErr". Renaming a C# property is harmless, but changing a Name
    /// changes the JSON keys any reader of this payload expects. Times and versions are kept as
    /// strings, so the format they are written in is set by whoever fills them, not by this type.
    /// Codes that can exceed the int range are held as long.
    /// </summary>
    [DataContract]
    public class LibCoreDC
    {
        /// <summary>
        /// Id for the instance of the running core.
        /// </summary>
        [DataMember(Name = "sid")]
        public string SessionId { get; set; }

        /// <summary>
        /// Timestamp to capture the time when the process is started;
        /// </summary>
        [DataMember(Name = "uts")]
        public string TimeStart { get; set; }

        /// <summary>
        /// Timestamp to capture the time when the process is ended;
        /// </summary>
        [DataMember(Name = "ute")]
        public string TimeEnd { get; set; }

        /// <summary>
        /// Internal version of the library and or tool which has instantiated this.
        /// Should be in the form of {major}.{minor}.{month}.{day}
        /// </summary>
        [DataMember(Name = "ver")]
        public string ToolVersion { get; set; }

        /// <summary>
        /// Request trigger source, ie. AutoPilot, SelfHelp, etc...
        /// </summary>
        [DataMember(Name = "src")]
        public long TriggerSrc { get; set; }

        /// <summary>
        /// Unique Machine Id
        /// </summary>
        [DataMember(Name = "mid")]
        public string MachineId { get; set; }

        /// <summary>
        /// Computer System Uid hash. This is a platform dependent artifact which identifies devices. Please be wary that this will not apply universally.
        /// For windows based platforms, this is the Hardware this device was installed which remains constant until the hard drive is changed.
        /// </summary>
        [DataMember(Name = "comsysUid")]
        public string ComputerSystemUid { get; set; }

        /// <summary>
        /// Crypto Machine Uid hash. This is a platform dependent artifact which identifies devices. Please be wary that this will not apply universally.
        /// </summary>
        [DataMember(Name = "cryptoUid")]
        public string CryptoMachineUid { get; set; }

        /// <summary>
        /// OS version.
        /// </summary>
        [DataMember(Name = "over")]
        public string OSVersion { get; set; }

        /// <summary>
        /// OS bitness.
        /// </summary>
        [DataMember(Name = "obit")]
        public int OSBitness { get; set; }

        /// <summary>
        /// The product language as specified in the system.
        /// </summary>
        [DataMember(Name = "mplg")]
        public int MsiProductLanguage { get; set; }

        /// <summary>
        /// The language of the msi log.
        /// </summary>
        [DataMember(Name = "mllg")]
        public int MsiLogLanguage { get; set; }

        /// <summary>
        /// The time when msi logging starts.
        /// </summary>
        [DataMember(Name = "mmts")]
        public string MsiStartTime { get; set; }

        /// <summary>
        /// The time when msi logging ends.
        /// </summary>
        [DataMember(Name = "mmte")]
        public string MsiEndTime { get; set; }

        /// <summary>
        /// The logged component name.
        /// </summary>
        [DataMember(Name = "mnam")]
        public string MsiName { get; set; }

        /// <summary>
        /// The logged product name.
        /// </summary>
        [DataMember(Name = "pnam")]
        public string MsiProductName { get; set; }

        /// <summary>
        /// The logged component version.
        /// </summary>
        [DataMember(Name = "mver")]
        public string MsiVersion { get; set; }

        /// <summary>
        /// The return code value of executed msi.
        /// </summary>
        [DataMember(Name = "mRet")]
        public int MsiMainEngineReturnCode { get; set; }

        /// <summary>
        /// Installation type. install/modify/uninstall/repair/unknown.
        /// </summary>
        [DataMember(Name = "mtyp")]
        public int InstallationType { get; set; }

        /// <summary>
        /// The error code of msi item which failed.
        /// </summary>
        [DataMember(Name = "mErr")]
        public long MsiErrorCode { get; set; }

        /// <summary>
        /// The name of action during which a product failed to install.
        /// </summary>
        [DataMember(Name = "mAct")]
        public string MsiFailingAction { get; set; }

        /// <summary>
        /// The log of line of the line representing the failing operation.
        /// </summary>
        [DataMember(Name = "mOpr")]
        public string MsiFailingOperation { get; set; }

        /// <summary>
        /// The action states the category, such as executable file, ini file, services control or other value.
        /// </summary>
        [DataMember(Name = "mCat")]
        public long MsiActionObjectCategory { get; set; }

        /// <summary>
        /// The action states an object. The value of the object depends on the action being logged.
        /// </summary>
        [DataMember(Name = "mobj")]
        public string MsiActionObject { get; set; }

        /// <summary>
        /// The action states additional information.
        /// </summary>
        [DataMember(Name = "minf")]
        public string MsiActionInfo { get; set; }

        /// <summary>
        /// The count of parameters to pass to the custom action DLL.
        /// </summary>
        [DataMember(Name = "mapr")]
        public long MsiActionParam { get; set; }

        /// <summary>
        /// The solution from the string table to describe the error code.
        /// </summary>
        [DataMember(Name = "rsol")]
        public string Resolution { get; set; }
    }



    /// <summary>
    /// The Component Overview is a simple aggregation of the JSON serializable objects pertaining to the component.
    /// This is the where the json definition is to be defined.
    /// The instance of this class should be immediately serializable via json.
    /// </summary>
    [DataContract]
    public class DataBundle : LibCoreDC
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public DataBundle()
        {       

        }

    }
}    
