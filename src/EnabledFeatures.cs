namespace Obrotro.MetaInstaller
{
    using System.CodeDom.Compiler;

    [GeneratedCode("FeatureTableGenerator", "1.0.0.0")]
    public static class EnabledFeatures
    {
        public static bool ActBackupRestoreUi
        {
            get
            {
                return _toggle.ActBackupRestoreUi;
            }
        }

        public static bool ActScheduledBackups
        {
            get
            {
                return _toggle.ActScheduledBackups;
            }
        }

        public static bool AdvancedWorkspaceResiliency
        {
            get
            {
                return _toggle.AdvancedWorkspaceResiliency;
            }
        }

        public static bool AdvancedWorkspaceResiliencyVda
        {
            get
            {
                return _toggle.AdvancedWorkspaceResiliencyVda;
            }
        }

        public static bool AdvancedWorkspaceResiliencyVersion2
        {
            get
            {
                return _toggle.AdvancedWorkspaceResiliencyVersion2;
            }
        }

        public static bool AgentManagedAadJoinAndDeviceEnroll
        {
            get
            {
                return _toggle.AgentManagedAadJoinAndDeviceEnroll;
            }
        }

        public static bool AnyScope
        {
            get
            {
                return _toggle.AnyScope;
            }
        }

        public static bool AppCentricTroubleshooting
        {
            get
            {
                return _toggle.AppCentricTroubleshooting;
            }
        }

        public static bool ApplicationDashboard
        {
            get
            {
                return _toggle.ApplicationDashboard;
            }
        }

        public static bool ApplicationGroups
        {
            get
            {
                return _toggle.ApplicationGroups;
            }
        }

        public static bool ApplicationLaunchFailureTracking
        {
            get
            {
                return _toggle.ApplicationLaunchFailureTracking;
            }
        }

        public static bool ApplicationMonitorData
        {
            get
            {
                return _toggle.ApplicationMonitorData;
            }
        }

        public static bool ApplicationProbing
        {
            get
            {
                return _toggle.ApplicationProbing;
            }
        }

        public static bool appopdataingestion
        {
            get
            {
                return _toggle.appopdataingestion;
            }
        }

        public static bool AppProtection
        {
            get
            {
                return _toggle.AppProtection;
            }
        }

        public static bool AppUsagePrediction
        {
            get
            {
                return _toggle.AppUsagePrediction;
            }
        }

        public static bool AppVSingleAdminHttpStreaming
        {
            get
            {
                return _toggle.AppVSingleAdminHttpStreaming;
            }
        }

        public static bool AppZoneData
        {
            get
            {
                return _toggle.AppZoneData;
            }
        }

        public static bool AsbUsingManagedIdentity
        {
            get
            {
                return _toggle.AsbUsingManagedIdentity;
            }
        }

        public static bool AsbUsingManagedIdentityBroker
        {
            get
            {
                return _toggle.AsbUsingManagedIdentityBroker;
            }
        }

        public static bool AutomatedApplicationPackageDiscovery
        {
            get
            {
                return _toggle.AutomatedApplicationPackageDiscovery;
            }
        }

        public static bool AutoReconnectBreakdown
        {
            get
            {
                return _toggle.AutoReconnectBreakdown;
            }
        }

        public static bool AutoscaleDesktopGroupUsageMetrics
        {
            get
            {
                return _toggle.AutoscaleDesktopGroupUsageMetrics;
            }
        }

        public static bool AutoscaleLogOffReminder
        {
            get
            {
                return _toggle.AutoscaleLogOffReminder;
            }
        }

        public static bool AutoscaleMinIdleUntaggedPercent
        {
            get
            {
                return _toggle.AutoscaleMinIdleUntaggedPercent;
            }
        }

        public static bool AutoscaleParallelPowerActionQueuing
        {
            get
            {
                return _toggle.AutoscaleParallelPowerActionQueuing;
            }
        }

        public static bool AutoTagRules
        {
            get
            {
                return _toggle.AutoTagRules;
            }
        }

        public static bool AWSCustomPropertiesValidation
        {
            get
            {
                return _toggle.AWSCustomPropertiesValidation;
            }
        }

        public static bool AWSInstanceHibernation
        {
            get
            {
                return _toggle.AWSInstanceHibernation;
            }
        }

        public static bool AwsMultiQueueRateLimiter
        {
            get
            {
                return _toggle.AwsMultiQueueRateLimiter;
            }
        }

        public static bool AWSOnDemandProvisioning
        {
            get
            {
                return _toggle.AWSOnDemandProvisioning;
            }
        }

        public static bool AWSPluginCloudDDC
        {
            get
            {
                return _toggle.AWSPluginCloudDDC;
            }
        }

        public static bool AwsPluginEnabled
        {
            get
            {
                return _toggle.AwsPluginEnabled;
            }
        }

        public static bool AwsPluginMCSPowerManaged
        {
            get
            {
                return _toggle.AwsPluginMCSPowerManaged;
            }
        }

        public static bool AwsRetryOnInvalidParameterValueEnabled
        {
            get
            {
                return _toggle.AwsRetryOnInvalidParameterValueEnabled;
            }
        }

        public static bool AwsWorkspaceCloudPluginEnabled
        {
            get
            {
                return _toggle.AwsWorkspaceCloudPluginEnabled;
            }
        }

        public static bool AzureADJoinedMode
        {
            get
            {
                return _toggle.AzureADJoinedMode;
            }
        }

        public static bool AzureADLogonVda
        {
            get
            {
                return _toggle.AzureADLogonVda;
            }
        }

        public static bool AzureADSecurityGroupSupport
        {
            get
            {
                return _toggle.AzureADSecurityGroupSupport;
            }
        }

        public static bool AzureCustomPropertiesValidation
        {
            get
            {
                return _toggle.AzureCustomPropertiesValidation;
            }
        }

        public static bool AzureDeployDiskFromMachineProfile
        {
            get
            {
                return _toggle.AzureDeployDiskFromMachineProfile;
            }
        }

        public static bool AzureDeployNICFromMachineProfile
        {
            get
            {
                return _toggle.AzureDeployNICFromMachineProfile;
            }
        }

        public static bool AzureEnableHibernatedVMPropertyUpdate
        {
            get
            {
                return _toggle.AzureEnableHibernatedVMPropertyUpdate;
            }
        }

        public static bool AzureEnableHibernation
        {
            get
            {
                return _toggle.AzureEnableHibernation;
            }
        }

        public static bool AzureEnableIntuneAutoEnrollment
        {
            get
            {
                return _toggle.AzureEnableIntuneAutoEnrollment;
            }
        }

        public static bool AzureGermany
        {
            get
            {
                return _toggle.AzureGermany;
            }
        }

        public static bool AzureOptimizedDiskUpload
        {
            get
            {
                return _toggle.AzureOptimizedDiskUpload;
            }
        }

        public static bool AzureResourceGraphDisabled
        {
            get
            {
                return _toggle.AzureResourceGraphDisabled;
            }
        }

        public static bool AzureRMPlugin
        {
            get
            {
                return _toggle.AzureRMPlugin;
            }
        }

        public static bool AzureRmPluginEnabled
        {
            get
            {
                return _toggle.AzureRmPluginEnabled;
            }
        }

        public static bool AzureRmPluginMafBasedSingleAppDomain
        {
            get
            {
                return _toggle.AzureRmPluginMafBasedSingleAppDomain;
            }
        }

        public static bool AzureRmPluginOnly
        {
            get
            {
                return _toggle.AzureRmPluginOnly;
            }
        }

        public static bool AzureSharedSubscriptionImageGallery
        {
            get
            {
                return _toggle.AzureSharedSubscriptionImageGallery;
            }
        }

        public static bool AzureSharedTenantImageGallery
        {
            get
            {
                return _toggle.AzureSharedTenantImageGallery;
            }
        }

        public static bool AzureSubStreamDiskUpload
        {
            get
            {
                return _toggle.AzureSubStreamDiskUpload;
            }
        }

        public static bool AzureSupportsBackupVmConfiguration
        {
            get
            {
                return _toggle.AzureSupportsBackupVmConfiguration;
            }
        }

        public static bool AzureSupportsDataDisk
        {
            get
            {
                return _toggle.AzureSupportsDataDisk;
            }
        }

        public static bool AzureUseAzureResourceManagerSdk
        {
            get
            {
                return _toggle.AzureUseAzureResourceManagerSdk;
            }
        }

        public static bool AzureUseExtendedMachineProfileParameters
        {
            get
            {
                return _toggle.AzureUseExtendedMachineProfileParameters;
            }
        }

        public static bool BlockCredentialForwarding
        {
            get
            {
                return _toggle.BlockCredentialForwarding;
            }
        }

        public static bool BrokerKeepListeningOnDBFailure
        {
            get
            {
                return _toggle.BrokerKeepListeningOnDBFailure;
            }
        }

        public static bool BulkCcMachineApisAreEnabled
        {
            get
            {
                return _toggle.BulkCcMachineApisAreEnabled;
            }
        }

        public static bool BulkCcUserApisAreEnabled
        {
            get
            {
                return _toggle.BulkCcUserApisAreEnabled;
            }
        }

        public static bool CasEventsDirectToSplunk
        {
            get
            {
                return _toggle.CasEventsDirectToSplunk;
            }
        }

        public static bool CatalogShowImageUpdateStatus
        {
            get
            {
                return _toggle.CatalogShowImageUpdateStatus;
            }
        }

        public static bool CbpProxyWebSocketRebalancingConnector
        {
            get
            {
                return _toggle.CbpProxyWebSocketRebalancingConnector;
            }
        }

        public static bool CbpProxyWebSocketRebalancingVda
        {
            get
            {
                return _toggle.CbpProxyWebSocketRebalancingVda;
            }
        }

        public static bool CcsRestEndpoint
        {
            get
            {
                return _toggle.CcsRestEndpoint;
            }
        }

        public static bool CheckSiteStateBeforeUpgradePoi
        {
            get
            {
                return _toggle.CheckSiteStateBeforeUpgradePoi;
            }
        }

        public static bool ObrotroAnalyticsClipboardDataCollection
        {
            get
            {
                return _toggle.ObrotroAnalyticsClipboardDataCollection;
            }
        }

        public static bool ObrotroManagedObjects
        {
            get
            {
                return _toggle.ObrotroManagedObjects;
            }
        }

        public static bool CLICSUseRestApi
        {
            get
            {
                return _toggle.CLICSUseRestApi;
            }
        }

        public static bool CloudFeatureOverride
        {
            get
            {
                return _toggle.CloudFeatureOverride;
            }
        }

        public static bool CloudHostedMachines
        {
            get
            {
                return _toggle.CloudHostedMachines;
            }
        }

        public static bool CloudProvisioningOptimizations
        {
            get
            {
                return _toggle.CloudProvisioningOptimizations;
            }
        }

        public static bool CloudVdaRegistration
        {
            get
            {
                return _toggle.CloudVdaRegistration;
            }
        }

        public static bool CloudXmlAutoImport
        {
            get
            {
                return _toggle.CloudXmlAutoImport;
            }
        }

        public static bool CombinedProvisioningAndPowerManagement
        {
            get
            {
                return _toggle.CombinedProvisioningAndPowerManagement;
            }
        }

        public static bool ConfigLoggingDBPurge
        {
            get
            {
                return _toggle.ConfigLoggingDBPurge;
            }
        }

        public static bool ConfigSyncFailure
        {
            get
            {
                return _toggle.ConfigSyncFailure;
            }
        }

        public static bool ConfigurationLogging
        {
            get
            {
                return _toggle.ConfigurationLogging;
            }
        }

        public static bool ConfigurationLoggingCloud
        {
            get
            {
                return _toggle.ConfigurationLoggingCloud;
            }
        }

        public static bool ConnectorLhcPowerManagement
        {
            get
            {
                return _toggle.ConnectorLhcPowerManagement;
            }
        }

        public static bool ConnectorLhcPowerManagementRebootSchedule
        {
            get
            {
                return _toggle.ConnectorLhcPowerManagementRebootSchedule;
            }
        }

        public static bool ConnectorStateReport
        {
            get
            {
                return _toggle.ConnectorStateReport;
            }
        }

        public static bool CPSpecificAdminRoleConfig
        {
            get
            {
                return _toggle.CPSpecificAdminRoleConfig;
            }
        }

        public static bool CtxUviDisabled
        {
            get
            {
                return _toggle.CtxUviDisabled;
            }
        }

        public static bool CustomReporting
        {
            get
            {
                return _toggle.CustomReporting;
            }
        }

        public static bool CustomRole
        {
            get
            {
                return _toggle.CustomRole;
            }
        }

        public static bool CVADCSPSupport
        {
            get
            {
                return _toggle.CVADCSPSupport;
            }
        }

        public static bool DAExclusiveAccess
        {
            get
            {
                return _toggle.DAExclusiveAccess;
            }
        }

        public static bool DatabaseOutageStopsBackgroundWork
        {
            get
            {
                return _toggle.DatabaseOutageStopsBackgroundWork;
            }
        }

        public static bool DatabaseSuspendResume
        {
            get
            {
                return _toggle.DatabaseSuspendResume;
            }
        }

        public static bool DDCAclCheck
        {
            get
            {
                return _toggle.DDCAclCheck;
            }
        }

        public static bool DefaultReuseMachinesWithoutShutdownInOutage
        {
            get
            {
                return _toggle.DefaultReuseMachinesWithoutShutdownInOutage;
            }
        }

        public static bool DelayedPowerOnLaunch
        {
            get
            {
                return _toggle.DelayedPowerOnLaunch;
            }
        }

        public static bool DelegatedAdminProviderCaching
        {
            get
            {
                return _toggle.DelegatedAdminProviderCaching;
            }
        }

        public static bool DelegatedAdminViaRest
        {
            get
            {
                return _toggle.DelegatedAdminViaRest;
            }
        }

        public static bool DelegatedXmlTrust
        {
            get
            {
                return _toggle.DelegatedXmlTrust;
            }
        }

        public static bool DeliveryGroupResourceLeasing
        {
            get
            {
                return _toggle.DeliveryGroupResourceLeasing;
            }
        }

        public static bool DesktopExperiencePooledVDI
        {
            get
            {
                return _toggle.DesktopExperiencePooledVDI;
            }
        }

        public static bool DesktopGroupVerticalLoadBalancing
        {
            get
            {
                return _toggle.DesktopGroupVerticalLoadBalancing;
            }
        }

        public static bool DesktopProbing
        {
            get
            {
                return _toggle.DesktopProbing;
            }
        }

        public static bool DesktopStudioSplunk
        {
            get
            {
                return _toggle.DesktopStudioSplunk;
            }
        }

        public static bool DesktopUsage
        {
            get
            {
                return _toggle.DesktopUsage;
            }
        }

        public static bool dirdynamicsessionrecording
        {
            get
            {
                return _toggle.dirdynamicsessionrecording;
            }
        }

        public static bool directordaasdashboard
        {
            get
            {
                return _toggle.directordaasdashboard;
            }
        }

        public static bool DirectorDaasSupport
        {
            get
            {
                return _toggle.DirectorDaasSupport;
            }
        }

        public static bool directorlatencyandrttfromwmi
        {
            get
            {
                return _toggle.directorlatencyandrttfromwmi;
            }
        }

        public static bool DirectorLogonMetrics
        {
            get
            {
                return _toggle.DirectorLogonMetrics;
            }
        }

        public static bool directornmascloudintegration
        {
            get
            {
                return _toggle.directornmascloudintegration;
            }
        }

        public static bool DirectorOnpremTelemetry
        {
            get
            {
                return _toggle.DirectorOnpremTelemetry;
            }
        }

        public static bool DirectorProbeSummaryChart
        {
            get
            {
                return _toggle.DirectorProbeSummaryChart;
            }
        }

        public static bool DirectorUniversalClaims
        {
            get
            {
                return _toggle.DirectorUniversalClaims;
            }
        }

        public static bool dirprobesummary
        {
            get
            {
                return _toggle.dirprobesummary;
            }
        }

        public static bool dirrealtimetriagelatencyfromwmi
        {
            get
            {
                return _toggle.dirrealtimetriagelatencyfromwmi;
            }
        }

        public static bool DirRealTimeTriageTab
        {
            get
            {
                return _toggle.DirRealTimeTriageTab;
            }
        }

        public static bool dirsessionrecordingsdetails
        {
            get
            {
                return _toggle.dirsessionrecordingsdetails;
            }
        }

        public static bool DirTopologyMap
        {
            get
            {
                return _toggle.DirTopologyMap;
            }
        }

        public static bool DisableExpiredLicenseLogonMessage
        {
            get
            {
                return _toggle.DisableExpiredLicenseLogonMessage;
            }
        }

        public static bool DisableFmaTelemetry
        {
            get
            {
                return _toggle.DisableFmaTelemetry;
            }
        }

        public static bool DisableLicenseActivationService
        {
            get
            {
                return _toggle.DisableLicenseActivationService;
            }
        }

        public static bool DisableLicenseEnforcement
        {
            get
            {
                return _toggle.DisableLicenseEnforcement;
            }
        }

        public static bool DisableLicenseLogonMessage
        {
            get
            {
                return _toggle.DisableLicenseLogonMessage;
            }
        }

        public static bool DisableLicensingTelemetry
        {
            get
            {
                return _toggle.DisableLicensingTelemetry;
            }
        }

        public static bool DisableNFRLicenseLogonMessage
        {
            get
            {
                return _toggle.DisableNFRLicenseLogonMessage;
            }
        }

        public static bool DisableProductTelemetry
        {
            get
            {
                return _toggle.DisableProductTelemetry;
            }
        }

        public static bool DisableReadReplicaUsage
        {
            get
            {
                return _toggle.DisableReadReplicaUsage;
            }
        }

        public static bool DiskUtilization
        {
            get
            {
                return _toggle.DiskUtilization;
            }
        }

        public static bool DistributedTracingSendAllStartEventsToSplunk
        {
            get
            {
                return _toggle.DistributedTracingSendAllStartEventsToSplunk;
            }
        }

        public static bool DistributedTracingSendFlaggedEventsToSplunk
        {
            get
            {
                return _toggle.DistributedTracingSendFlaggedEventsToSplunk;
            }
        }

        public static bool DistributedTracingSendIsmEventsToSplunk
        {
            get
            {
                return _toggle.DistributedTracingSendIsmEventsToSplunk;
            }
        }

        public static bool DistributedTracingSendNewStartEventsToSplunk
        {
            get
            {
                return _toggle.DistributedTracingSendNewStartEventsToSplunk;
            }
        }

        public static bool DistributedTracingSendStopEventsToSplunk
        {
            get
            {
                return _toggle.DistributedTracingSendStopEventsToSplunk;
            }
        }

        public static bool DistributedTracingSendToCasEventHub
        {
            get
            {
                return _toggle.DistributedTracingSendToCasEventHub;
            }
        }

        public static bool DistributedTracingSendToNewRelic
        {
            get
            {
                return _toggle.DistributedTracingSendToNewRelic;
            }
        }

        public static bool DistributedTracingTrackAllUserAndKernelTime
        {
            get
            {
                return _toggle.DistributedTracingTrackAllUserAndKernelTime;
            }
        }

        public static bool EditAWSMachineProfile
        {
            get
            {
                return _toggle.EditAWSMachineProfile;
            }
        }

        public static bool editmachinecatalognicchange
        {
            get
            {
                return _toggle.editmachinecatalognicchange;
            }
        }

        public static bool EnableCCAuthCircuitBreaker
        {
            get
            {
                return _toggle.EnableCCAuthCircuitBreaker;
            }
        }

        public static bool EnablePersistPrepVMInstructionDisk
        {
            get
            {
                return _toggle.EnablePersistPrepVMInstructionDisk;
            }
        }

        public static bool EnumCacheTableSelection
        {
            get
            {
                return _toggle.EnumCacheTableSelection;
            }
        }

        public static bool EnumerateAppResultsCache
        {
            get
            {
                return _toggle.EnumerateAppResultsCache;
            }
        }

        public static bool EnumerateAppResultsCacheVerbose
        {
            get
            {
                return _toggle.EnumerateAppResultsCacheVerbose;
            }
        }

        public static bool externalservicedetails
        {
            get
            {
                return _toggle.externalservicedetails;
            }
        }

        public static bool FastRegistration
        {
            get
            {
                return _toggle.FastRegistration;
            }
        }

        public static bool FeatureTelemetry
        {
            get
            {
                return _toggle.FeatureTelemetry;
            }
        }

        public static bool FilterCsvExport
        {
            get
            {
                return _toggle.FilterCsvExport;
            }
        }

        public static bool FilterUserOptionIsDefault
        {
            get
            {
                return _toggle.FilterUserOptionIsDefault;
            }
        }

        public static bool FlexAppPackagePublishing
        {
            get
            {
                return _toggle.FlexAppPackagePublishing;
            }
        }

        public static bool FmaDAAdminGroupSync
        {
            get
            {
                return _toggle.FmaDAAdminGroupSync;
            }
        }

        public static bool FmaDAAdminSync
        {
            get
            {
                return _toggle.FmaDAAdminSync;
            }
        }

        public static bool FmaDaCloudDirector
        {
            get
            {
                return _toggle.FmaDaCloudDirector;
            }
        }

        public static bool FmaDACustomRoles
        {
            get
            {
                return _toggle.FmaDACustomRoles;
            }
        }

        public static bool FmaDARbacScopeChoices
        {
            get
            {
                return _toggle.FmaDARbacScopeChoices;
            }
        }

        public static bool FmaServiceReaping
        {
            get
            {
                return _toggle.FmaServiceReaping;
            }
        }

        public static bool GcpPluginEnabled
        {
            get
            {
                return _toggle.GcpPluginEnabled;
            }
        }

        public static bool GcpPluginListExternalCmeks
        {
            get
            {
                return _toggle.GcpPluginListExternalCmeks;
            }
        }

        public static bool GcpPluginLogToSplunk
        {
            get
            {
                return _toggle.GcpPluginLogToSplunk;
            }
        }

        public static bool GcpPluginVmHardwareUpdateOptimization
        {
            get
            {
                return _toggle.GcpPluginVmHardwareUpdateOptimization;
            }
        }

        public static bool GetPluginPerZone
        {
            get
            {
                return _toggle.GetPluginPerZone;
            }
        }

        public static bool GPOLogonDurationBreakdown
        {
            get
            {
                return _toggle.GPOLogonDurationBreakdown;
            }
        }

        public static bool GpuMonitoring
        {
            get
            {
                return _toggle.GpuMonitoring;
            }
        }

        public static bool GroupPolicyDatabase
        {
            get
            {
                return _toggle.GroupPolicyDatabase;
            }
        }

        public static bool GroupPolicyPolicySets
        {
            get
            {
                return _toggle.GroupPolicyPolicySets;
            }
        }

        public static bool GroupPolicySimulation
        {
            get
            {
                return _toggle.GroupPolicySimulation;
            }
        }

        public static bool HclFilterOutUnverifiedPlugin
        {
            get
            {
                return _toggle.HclFilterOutUnverifiedPlugin;
            }
        }

        public static bool HclPluginPreferenceExecuteOnCloudDdc
        {
            get
            {
                return _toggle.HclPluginPreferenceExecuteOnCloudDdc;
            }
        }

        public static bool HclPluginVerification
        {
            get
            {
                return _toggle.HclPluginVerification;
            }
        }

        public static bool HclSplunkLoggingEnabled
        {
            get
            {
                return _toggle.HclSplunkLoggingEnabled;
            }
        }

        public static bool HdxInsightIntegration
        {
            get
            {
                return _toggle.HdxInsightIntegration;
            }
        }

        public static bool HideAzureChina
        {
            get
            {
                return _toggle.HideAzureChina;
            }
        }

        public static bool HideAzureRMWriteBackCache
        {
            get
            {
                return _toggle.HideAzureRMWriteBackCache;
            }
        }

        public static bool HideCreateConnectionToolsOption
        {
            get
            {
                return _toggle.HideCreateConnectionToolsOption;
            }
        }

        public static bool HideExistingMachinesPrepared
        {
            get
            {
                return _toggle.HideExistingMachinesPrepared;
            }
        }

        public static bool HideHybridUseBenefit
        {
            get
            {
                return _toggle.HideHybridUseBenefit;
            }
        }

        public static bool HidePhysicalMachines
        {
            get
            {
                return _toggle.HidePhysicalMachines;
            }
        }

        public static bool HidePvd
        {
            get
            {
                return _toggle.HidePvd;
            }
        }

        public static bool HidePvs
        {
            get
            {
                return _toggle.HidePvs;
            }
        }

        public static bool HistoricalMonitorData
        {
            get
            {
                return _toggle.HistoricalMonitorData;
            }
        }

        public static bool HostConnectionCredentialExposure
        {
            get
            {
                return _toggle.HostConnectionCredentialExposure;
            }
        }

        public static bool HostServiceImagesApi
        {
            get
            {
                return _toggle.HostServiceImagesApi;
            }
        }

        public static bool HypervisorHealth
        {
            get
            {
                return _toggle.HypervisorHealth;
            }
        }

        public static bool HypervisorHealthDisable
        {
            get
            {
                return _toggle.HypervisorHealthDisable;
            }
        }

        public static bool HypervisorServiceCallbacksSplunkLoggingEnabled
        {
            get
            {
                return _toggle.HypervisorServiceCallbacksSplunkLoggingEnabled;
            }
        }

        public static bool HypervisorZoneHealth
        {
            get
            {
                return _toggle.HypervisorZoneHealth;
            }
        }

        public static bool IBMCloudPluginEnabled
        {
            get
            {
                return _toggle.IBMCloudPluginEnabled;
            }
        }

        public static bool IncludedSmartAccessFilterMatchAll
        {
            get
            {
                return _toggle.IncludedSmartAccessFilterMatchAll;
            }
        }

        public static bool IndependentSchemaUpgrade
        {
            get
            {
                return _toggle.IndependentSchemaUpgrade;
            }
        }

        public static bool infrastructureanalytics
        {
            get
            {
                return _toggle.infrastructureanalytics;
            }
        }

        public static bool interactivesessionbreakdown
        {
            get
            {
                return _toggle.interactivesessionbreakdown;
            }
        }

        public static bool IntuneMetadata
        {
            get
            {
                return _toggle.IntuneMetadata;
            }
        }

        public static bool IsViaAGBasedOnTagSource
        {
            get
            {
                return _toggle.IsViaAGBasedOnTagSource;
            }
        }

        public static bool JSActivityManager
        {
            get
            {
                return _toggle.JSActivityManager;
            }
        }

        public static bool JSFilters
        {
            get
            {
                return _toggle.JSFilters;
            }
        }

        public static bool JSFiltersServer
        {
            get
            {
                return _toggle.JSFiltersServer;
            }
        }

        public static bool JSTrends2
        {
            get
            {
                return _toggle.JSTrends2;
            }
        }

        public static bool JSUserDetails
        {
            get
            {
                return _toggle.JSUserDetails;
            }
        }

        public static bool LinuxVDAShadowing
        {
            get
            {
                return _toggle.LinuxVDAShadowing;
            }
        }

        public static bool LocalAppLaunch
        {
            get
            {
                return _toggle.LocalAppLaunch;
            }
        }

        public static bool LocalHostCache
        {
            get
            {
                return _toggle.LocalHostCache;
            }
        }

        public static bool LocalHostCacheNotification
        {
            get
            {
                return _toggle.LocalHostCacheNotification;
            }
        }

        public static bool LogOffDisconnectedSessions
        {
            get
            {
                return _toggle.LogOffDisconnectedSessions;
            }
        }

        public static bool LogOnPerformanceV2
        {
            get
            {
                return _toggle.LogOnPerformanceV2;
            }
        }

        public static bool LSErrorsPoi
        {
            get
            {
                return _toggle.LSErrorsPoi;
            }
        }

        public static bool MachineConsoleAccess
        {
            get
            {
                return _toggle.MachineConsoleAccess;
            }
        }

        public static bool machineconsolidation
        {
            get
            {
                return _toggle.machineconsolidation;
            }
        }

        public static bool MachineRegistrationEventsCaching
        {
            get
            {
                return _toggle.MachineRegistrationEventsCaching;
            }
        }

        public static bool ManagedAnonymous
        {
            get
            {
                return _toggle.ManagedAnonymous;
            }
        }

        public static bool ManagedDiskPreview
        {
            get
            {
                return _toggle.ManagedDiskPreview;
            }
        }

        public static bool McsAwsBatchingForRateLimiting
        {
            get
            {
                return _toggle.McsAwsBatchingForRateLimiting;
            }
        }

        public static bool MCSAWSPreflightCheck
        {
            get
            {
                return _toggle.MCSAWSPreflightCheck;
            }
        }

        public static bool MCSAWSUseBatchingReadVolumeService
        {
            get
            {
                return _toggle.MCSAWSUseBatchingReadVolumeService;
            }
        }

        public static bool MCSAzureEditProperties
        {
            get
            {
                return _toggle.MCSAzureEditProperties;
            }
        }

        public static bool MCSAzureEditWBC
        {
            get
            {
                return _toggle.MCSAzureEditWBC;
            }
        }

        public static bool McsAzureProvisioningNGSHttpMessageHandler
        {
            get
            {
                return _toggle.McsAzureProvisioningNGSHttpMessageHandler;
            }
        }

        public static bool McsAzureProvisioningThroughConnector
        {
            get
            {
                return _toggle.McsAzureProvisioningThroughConnector;
            }
        }

        public static bool McsAzureProvisioningUseHttpClientFactory
        {
            get
            {
                return _toggle.McsAzureProvisioningUseHttpClientFactory;
            }
        }

        public static bool McsAzureSupportMultipleNetworkInterfaces
        {
            get
            {
                return _toggle.McsAzureSupportMultipleNetworkInterfaces;
            }
        }

        public static bool McsAzureUpdateExistingVm
        {
            get
            {
                return _toggle.McsAzureUpdateExistingVm;
            }
        }

        public static bool McsBasedMachineManagerLongPolling
        {
            get
            {
                return _toggle.McsBasedMachineManagerLongPolling;
            }
        }

        public static bool McsBasedMachineManagerPowerActionCompletionMgr
        {
            get
            {
                return _toggle.McsBasedMachineManagerPowerActionCompletionMgr;
            }
        }

        public static bool McsBasedMachineManagerPowerStateEvents
        {
            get
            {
                return _toggle.McsBasedMachineManagerPowerStateEvents;
            }
        }

        public static bool McsDeleteAadDevices
        {
            get
            {
                return _toggle.McsDeleteAadDevices;
            }
        }

        public static bool McsGcpProvisioningThroughConnector
        {
            get
            {
                return _toggle.McsGcpProvisioningThroughConnector;
            }
        }

        public static bool McsHybridAadJoinIntuneSupport
        {
            get
            {
                return _toggle.McsHybridAadJoinIntuneSupport;
            }
        }

        public static bool McsHybridAadJoinSupport
        {
            get
            {
                return _toggle.McsHybridAadJoinSupport;
            }
        }

        public static bool McsHybridAadJoinSupportUpdateCertViaCC
        {
            get
            {
                return _toggle.McsHybridAadJoinSupportUpdateCertViaCC;
            }
        }

        public static bool MCSImagePreparing
        {
            get
            {
                return _toggle.MCSImagePreparing;
            }
        }

        public static bool McsMachineCapabilitiesQuerySupport
        {
            get
            {
                return _toggle.McsMachineCapabilitiesQuerySupport;
            }
        }

        public static bool McsMoveVMDiskSupport
        {
            get
            {
                return _toggle.McsMoveVMDiskSupport;
            }
        }

        public static bool MCSParallelizeBatchMachineProvisioning
        {
            get
            {
                return _toggle.MCSParallelizeBatchMachineProvisioning;
            }
        }

        public static bool McsProvVMEnableRetrieveAccountInBulk
        {
            get
            {
                return _toggle.McsProvVMEnableRetrieveAccountInBulk;
            }
        }

        public static bool McsPureAadJoinSupport
        {
            get
            {
                return _toggle.McsPureAadJoinSupport;
            }
        }

        public static bool McsPVSProvScheme
        {
            get
            {
                return _toggle.McsPVSProvScheme;
            }
        }

        public static bool McsRemovePendingDiskSupport
        {
            get
            {
                return _toggle.McsRemovePendingDiskSupport;
            }
        }

        public static bool McsRemoveVmTask
        {
            get
            {
                return _toggle.McsRemoveVmTask;
            }
        }

        public static bool McsSplunkLoggingEnabled
        {
            get
            {
                return _toggle.McsSplunkLoggingEnabled;
            }
        }

        public static bool McsTaskDecoupleNewProvScheme
        {
            get
            {
                return _toggle.McsTaskDecoupleNewProvScheme;
            }
        }

        public static bool McsTaskNewImageVersion
        {
            get
            {
                return _toggle.McsTaskNewImageVersion;
            }
        }

        public static bool McsTaskNewProvSchemeAWSMachineManagerFactory
        {
            get
            {
                return _toggle.McsTaskNewProvSchemeAWSMachineManagerFactory;
            }
        }

        public static bool McsTaskNewProvSchemeAzureRmFactory
        {
            get
            {
                return _toggle.McsTaskNewProvSchemeAzureRmFactory;
            }
        }

        public static bool McsTaskNewProvSchemeGcpPluginFactory
        {
            get
            {
                return _toggle.McsTaskNewProvSchemeGcpPluginFactory;
            }
        }

        public static bool McsTaskNewProvSchemeMicrosoftPSFactory
        {
            get
            {
                return _toggle.McsTaskNewProvSchemeMicrosoftPSFactory;
            }
        }

        public static bool McsTaskNewProvSchemeThirdParty
        {
            get
            {
                return _toggle.McsTaskNewProvSchemeThirdParty;
            }
        }

        public static bool McsTaskNewProvSchemeVmwareFactory
        {
            get
            {
                return _toggle.McsTaskNewProvSchemeVmwareFactory;
            }
        }

        public static bool McsTaskNewProvSchemeXenFactory
        {
            get
            {
                return _toggle.McsTaskNewProvSchemeXenFactory;
            }
        }

        public static bool McsTaskNewProvVMAWSMachineManagerFactory
        {
            get
            {
                return _toggle.McsTaskNewProvVMAWSMachineManagerFactory;
            }
        }

        public static bool McsTaskNewProvVMAzureRmFactory
        {
            get
            {
                return _toggle.McsTaskNewProvVMAzureRmFactory;
            }
        }

        public static bool McsTaskNewProvVMGcpPluginFactory
        {
            get
            {
                return _toggle.McsTaskNewProvVMGcpPluginFactory;
            }
        }

        public static bool McsTaskNewProvVMMicrosoftPSFactory
        {
            get
            {
                return _toggle.McsTaskNewProvVMMicrosoftPSFactory;
            }
        }

        public static bool McsTaskNewProvVMThirdParty
        {
            get
            {
                return _toggle.McsTaskNewProvVMThirdParty;
            }
        }

        public static bool McsTaskNewProvVMVmwareFactory
        {
            get
            {
                return _toggle.McsTaskNewProvVMVmwareFactory;
            }
        }

        public static bool McsTaskNewProvVMXenFactory
        {
            get
            {
                return _toggle.McsTaskNewProvVMXenFactory;
            }
        }

        public static bool McsTaskRemoveImageDefinition
        {
            get
            {
                return _toggle.McsTaskRemoveImageDefinition;
            }
        }

        public static bool McsTaskRemoveImageVersion
        {
            get
            {
                return _toggle.McsTaskRemoveImageVersion;
            }
        }

        public static bool McsTaskSetProvSchemeImage
        {
            get
            {
                return _toggle.McsTaskSetProvSchemeImage;
            }
        }

        public static bool McsUpdateProvSchemeTaskAWSMachineManagerFactory
        {
            get
            {
                return _toggle.McsUpdateProvSchemeTaskAWSMachineManagerFactory;
            }
        }

        public static bool McsUpdateProvSchemeTaskAzureRmFactory
        {
            get
            {
                return _toggle.McsUpdateProvSchemeTaskAzureRmFactory;
            }
        }

        public static bool McsUpdateProvSchemeTaskGcpPluginFactory
        {
            get
            {
                return _toggle.McsUpdateProvSchemeTaskGcpPluginFactory;
            }
        }

        public static bool McsUpdateProvSchemeTaskMicrosoftPSFactory
        {
            get
            {
                return _toggle.McsUpdateProvSchemeTaskMicrosoftPSFactory;
            }
        }

        public static bool McsUpdateProvSchemeTaskThirdParty
        {
            get
            {
                return _toggle.McsUpdateProvSchemeTaskThirdParty;
            }
        }

        public static bool McsUpdateProvSchemeTaskVmwareFactory
        {
            get
            {
                return _toggle.McsUpdateProvSchemeTaskVmwareFactory;
            }
        }

        public static bool McsUpdateProvSchemeTaskXenFactory
        {
            get
            {
                return _toggle.McsUpdateProvSchemeTaskXenFactory;
            }
        }

        public static bool MisconfigurationCheck
        {
            get
            {
                return _toggle.MisconfigurationCheck;
            }
        }

        public static bool MisconfiguredZoneBasedTagRestrictions
        {
            get
            {
                return _toggle.MisconfiguredZoneBasedTagRestrictions;
            }
        }

        public static bool MissingVirtualMachineReporting
        {
            get
            {
                return _toggle.MissingVirtualMachineReporting;
            }
        }

        public static bool monitormicroservice
        {
            get
            {
                return _toggle.monitormicroservice;
            }
        }

        public static bool MonitorPublishedDesktopNameProcessing
        {
            get
            {
                return _toggle.MonitorPublishedDesktopNameProcessing;
            }
        }

        public static bool MoonshotPluginEnabled
        {
            get
            {
                return _toggle.MoonshotPluginEnabled;
            }
        }

        public static bool MsixIsolationGroups
        {
            get
            {
                return _toggle.MsixIsolationGroups;
            }
        }

        public static bool MsixPackagePublishing
        {
            get
            {
                return _toggle.MsixPackagePublishing;
            }
        }

        public static bool MultiGeo
        {
            get
            {
                return _toggle.MultiGeo;
            }
        }

        public static bool MultipleRebootSchedule
        {
            get
            {
                return _toggle.MultipleRebootSchedule;
            }
        }

        public static bool MultiSessionApplications
        {
            get
            {
                return _toggle.MultiSessionApplications;
            }
        }

        public static bool MultiSessionDesktops
        {
            get
            {
                return _toggle.MultiSessionDesktops;
            }
        }

        public static bool MultiSessionRandomPersistentCatalog
        {
            get
            {
                return _toggle.MultiSessionRandomPersistentCatalog;
            }
        }

        public static bool MultiTenantSite
        {
            get
            {
                return _toggle.MultiTenantSite;
            }
        }

        public static bool MultiTypeLicensing
        {
            get
            {
                return _toggle.MultiTypeLicensing;
            }
        }

        public static bool NewRelicSendAllLogs
        {
            get
            {
                return _toggle.NewRelicSendAllLogs;
            }
        }

        public static bool NewRelicSendSplunkLogs
        {
            get
            {
                return _toggle.NewRelicSendSplunkLogs;
            }
        }

        public static bool NFuseAppDataBulkLookup
        {
            get
            {
                return _toggle.NFuseAppDataBulkLookup;
            }
        }

        public static bool NgsProxyForPlugins
        {
            get
            {
                return _toggle.NgsProxyForPlugins;
            }
        }

        public static bool NutanixAhvXiPluginEnabled
        {
            get
            {
                return _toggle.NutanixAhvXiPluginEnabled;
            }
        }

        public static bool OciPluginEnabled
        {
            get
            {
                return _toggle.OciPluginEnabled;
            }
        }

        public static bool odatav4webapi
        {
            get
            {
                return _toggle.odatav4webapi;
            }
        }

        public static bool OneMonthMonitorDataRetention
        {
            get
            {
                return _toggle.OneMonthMonitorDataRetention;
            }
        }

        public static bool OneTimeCatalogRebootSchedule
        {
            get
            {
                return _toggle.OneTimeCatalogRebootSchedule;
            }
        }

        public static bool opdataingestion
        {
            get
            {
                return _toggle.opdataingestion;
            }
        }

        public static bool OptimizeDirectorApiCalls
        {
            get
            {
                return _toggle.OptimizeDirectorApiCalls;
            }
        }

        public static bool OrchAddMachinesWithAccountSid
        {
            get
            {
                return _toggle.OrchAddMachinesWithAccountSid;
            }
        }

        public static bool OrchDefaultRequiredResponseFields
        {
            get
            {
                return _toggle.OrchDefaultRequiredResponseFields;
            }
        }

        public static bool OrchestrationShowJobDetail
        {
            get
            {
                return _toggle.OrchestrationShowJobDetail;
            }
        }

        public static bool OrchSetManageAndMonitor
        {
            get
            {
                return _toggle.OrchSetManageAndMonitor;
            }
        }

        public static bool OrchVMWareResetProvVMDisk
        {
            get
            {
                return _toggle.OrchVMWareResetProvVMDisk;
            }
        }

        public static bool PeakAutoscaleAssignedPowerOnIdleTimeout
        {
            get
            {
                return _toggle.PeakAutoscaleAssignedPowerOnIdleTimeout;
            }
        }

        public static bool performanceanalytics
        {
            get
            {
                return _toggle.performanceanalytics;
            }
        }

        public static bool PerformanceAnalyticsDataSanctity
        {
            get
            {
                return _toggle.PerformanceAnalyticsDataSanctity;
            }
        }

        public static bool PollingV2
        {
            get
            {
                return _toggle.PollingV2;
            }
        }

        public static bool ProactiveNotifications
        {
            get
            {
                return _toggle.ProactiveNotifications;
            }
        }

        public static bool ProactiveNotificationsV2
        {
            get
            {
                return _toggle.ProactiveNotificationsV2;
            }
        }

        public static bool ProactiveNotificationsV3
        {
            get
            {
                return _toggle.ProactiveNotificationsV3;
            }
        }

        public static bool ProbeRepetition
        {
            get
            {
                return _toggle.ProbeRepetition;
            }
        }

        public static bool ProfileLoadBreakdown
        {
            get
            {
                return _toggle.ProfileLoadBreakdown;
            }
        }

        public static bool ProfileManagement
        {
            get
            {
                return _toggle.ProfileManagement;
            }
        }

        public static bool ProjectedAutoscaleMachineQuerySupport
        {
            get
            {
                return _toggle.ProjectedAutoscaleMachineQuerySupport;
            }
        }

        public static bool ProvisioningPluginServiceEnabled
        {
            get
            {
                return _toggle.ProvisioningPluginServiceEnabled;
            }
        }

        public static bool PublishedContent
        {
            get
            {
                return _toggle.PublishedContent;
            }
        }

        public static bool PublishPackagedApplicationsAtLogon
        {
            get
            {
                return _toggle.PublishPackagedApplicationsAtLogon;
            }
        }

        public static bool PvsMachineMetrics
        {
            get
            {
                return _toggle.PvsMachineMetrics;
            }
        }

        public static bool rdsautoscaling
        {
            get
            {
                return _toggle.rdsautoscaling;
            }
        }

        public static bool RDSLicenseCheck
        {
            get
            {
                return _toggle.RDSLicenseCheck;
            }
        }

        public static bool RDSLicensingHealthDirector
        {
            get
            {
                return _toggle.RDSLicensingHealthDirector;
            }
        }

        public static bool RebootScheduleAdditionalOptions
        {
            get
            {
                return _toggle.RebootScheduleAdditionalOptions;
            }
        }

        public static bool RebootScheduleFrequencyOnce
        {
            get
            {
                return _toggle.RebootScheduleFrequencyOnce;
            }
        }

        public static bool RefreshCCAuthCacheAsynchronously
        {
            get
            {
                return _toggle.RefreshCCAuthCacheAsynchronously;
            }
        }

        public static bool RegistrationErrors
        {
            get
            {
                return _toggle.RegistrationErrors;
            }
        }

        public static bool RegistrationFailureSinBin
        {
            get
            {
                return _toggle.RegistrationFailureSinBin;
            }
        }

        public static bool RegistrationWebhook
        {
            get
            {
                return _toggle.RegistrationWebhook;
            }
        }

        public static bool RemoteHclBatchMcsPowerActionCallbacks
        {
            get
            {
                return _toggle.RemoteHclBatchMcsPowerActionCallbacks;
            }
        }

        public static bool RemoteHclBatchPowerActions
        {
            get
            {
                return _toggle.RemoteHclBatchPowerActions;
            }
        }

        public static bool RemoteHclBatchPowerStates
        {
            get
            {
                return _toggle.RemoteHclBatchPowerStates;
            }
        }

        public static bool RemoteHclConcurrentCalls
        {
            get
            {
                return _toggle.RemoteHclConcurrentCalls;
            }
        }

        public static bool RemoteHclProvider
        {
            get
            {
                return _toggle.RemoteHclProvider;
            }
        }

        public static bool RemoteHclProviderBroker
        {
            get
            {
                return _toggle.RemoteHclProviderBroker;
            }
        }

        public static bool RemotePC
        {
            get
            {
                return _toggle.RemotePC;
            }
        }

        public static bool RemoteVmwareSDKOnly
        {
            get
            {
                return _toggle.RemoteVmwareSDKOnly;
            }
        }

        public static bool RemoveFMADAInMemoryCache
        {
            get
            {
                return _toggle.RemoveFMADAInMemoryCache;
            }
        }

        public static bool RenderJSCapacityManagement
        {
            get
            {
                return _toggle.RenderJSCapacityManagement;
            }
        }

        public static bool RenderJSFailures
        {
            get
            {
                return _toggle.RenderJSFailures;
            }
        }

        public static bool RenderJSPanel
        {
            get
            {
                return _toggle.RenderJSPanel;
            }
        }

        public static bool RendezvousConnection
        {
            get
            {
                return _toggle.RendezvousConnection;
            }
        }

        public static bool RendezvousConnectionV2
        {
            get
            {
                return _toggle.RendezvousConnectionV2;
            }
        }

        public static bool ResourceUtilization
        {
            get
            {
                return _toggle.ResourceUtilization;
            }
        }

        public static bool RestrictPermissionsForPowerManagement
        {
            get
            {
                return _toggle.RestrictPermissionsForPowerManagement;
            }
        }

        public static bool RestrictToTag
        {
            get
            {
                return _toggle.RestrictToTag;
            }
        }

        public static bool RetrieveHypervisorOrphanedResource
        {
            get
            {
                return _toggle.RetrieveHypervisorOrphanedResource;
            }
        }

        public static bool SCOMNotifications
        {
            get
            {
                return _toggle.SCOMNotifications;
            }
        }

        public static bool ScopableTags
        {
            get
            {
                return _toggle.ScopableTags;
            }
        }

        public static bool SdkApplyMaxDop
        {
            get
            {
                return _toggle.SdkApplyMaxDop;
            }
        }

        public static bool SendAzureMachineRegistrationToCas
        {
            get
            {
                return _toggle.SendAzureMachineRegistrationToCas;
            }
        }

        public static bool SendBatchUniversalLicensingEvents
        {
            get
            {
                return _toggle.SendBatchUniversalLicensingEvents;
            }
        }

        public static bool SendLicenseLogonMessage
        {
            get
            {
                return _toggle.SendLicenseLogonMessage;
            }
        }

        public static bool SendLongRunningSessionsToCas
        {
            get
            {
                return _toggle.SendLongRunningSessionsToCas;
            }
        }

        public static bool SendUniversalLicensingEvents
        {
            get
            {
                return _toggle.SendUniversalLicensingEvents;
            }
        }

        public static bool SendUserIdentityInPrepare
        {
            get
            {
                return _toggle.SendUserIdentityInPrepare;
            }
        }

        public static bool ServerCoreSupport
        {
            get
            {
                return _toggle.ServerCoreSupport;
            }
        }

        public static bool ServiceControlViaRest
        {
            get
            {
                return _toggle.ServiceControlViaRest;
            }
        }

        public static bool SessionHistoryMetrics
        {
            get
            {
                return _toggle.SessionHistoryMetrics;
            }
        }

        public static bool SessionRecordingControl
        {
            get
            {
                return _toggle.SessionRecordingControl;
            }
        }

        public static bool ShowAnyScope
        {
            get
            {
                return _toggle.ShowAnyScope;
            }
        }

        public static bool ShowDetailedProvisioningErrorMessage
        {
            get
            {
                return _toggle.ShowDetailedProvisioningErrorMessage;
            }
        }

        public static bool SingleAppPerSession
        {
            get
            {
                return _toggle.SingleAppPerSession;
            }
        }

        public static bool SingleSessionApplications
        {
            get
            {
                return _toggle.SingleSessionApplications;
            }
        }

        public static bool SingleSessionDesktops
        {
            get
            {
                return _toggle.SingleSessionDesktops;
            }
        }

        public static bool SingleUserMode
        {
            get
            {
                return _toggle.SingleUserMode;
            }
        }

        public static bool SkywayOrchestrationAPI
        {
            get
            {
                return _toggle.SkywayOrchestrationAPI;
            }
        }

        public static bool SleepCapabilityEnforcement
        {
            get
            {
                return _toggle.SleepCapabilityEnforcement;
            }
        }

        public static bool SmartScaleMonitoring
        {
            get
            {
                return _toggle.SmartScaleMonitoring;
            }
        }

        public static bool StaciConfiguration
        {
            get
            {
                return _toggle.StaciConfiguration;
            }
        }

        public static bool StartupMetrics
        {
            get
            {
                return _toggle.StartupMetrics;
            }
        }

        public static bool StudioRetrieveOrphanedResources
        {
            get
            {
                return _toggle.StudioRetrieveOrphanedResources;
            }
        }

        public static bool StudioVMwareMachineProfile
        {
            get
            {
                return _toggle.StudioVMwareMachineProfile;
            }
        }

        public static bool StudioVMwarePVSMCSCatalog
        {
            get
            {
                return _toggle.StudioVMwarePVSMCSCatalog;
            }
        }

        public static bool SyncConnectorlessZones
        {
            get
            {
                return _toggle.SyncConnectorlessZones;
            }
        }

        public static bool SyncZonesToResourceLocations
        {
            get
            {
                return _toggle.SyncZonesToResourceLocations;
            }
        }

        public static bool TrustServiceKeysCache
        {
            get
            {
                return _toggle.TrustServiceKeysCache;
            }
        }

        public static bool TrustTokenRegistrations
        {
            get
            {
                return _toggle.TrustTokenRegistrations;
            }
        }

        public static bool TurnOnSuspendedPrivateVdiAtPeak
        {
            get
            {
                return _toggle.TurnOnSuspendedPrivateVdiAtPeak;
            }
        }

        public static bool UnconfiguredMachinesLog
        {
            get
            {
                return _toggle.UnconfiguredMachinesLog;
            }
        }

        public static bool UniversalClaims
        {
            get
            {
                return _toggle.UniversalClaims;
            }
        }

        public static bool UniversalClaimsSync
        {
            get
            {
                return _toggle.UniversalClaimsSync;
            }
        }

        public static bool UniversalClaimsTenantContext
        {
            get
            {
                return _toggle.UniversalClaimsTenantContext;
            }
        }

        public static bool Unknown
        {
            get
            {
                return _toggle.Unknown;
            }
        }

        public static bool UpdateInMemoryNameCacheFromDB
        {
            get
            {
                return _toggle.UpdateInMemoryNameCacheFromDB;
            }
        }

        public static bool UpdateNameCacheThrottle
        {
            get
            {
                return _toggle.UpdateNameCacheThrottle;
            }
        }

        public static bool UseBrokersDesktopIcon
        {
            get
            {
                return _toggle.UseBrokersDesktopIcon;
            }
        }

        public static bool UseConnectorStateForBrokering
        {
            get
            {
                return _toggle.UseConnectorStateForBrokering;
            }
        }

        public static bool UseExistingIdentityPoolCreateCatalog
        {
            get
            {
                return _toggle.UseExistingIdentityPoolCreateCatalog;
            }
        }

        public static bool UseNewEventsAPIForObrotroHypervisor
        {
            get
            {
                return _toggle.UseNewEventsAPIForObrotroHypervisor;
            }
        }

        public static bool UserNotify2SigningKeyRotation
        {
            get
            {
                return _toggle.UserNotify2SigningKeyRotation;
            }
        }

        public static bool UserNotifyLogonComplete
        {
            get
            {
                return _toggle.UserNotifyLogonComplete;
            }
        }

        public static bool uxvdapayloaddataingestion
        {
            get
            {
                return _toggle.uxvdapayloaddataingestion;
            }
        }

        public static bool VdaCommandBuffer
        {
            get
            {
                return _toggle.VdaCommandBuffer;
            }
        }

        public static bool VdaDataCollection
        {
            get
            {
                return _toggle.VdaDataCollection;
            }
        }

        public static bool VdaDataProcessInStreamingApp
        {
            get
            {
                return _toggle.VdaDataProcessInStreamingApp;
            }
        }

        public static bool VdaDiagnosticsDataProcessing
        {
            get
            {
                return _toggle.VdaDiagnosticsDataProcessing;
            }
        }

        public static bool VdaFmaTrustKeyRegistration
        {
            get
            {
                return _toggle.VdaFmaTrustKeyRegistration;
            }
        }

        public static bool VerticalLoadBalancing
        {
            get
            {
                return _toggle.VerticalLoadBalancing;
            }
        }

        public static bool VmwareCloudOnAwsEnabled
        {
            get
            {
                return _toggle.VmwareCloudOnAwsEnabled;
            }
        }

        public static bool VmwareCloudOnGcpEnabled
        {
            get
            {
                return _toggle.VmwareCloudOnGcpEnabled;
            }
        }

        public static bool VmwarePluginBrowseVmFolder
        {
            get
            {
                return _toggle.VmwarePluginBrowseVmFolder;
            }
        }

        public static bool VmwarePluginCloudDDC
        {
            get
            {
                return _toggle.VmwarePluginCloudDDC;
            }
        }

        public static bool VmwarePluginMCSPowerManaged
        {
            get
            {
                return _toggle.VmwarePluginMCSPowerManaged;
            }
        }

        public static bool VmwarePluginSupportsDataDisk
        {
            get
            {
                return _toggle.VmwarePluginSupportsDataDisk;
            }
        }

        public static bool VusAdditionalComponents
        {
            get
            {
                return _toggle.VusAdditionalComponents;
            }
        }

        public static bool VusCustomerNetworkShare
        {
            get
            {
                return _toggle.VusCustomerNetworkShare;
            }
        }

        public static bool VusEndpoints
        {
            get
            {
                return _toggle.VusEndpoints;
            }
        }

        public static bool VusExitOnError
        {
            get
            {
                return _toggle.VusExitOnError;
            }
        }

        public static bool VusPaginatedMachineSync
        {
            get
            {
                return _toggle.VusPaginatedMachineSync;
            }
        }

        public static bool W365CloudPCPluginEnabled
        {
            get
            {
                return _toggle.W365CloudPCPluginEnabled;
            }
        }

        public static bool WebAzureProfilePropertiesOverride
        {
            get
            {
                return _toggle.WebAzureProfilePropertiesOverride;
            }
        }

        public static bool WebsocketsDirectCbp
        {
            get
            {
                return _toggle.WebsocketsDirectCbp;
            }
        }

        public static bool WebStudio
        {
            get
            {
                return _toggle.WebStudio;
            }
        }

        public static bool WebStudioNonDomainJoinedMachines
        {
            get
            {
                return _toggle.WebStudioNonDomainJoinedMachines;
            }
        }

        public static bool WebStudioShowHclPluginStatus
        {
            get
            {
                return _toggle.WebStudioShowHclPluginStatus;
            }
        }

        public static bool WebStudioSupportGcpMachineProfile
        {
            get
            {
                return _toggle.WebStudioSupportGcpMachineProfile;
            }
        }

        public static bool Win10EvdRegistration
        {
            get
            {
                return _toggle.Win10EvdRegistration;
            }
        }

        public static bool Win10VdiTag
        {
            get
            {
                return _toggle.Win10VdiTag;
            }
        }

        public static bool Windows365
        {
            get
            {
                return _toggle.Windows365;
            }
        }

        public static bool XaXdCloudProxyInContainer
        {
            get
            {
                return _toggle.XaXdCloudProxyInContainer;
            }
        }

        public static bool XDSecurityAnalyticsActions
        {
            get
            {
                return _toggle.XDSecurityAnalyticsActions;
            }
        }

        public static bool XenServerKeepAlive
        {
            get
            {
                return _toggle.XenServerKeepAlive;
            }
        }

        public static bool XmlIDCredentialsWithPassword
        {
            get
            {
                return _toggle.XmlIDCredentialsWithPassword;
            }
        }

        public static bool XmlTrustFromHeaderToken
        {
            get
            {
                return _toggle.XmlTrustFromHeaderToken;
            }
        }

        public static bool XmlTrustFromServiceKey
        {
            get
            {
                return _toggle.XmlTrustFromServiceKey;
            }
        }

        public static bool ZonePreferenceFeature
        {
            get
            {
                return _toggle.ZonePreferenceFeature;
            }
        }

        public static bool AppDisk
        {
            get
            {
                return _toggle.AppDisk;
            }
        }

        public static bool AppDisksOnSCVMM
        {
            get
            {
                return _toggle.AppDisksOnSCVMM;
            }
        }

        public static bool AppDNA
        {
            get
            {
                return _toggle.AppDNA;
            }
        }

        public static bool AppProtectionContextualAccess
        {
            get
            {
                return _toggle.AppProtectionContextualAccess;
            }
        }

        public static bool AppVSingleAdminShortcutEnumeration
        {
            get
            {
                return _toggle.AppVSingleAdminShortcutEnumeration;
            }
        }

        public static bool AwsCaptureInstanceProperties
        {
            get
            {
                return _toggle.AwsCaptureInstanceProperties;
            }
        }

        public static bool AzureClassicPlugin
        {
            get
            {
                return _toggle.AzureClassicPlugin;
            }
        }

        public static bool AzureCustomPropertiesCaseInsensitive
        {
            get
            {
                return _toggle.AzureCustomPropertiesCaseInsensitive;
            }
        }

        public static bool AzureDisableTableStorage
        {
            get
            {
                return _toggle.AzureDisableTableStorage;
            }
        }

        public static bool AzureEnableDiskTypeSelection
        {
            get
            {
                return _toggle.AzureEnableDiskTypeSelection;
            }
        }

        public static bool AzureEnableIdentityDiskStorageType
        {
            get
            {
                return _toggle.AzureEnableIdentityDiskStorageType;
            }
        }

        public static bool AzureEnablePersistVMWithMCSIO
        {
            get
            {
                return _toggle.AzureEnablePersistVMWithMCSIO;
            }
        }

        public static bool AzureEphemeralOsDiskTempDisk
        {
            get
            {
                return _toggle.AzureEphemeralOsDiskTempDisk;
            }
        }

        public static bool AzureImportJsonVMTemplate
        {
            get
            {
                return _toggle.AzureImportJsonVMTemplate;
            }
        }

        public static bool AzureManagedDisks
        {
            get
            {
                return _toggle.AzureManagedDisks;
            }
        }

        public static bool AzureStorageTypeAtShutdown
        {
            get
            {
                return _toggle.AzureStorageTypeAtShutdown;
            }
        }

        public static bool AzureTempDiskAsWriteBackCacheDisk
        {
            get
            {
                return _toggle.AzureTempDiskAsWriteBackCacheDisk;
            }
        }

        public static bool AzureThrottlingDisabled
        {
            get
            {
                return _toggle.AzureThrottlingDisabled;
            }
        }

        public static bool CatalogTags
        {
            get
            {
                return _toggle.CatalogTags;
            }
        }

        public static bool CustomAzureResourceGroups
        {
            get
            {
                return _toggle.CustomAzureResourceGroups;
            }
        }

        public static bool DedicatedFullDiskClone
        {
            get
            {
                return _toggle.DedicatedFullDiskClone;
            }
        }

        public static bool LicenseConcurrency
        {
            get
            {
                return _toggle.LicenseConcurrency;
            }
        }

        public static bool MCSAWSDirectStorageDownload
        {
            get
            {
                return _toggle.MCSAWSDirectStorageDownload;
            }
        }

        public static bool MCSAWSDirectStorageUpload
        {
            get
            {
                return _toggle.MCSAWSDirectStorageUpload;
            }
        }

        public static bool MCSAWSMachineProfile
        {
            get
            {
                return _toggle.MCSAWSMachineProfile;
            }
        }

        public static bool MCSAzureDedicatedHosts
        {
            get
            {
                return _toggle.MCSAzureDedicatedHosts;
            }
        }

        public static bool MCSBatchPowerActions
        {
            get
            {
                return _toggle.MCSBatchPowerActions;
            }
        }

        public static bool MCSMasterImageNote
        {
            get
            {
                return _toggle.MCSMasterImageNote;
            }
        }

        public static bool MCSParallelizeBatchPowerActions
        {
            get
            {
                return _toggle.MCSParallelizeBatchPowerActions;
            }
        }

        public static bool RandomRemotePCCatalogs
        {
            get
            {
                return _toggle.RandomRemotePCCatalogs;
            }
        }

        public static bool ScheduledNaturalReboot
        {
            get
            {
                return _toggle.ScheduledNaturalReboot;
            }
        }

        public static bool StorageOptimization
        {
            get
            {
                return _toggle.StorageOptimization;
            }
        }

        public static bool UpdateImagePageFileSetting
        {
            get
            {
                return _toggle.UpdateImagePageFileSetting;
            }
        }

        public static bool VdiHalfHourGranularity
        {
            get
            {
                return _toggle.VdiHalfHourGranularity;
            }
        }

        public static bool McsPushImageInformationToBroker
        {
            get
            {
                return _toggle.McsPushImageInformationToBroker;
            }
        }


        private static IFeatureToggle _toggle = new FeatureToggle();
    }
}
