using System;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// To be kept in sync with c++ wmgrouprunner.h
    /// </summary>
    public enum GroupAction
    {
        /// <summary>
        /// The order and values of these members are kept in sync with the C++ header
        /// wmgrouprunner.h. Members are implicitly numbered 0 to 4 in declaration order, so
        /// inserting or reordering one changes the integer that crosses to native code.
        /// </summary>
        CheckingSystem,
        Initializing,
        Installing,
        Configuring,
        Removing
    }

    /// <summary>
    /// Based on  MSDN System Error Codes (1300-1699)
    /// 
    /// This is because ALL MSIErrorCodes are of type UINT so can not use the equivalent
    /// value directly. Instead use try-cast "ErrorCode.InstallFailure as ErrorCode?"
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Values are the Win32 and Windows Installer numbers themselves, so an int or uint result
        /// code maps onto a member by casting. Zero is success, and a code with no member here
        /// still casts but matches no named value.
        /// </summary>
        Success = 0,

        /// <summary>
        /// The handle passed to the call was not valid.
        /// </summary>
        InvalidHandle = 6,

        /// <summary>
        /// The system is out of memory.
        /// </summary>
        NotEnoughMemory = 8,

        /// <summary>
        /// The data is invalid.
        /// </summary>
        InvalidData = 13,

        /// <summary>
        /// Usually caused by a missing or incorrect parameter.
        /// </summary>
        InvalidParameter = 87,

        /// <summary>
        /// There is no function for this task.
        /// </summary>
        CallNotImplemented = 120,

        /// <summary>
        /// The buffer passed in is too small for the data, and the caller has to retry with a
        /// larger one.
        /// </summary>
        InsufficientBuffer = 122,

        /// <summary>
        /// A file that is needed by the installation already exists.
        /// </summary>
        AlreadyExists = 183,

        /// <summary>
        /// The amount of data had been returned in buffer, while more data remains to be retrieved (call again to get it).
        /// </summary>
        MoreData = 234,

        /// <summary>
        /// There is nothing more to enumerate from the object.
        /// </summary>
        NoMoreItems = 259,

        /// <summary>
        /// An attempt was made to change an option after initialization.
        /// </summary>
        AlreadyInitialized = 1247,

        /// <summary>
        /// Software restriction policy has blocked this installation.
        /// </summary>
        AppHelpBlock = 1259,


        /// <summary>
        /// The Windows Installer service encountered an internal error trying to start. If the service does not start, there are two things you can do.
        /// 
        /// - Turn off User Account Control (if using Windows Vista).
        /// - Restart the service: 1) Open Control Panel, and then click Administrative Tools. 2) Double-click Services. 3) Right-click Windows Installer, and then click Properties. 4) From the Startup Type list, click Manual. 5) Click OK and quit the Windows Services administration window.
        /// 
        /// </summary>
        InstallServiceFailure = 1601, // ERROR_INSTALL_SERVICE_FAILURE

        /// <summary>
        /// The user canceled the installation.
        /// </summary>
        InstallUserExit = 1602, // ERROR_INSTALL_USEREXIT

        /// <summary>
        /// A fatal error occurred during installation.
        /// </summary>
        InstallFailure = 1603, // ERROR_INSTALL_FAILURE

        /// <summary>
        /// Installation suspended, incomplete.
        /// </summary>
        InstallSuspend = 1604, // ERROR_INSTALL_SUSPEND

        /// <summary>
        /// This action is only valid for products that are currently installed. 
        /// </summary>
        UnknownProduct = 1605, // ERROR_UNKNOWN_PRODUCT

        /// <summary>
        /// This feature identifier is not registered for this product. 
        /// </summary>
        UnknownFeature = 1606, // ERROR_UNKNOWN_FEATURE

        /// <summary>
        /// This component identifier is not registered. 
        /// </summary>
        UnknownComponent = 1607, // ERROR_UNKNOWN_COMPONENT

        /// <summary>
        /// This property is not registered. 
        /// </summary>
        UnknownProperty = 1608, // ERROR_UNKNOWN_PROPERTY

        /// <summary>
        /// This action is invalid for this product. 
        /// </summary>
        InvalidHandleState = 1609, // ERROR_INVALID_HANDLE_STATE

        /// <summary>
        /// The configuration data for this product is corrupt. Contact your support personnel. 
        /// </summary>
        BadConfiguration = 1610, // ERROR_BAD_CONFIGURATION

        /// <summary>
        /// The component qualifier not present. 
        /// </summary>
        IndexAbsent = 1611, // ERROR_INDEX_ABSENT

        /// <summary>
        /// The installation source for this product is not available.
        /// 
        /// 
        /// If you will use a network image for the installation, then make sure the network image is correct and that you can access it.
        /// 
        /// If you try to install from a CD-ROM or floppy disk image, then make sure the image is correct and that the CD-ROM or floppy disk is clean.
        /// 
        /// Follow the instructions associated with the program to correct the problem.
        /// </summary>
        InstallSourceAbsent = 1612, // ERROR_INSTALL_SOURCE_ABSENT
    
        /// <summary>
        /// The package needs a newer Windows Installer service than the one on the machine.
        /// </summary>
        InstallPackageVersion = 1613, // ERROR_INSTALL_PACKAGE_VERSION

        /// <summary>
        /// The product is uninstalled.
        /// </summary>
        ProductUninstalled = 1614, // ERROR_PRODUCT_UNINSTALLED

        /// <summary>
        /// The database query syntax is invalid. Check the command line for invalid MSI syntax. 
        /// </summary>
        BadQuerySyntax = 1615, // ERROR_BAD_QUERY_SYNTAX

        /// <summary>
        /// The record field does not exist. 
        /// </summary>
        InvalidField = 1616, // ERROR_INVALID_FIELD

        /// <summary>
        /// Another installation is already in progress. Complete that installation before proceeding with this install. 
        /// </summary>
        InstallAlreadyRunning = 1618, // 1618 ERROR_INSTALL_ALREADY_RUNNING

        /// <summary>
        /// This installation package could not be opened. Verify that the package exists and that you can access it, or contact the application vendor to verify that this is a valid Windows Installer package.
        /// </summary>
        InstallPackageOpenFailed = 1619, // 1619; ERROR_INSTALL_PACKAGE_OPEN_FAILED

        /// <summary>
        /// This installation package could not be opened. Contact the application vendor to verify that this is a valid Windows Installer package. 
        /// </summary>
        InstallPackageInvalid = 1620, // 1620; ERROR_INSTALL_PACKAGE_INVALID

        /// <summary>
        /// There was an error starting the Windows Installer service user interface. Contact your support personnel. 
        /// </summary>
        InstallUIFailure = 1621, // 1621; ERROR_INSTALL_UI_FAILURE
    
        /// <summary>
        /// Error opening installation log file.
        /// 
        /// 
        /// Verify that the specified log file location exists and that you can write to it. 
        /// </summary>
        InstallLogFailure = 1622, // 1622; ERROR_INSTALL_LOG_FAILURE

        /// <summary>
        /// The language of this installation package is not supported by your system. 
        /// </summary>
        InstallLanguageUnsupported = 1623, // 1623; ERROR_INSTALL_LANGUAGE_UNSUPPORTED

        /// <summary>
        /// There was an error applying transforms. Verify that the specified transform paths are valid. 
        /// </summary>
        InstallTransformFailure = 1624, // 1624; ERROR_INSTALL_TRANSFORM_FAILURE

        /// <summary>
        /// This installation is forbidden by system policy. Contact your system administrator. 
        /// </summary>
        InstallPackageRejected = 1625, // 1625; ERROR_INSTALL_PACKAGE_REJECTED
        /// <summary>
        /// Function could not be executed.
        /// </summary>
        FunctionNotCalled = 1626, // 1626; ERROR_FUNCTION_NOT_CALLED

        /// <summary>
        /// Function failed during execution.
        /// </summary>
        FunctionFailed = 1627, // 1627; ERROR_FUNCTION_FAILED

        /// <summary>
        /// Invalid or unknown table specified.
        /// </summary>
        InvalidTable = 1628, // 1628; ERROR_INVALID_TABLE

        /// <summary>
        /// Data supplied is of wrong type.
        /// </summary>
        DataTypeMismatch = 1629, // 1629; ERROR_DATATYPE_MISMATCH

        /// <summary>
        /// Data of this type is not supported.
        /// </summary>
        UnsupportedType = 1630, // 1630; ERROR_UNSUPPORTED_TYPE

        /// <summary>
        /// The Windows Installer Service could not be accessed. This can occur if you are running Windows in safe mode, or if the Windows Installer is not correctly installed. Contact your support personnel for assistance.
        /// </summary>
        CreateFailed = 1631, // 1631; ERROR_CREATE_FAILED

        /// <summary>
        /// The Temp folder is either full or inaccessible. Verify that the Temp folder exists and that you can write to it.
        /// </summary>
        InstallTempUnwritable = 1632, // 1632; ERROR_INSTALL_TEMP_UNWRITABLE

        /// <summary>
        /// This installation package is not supported by this processor type. Contact your product vendor.
        /// </summary>
        InstallPlatformUnsupported = 1633, // 1633; ERROR_INSTALL_PLATFORM_UNSUPPORTED
      
        /// <summary>
        /// Component not used on this machine
        /// </summary>
        InstallNotUsed = 1634, // 1634; ERROR_INSTALL_NOTUSED

        /// <summary>
        /// This patch package could not be opened. Verify that the patch package exists and that you can access it, or contact the application vendor to verify that this is a valid Windows Installer patch package.
        /// </summary>
        PatchPackageOpenFailed = 1635, // 1635; ERROR_PATCH_PACKAGE_OPEN_FAILED

        /// <summary>
        /// This patch package could not be opened. Contact the application vendor to verify that this is a valid Windows Installer patch package.
        /// </summary>
        PatchPackageInvalid = 1636, // 1636; ERROR_PATCH_PACKAGE_INVALID

        /// <summary>
        /// This patch package cannot be processed by the Windows Installer service.  You must install a Windows Service Pack that contains a newer version of the Windows Installer service.
        /// </summary>
        PatchPackageUnsupported = 1637, // 1637; ERROR_PATCH_PACKAGE_UNSUPPORTED

        /// <summary>
        /// Another version of this product is already installed, so this install cannot go ahead.
        /// </summary>
        ProductVersion = 1638, // 1638; ERROR_PRODUCT_VERSION

        /// <summary>
        /// The command line given to the installer has an invalid argument.
        /// </summary>
        InvalidCommandLine = 1639, // 1639; ERROR_INVALID_COMMAND_LINE

        /// <summary>
        /// The install may be run only from a local session, not a remote one.
        /// </summary>
        InstallRemoteDisallowed = 1640, // 1640; ERROR_INSTALL_REMOTE_DISALLOWED

        /// <summary>
        /// This counts as success even though its value is not zero, so checking only for Success
        /// misreads it. The install worked and a restart has already been started.
        /// </summary>
        SuccessRebootInitiated = 1641, // 1641; ERROR_SUCCESS_REBOOT_INITIATED

        /// <summary>
        /// The patch found no product that it can be applied to.
        /// </summary>
        PatchTargetNotFound = 1642, // 1642; ERROR_PATCH_TARGET_NOT_FOUND
      
        /// <summary>
        /// The patch package was rejected by the software restriction policy on this machine.  For more information, contact your network administrator
        /// </summary>
        PatchPackageRejected = 1643, // 1643; ERROR_PATCH_PACKAGE_REJECTED

        /// <summary>
        /// The transform was turned down by the restriction policy on this machine.
        /// </summary>
        InstallTransformRejected = 1644, // 1644; ERROR_INSTALL_TRANSFORM_REJECTED
        /// <summary>
        /// The remote install is not allowed.
        /// </summary>
        InstallRemoteProhibited = 1645, // 1645; ERROR_INSTALL_REMOTE_PROHIBITED
        /// <summary>
        /// The patch cannot be removed from the product.
        /// </summary>
        PatchRemovalUnsupported = 1646, // 1646; ERROR_PATCH_REMOVAL_UNSUPPORTED
        /// <summary>
        /// The patch is not applied to this product.
        /// </summary>
        UnknownPatch = 1647, // 1647; ERROR_UNKNOWN_PATCH
        /// <summary>
        /// No valid sequence could be found for this set of patches.
        /// </summary>
        PatchNoSequence = 1648, // 1648; ERROR_PATCH_NO_SEQUENCE
        /// <summary>
        /// Policy does not allow the patch to be removed.
        /// </summary>
        PatchRemovalDisallowed = 1649, // 1649; ERROR_PATCH_REMOVAL_DISALLOWED
        /// <summary>
        /// The XML patch data is invalid.
        /// </summary>
        InvalidPatchXml = 1650, // 1650; ERROR_INVALID_PATCH_XML

        /// <summary>
        /// The patch targets an advertised managed product that is not installed per machine.
        /// </summary>
        PatchManagedAdvertisedProduct = 1651, // 1651; ERROR_PATCH_MANAGED_ADVERTISED_PRODUCT

        /// <summary>
        /// The Windows Installer service cannot be reached in safe mode.
        /// </summary>
        InstallServiceSafeBoot = 1652, // 1652; ERROR_INSTALL_SERVICE_SAFEBOOT

        /// <summary>
        /// A fast exception stopped the install and rollback is disabled.
        /// </summary>
        RollbackDisabled = 1653, // 1653; ERROR_ROLLBACK_DISABLED - the app does not support rollback
      
        /// <summary>
        /// The install was rejected by the application.
        /// </summary>
        InstallRejected = 1654, // 1654; ERROR_INSTALL_REJECTED


        /// <summary>
        /// The installation was successful, but the computer must be restarted for the installation to be complete.
        /// </summary>
        SuccessRebootRequired = 3010, // 3010; ERROR_SUCCESS_REBOOT_REQUIRED
    }

    /// <summary>
    /// The result of a run. The process exit code is the numeric value, so the numbers are part
    /// of the external contract.
    /// </summary>
    public enum InstallResult
    {
        Success = 0,
        Failed = 1,
        PartialSuccess = 2,
        PartialSuccessAndRebootNeeded = 3,
        FailureAndRebootNeeded = 4,
        UserCanceled = 5,
        BadCommandLineArgument = 6,
        FailedMedia = 7,
        SuccessRebootNeeded = 8,
        FailedPrecheck = 9,
        InvalidPlatform = 10,
        FailedLicense = 11,
        LicenseServerIncompatible = 12,
        Aborted = 13,
        AbortedPendingRebootCheck = 14,
        NewerVersionFound = 15,
        FileLockReboot = 16,
        Reboot = 17,
        UnsupportedComponent = 18
    }

    public enum InstallMode
    {
        Normal,
        Install,
        Reconfigure,
        Remove,
        Uninstall,
        AddComponents,
        Passive,
        Help
    }

    public enum InstallUIMode
    {
        Normal,
        Full,
        Interactive,
        Quiet
    }

    public enum InstallState
    {
        NotInstalled,
        Installed,
        OldVersionInstalled,
        PartiallyInstalled
    }

    public enum MediaType
    {
        Unknown,
        Full,
        Upgrade
    }

    public enum MsiTargetType
    {
        None,
        Msi32Bit,
        Msi64Bit
    }

    /// <summary>
    /// Windows releases in release order: the code compares them with &lt; and &gt;=.
    /// </summary>
    public enum OS
    {
        Unknown,
        Windows2000,
        Windows2000Server,
        WindowsXP,
        WindowsServer2003,
        WindowsServer2003R2,
        WindowsVista,
        WindowsServer2008,
        Windows7,
        WindowsServer2008R2,
        Windows8,
        WindowsServer2012,
        WindowsServer2012R2,
        Windows10,
        Windows10MS,
        WindowsServer2016,
        WindowsServer2019,
        WindowsServer2022,
        Windows11,
        Windows11MS
    }

    public enum OSInstallation
    {
        Undefined,
        Client,
        Server,
        ServerCore,
        NanoServer
    }

    /// <summary>
    /// Reboot levels, compared by value: NoReboot is the lowest.
    /// </summary>
    public enum RebootLevel
    {
        NoReboot = 0,
        LazyReboot = 1,
        ImmediateRebootBeforeConfigure = 2,
        ImmediateReboot = 3
    }

    public enum SiteUpgradeStatus
    {
        NotUpgraded,
        Upgraded,
        PermissionDenied,
        ServiceNotRunning,
        ServiceInstanceIssue
    }

    public enum TestResultStatus
    {
        NotRun,
        Pending,
        Successful,
        Warnings,
        Failed
    }

    public enum VdaEnvironment
    {
        Standard,
        Desktop,
        MasterImageMcs,
        MasterImagePvs,
        WebSocket
    }

    public enum LicenseServerTelemetryData
    {
        NoSelection,
        None,
        Unidentified,
        Diagnostic
    }

    public enum VMType
    {
        Any,
        HyperV,
        VMWare
    }

    public enum ParseAction
    {
        Trim
    }

    public delegate bool IsCanceledCallback();

    /// <summary>
    /// Handles a command-line argument that the ArgumentParser itself does not know.
    /// </summary>
    public delegate void CustomArgumentParser(string arg);
}
