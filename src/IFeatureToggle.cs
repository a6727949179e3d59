using System.CodeDom.Compiler;

namespace Obrotro.MetaInstaller
{
    [GeneratedCode("FeatureTableGenerator", "1.0.0.0")]
    interface IFeatureToggle
    {
        bool ActBackupRestoreUi { get; }

        bool ActScheduledBackups { get; }

        bool AdvancedWorkspaceResiliency { get; }

        bool AdvancedWorkspaceResiliencyVda { get; }

        bool AdvancedWorkspaceResiliencyVersion2 { get; }

        bool AgentManagedAadJoinAndDeviceEnroll { get; }

        bool AnyScope { get; }

        bool AppCentricTroubleshooting { get; }

        bool ApplicationDashboard { get; }

        bool ApplicationGroups { get; }

        bool ApplicationLaunchFailureTracking { get; }

        bool ApplicationMonitorData { get; }

        bool ApplicationProbing { get; }

        bool appopdataingestion { get; }

        bool AppProtection { get; }

        bool AppUsagePrediction { get; }

        bool AppVSingleAdminHttpStreaming { get; }

        bool AppZoneData { get; }

        bool AsbUsingManagedIdentity { get; }

        bool AsbUsingManagedIdentityBroker { get; }

        bool AutomatedApplicationPackageDiscovery { get; }

        bool AutoReconnectBreakdown { get; }

        bool AutoscaleDesktopGroupUsageMetrics { get; }

        bool AutoscaleLogOffReminder { get; }

        bool AutoscaleMinIdleUntaggedPercent { get; }

        bool AutoscaleParallelPowerActionQueuing { get; }

        bool AutoTagRules { get; }

        bool AWSCustomPropertiesValidation { get; }

        bool AWSInstanceHibernation { get; }

        bool AwsMultiQueueRateLimiter { get; }

        bool AWSOnDemandProvisioning { get; }

        bool AWSPluginCloudDDC { get; }

        bool AwsPluginEnabled { get; }

        bool AwsPluginMCSPowerManaged { get; }

        bool AwsRetryOnInvalidParameterValueEnabled { get; }

        bool AwsWorkspaceCloudPluginEnabled { get; }

        bool AzureADJoinedMode { get; }

        bool AzureADLogonVda { get; }

        bool AzureADSecurityGroupSupport { get; }

        bool AzureCustomPropertiesValidation { get; }

        bool AzureDeployDiskFromMachineProfile { get; }

        bool AzureDeployNICFromMachineProfile { get; }

        bool AzureEnableHibernatedVMPropertyUpdate { get; }

        bool AzureEnableHibernation { get; }

        bool AzureEnableIntuneAutoEnrollment { get; }

        bool AzureGermany { get; }

        bool AzureOptimizedDiskUpload { get; }

        bool AzureResourceGraphDisabled { get; }

        bool AzureRMPlugin { get; }

        bool AzureRmPluginEnabled { get; }

        bool AzureRmPluginMafBasedSingleAppDomain { get; }

        bool AzureRmPluginOnly { get; }

        bool AzureSharedSubscriptionImageGallery { get; }

        bool AzureSharedTenantImageGallery { get; }

        bool AzureSubStreamDiskUpload { get; }

        bool AzureSupportsBackupVmConfiguration { get; }

        bool AzureSupportsDataDisk { get; }

        bool AzureUseAzureResourceManagerSdk { get; }

        bool AzureUseExtendedMachineProfileParameters { get; }

        bool BlockCredentialForwarding { get; }

        bool BrokerKeepListeningOnDBFailure { get; }

        bool BulkCcMachineApisAreEnabled { get; }

        bool BulkCcUserApisAreEnabled { get; }

        bool CasEventsDirectToSplunk { get; }

        bool CatalogShowImageUpdateStatus { get; }

        bool CbpProxyWebSocketRebalancingConnector { get; }

        bool CbpProxyWebSocketRebalancingVda { get; }

        bool CcsRestEndpoint { get; }

        bool CheckSiteStateBeforeUpgradePoi { get; }

        bool ObrotroAnalyticsClipboardDataCollection { get; }

        bool ObrotroManagedObjects { get; }

        bool CLICSUseRestApi { get; }

        bool CloudFeatureOverride { get; }

        bool CloudHostedMachines { get; }

        bool CloudProvisioningOptimizations { get; }

        bool CloudVdaRegistration { get; }

        bool CloudXmlAutoImport { get; }

        bool CombinedProvisioningAndPowerManagement { get; }

        bool ConfigLoggingDBPurge { get; }

        bool ConfigSyncFailure { get; }

        bool ConfigurationLogging { get; }

        bool ConfigurationLoggingCloud { get; }

        bool ConnectorLhcPowerManagement { get; }

        bool ConnectorLhcPowerManagementRebootSchedule { get; }

        bool ConnectorStateReport { get; }

        bool CPSpecificAdminRoleConfig { get; }

        bool CtxUviDisabled { get; }

        bool CustomReporting { get; }

        bool CustomRole { get; }

        bool CVADCSPSupport { get; }

        bool DAExclusiveAccess { get; }

        bool DatabaseOutageStopsBackgroundWork { get; }

        bool DatabaseSuspendResume { get; }

        bool DDCAclCheck { get; }

        bool DefaultReuseMachinesWithoutShutdownInOutage { get; }

        bool DelayedPowerOnLaunch { get; }

        bool DelegatedAdminProviderCaching { get; }

        bool DelegatedAdminViaRest { get; }

        bool DelegatedXmlTrust { get; }

        bool DeliveryGroupResourceLeasing { get; }

        bool DesktopExperiencePooledVDI { get; }

        bool DesktopGroupVerticalLoadBalancing { get; }

        bool DesktopProbing { get; }

        bool DesktopStudioSplunk { get; }

        bool DesktopUsage { get; }

        bool dirdynamicsessionrecording { get; }

        bool directordaasdashboard { get; }

        bool DirectorDaasSupport { get; }

        bool directorlatencyandrttfromwmi { get; }

        bool DirectorLogonMetrics { get; }

        bool directornmascloudintegration { get; }

        bool DirectorOnpremTelemetry { get; }

        bool DirectorProbeSummaryChart { get; }

        bool DirectorUniversalClaims { get; }

        bool dirprobesummary { get; }

        bool dirrealtimetriagelatencyfromwmi { get; }

        bool DirRealTimeTriageTab { get; }

        bool dirsessionrecordingsdetails { get; }

        bool DirTopologyMap { get; }

        bool DisableExpiredLicenseLogonMessage { get; }

        bool DisableFmaTelemetry { get; }

        bool DisableLicenseActivationService { get; }

        bool DisableLicenseEnforcement { get; }

        bool DisableLicenseLogonMessage { get; }

        bool DisableLicensingTelemetry { get; }

        bool DisableNFRLicenseLogonMessage { get; }

        bool DisableProductTelemetry { get; }

        bool DisableReadReplicaUsage { get; }

        bool DiskUtilization { get; }

        bool DistributedTracingSendAllStartEventsToSplunk { get; }

        bool DistributedTracingSendFlaggedEventsToSplunk { get; }

        bool DistributedTracingSendIsmEventsToSplunk { get; }

        bool DistributedTracingSendNewStartEventsToSplunk { get; }

        bool DistributedTracingSendStopEventsToSplunk { get; }

        bool DistributedTracingSendToCasEventHub { get; }

        bool DistributedTracingSendToNewRelic { get; }

        bool DistributedTracingTrackAllUserAndKernelTime { get; }

        bool EditAWSMachineProfile { get; }

        bool editmachinecatalognicchange { get; }

        bool EnableCCAuthCircuitBreaker { get; }

        bool EnablePersistPrepVMInstructionDisk { get; }

        bool EnumCacheTableSelection { get; }

        bool EnumerateAppResultsCache { get; }

        bool EnumerateAppResultsCacheVerbose { get; }

        bool externalservicedetails { get; }

        bool FastRegistration { get; }

        bool FeatureTelemetry { get; }

        bool FilterCsvExport { get; }

        bool FilterUserOptionIsDefault { get; }

        bool FlexAppPackagePublishing { get; }

        bool FmaDAAdminGroupSync { get; }

        bool FmaDAAdminSync { get; }

        bool FmaDaCloudDirector { get; }

        bool FmaDACustomRoles { get; }

        bool FmaDARbacScopeChoices { get; }

        bool FmaServiceReaping { get; }

        bool GcpPluginEnabled { get; }

        bool GcpPluginListExternalCmeks { get; }

        bool GcpPluginLogToSplunk { get; }

        bool GcpPluginVmHardwareUpdateOptimization { get; }

        bool GetPluginPerZone { get; }

        bool GPOLogonDurationBreakdown { get; }

        bool GpuMonitoring { get; }

        bool GroupPolicyDatabase { get; }

        bool GroupPolicyPolicySets { get; }

        bool GroupPolicySimulation { get; }

        bool HclFilterOutUnverifiedPlugin { get; }

        bool HclPluginPreferenceExecuteOnCloudDdc { get; }

        bool HclPluginVerification { get; }

        bool HclSplunkLoggingEnabled { get; }

        bool HdxInsightIntegration { get; }

        bool HideAzureChina { get; }

        bool HideAzureRMWriteBackCache { get; }

        bool HideCreateConnectionToolsOption { get; }

        bool HideExistingMachinesPrepared { get; }

        bool HideHybridUseBenefit { get; }

        bool HidePhysicalMachines { get; }

        bool HidePvd { get; }

        bool HidePvs { get; }

        bool HistoricalMonitorData { get; }

        bool HostConnectionCredentialExposure { get; }

        bool HostServiceImagesApi { get; }

        bool HypervisorHealth { get; }

        bool HypervisorHealthDisable { get; }

        bool HypervisorServiceCallbacksSplunkLoggingEnabled { get; }

        bool HypervisorZoneHealth { get; }

        bool IBMCloudPluginEnabled { get; }

        bool IncludedSmartAccessFilterMatchAll { get; }

        bool IndependentSchemaUpgrade { get; }

        bool infrastructureanalytics { get; }

        bool interactivesessionbreakdown { get; }

        bool IntuneMetadata { get; }

        bool IsViaAGBasedOnTagSource { get; }

        bool JSActivityManager { get; }

        bool JSFilters { get; }

        bool JSFiltersServer { get; }

        bool JSTrends2 { get; }

        bool JSUserDetails { get; }

        bool LinuxVDAShadowing { get; }

        bool LocalAppLaunch { get; }

        bool LocalHostCache { get; }

        bool LocalHostCacheNotification { get; }

        bool LogOffDisconnectedSessions { get; }

        bool LogOnPerformanceV2 { get; }

        bool LSErrorsPoi { get; }

        bool MachineConsoleAccess { get; }

        bool machineconsolidation { get; }

        bool MachineRegistrationEventsCaching { get; }

        bool ManagedAnonymous { get; }

        bool ManagedDiskPreview { get; }

        bool McsAwsBatchingForRateLimiting { get; }

        bool MCSAWSPreflightCheck { get; }

        bool MCSAWSUseBatchingReadVolumeService { get; }

        bool MCSAzureEditProperties { get; }

        bool MCSAzureEditWBC { get; }

        bool McsAzureProvisioningNGSHttpMessageHandler { get; }

        bool McsAzureProvisioningThroughConnector { get; }

        bool McsAzureProvisioningUseHttpClientFactory { get; }

        bool McsAzureSupportMultipleNetworkInterfaces { get; }

        bool McsAzureUpdateExistingVm { get; }

        bool McsBasedMachineManagerLongPolling { get; }

        bool McsBasedMachineManagerPowerActionCompletionMgr { get; }

        bool McsBasedMachineManagerPowerStateEvents { get; }

        bool McsDeleteAadDevices { get; }

        bool McsGcpProvisioningThroughConnector { get; }

        bool McsHybridAadJoinIntuneSupport { get; }

        bool McsHybridAadJoinSupport { get; }

        bool McsHybridAadJoinSupportUpdateCertViaCC { get; }

        bool MCSImagePreparing { get; }

        bool McsMachineCapabilitiesQuerySupport { get; }

        bool McsMoveVMDiskSupport { get; }

        bool MCSParallelizeBatchMachineProvisioning { get; }

        bool McsProvVMEnableRetrieveAccountInBulk { get; }

        bool McsPureAadJoinSupport { get; }

        bool McsPVSProvScheme { get; }

        bool McsRemovePendingDiskSupport { get; }

        bool McsRemoveVmTask { get; }

        bool McsSplunkLoggingEnabled { get; }

        bool McsTaskDecoupleNewProvScheme { get; }

        bool McsTaskNewImageVersion { get; }

        bool McsTaskNewProvSchemeAWSMachineManagerFactory { get; }

        bool McsTaskNewProvSchemeAzureRmFactory { get; }

        bool McsTaskNewProvSchemeGcpPluginFactory { get; }

        bool McsTaskNewProvSchemeMicrosoftPSFactory { get; }

        bool McsTaskNewProvSchemeThirdParty { get; }

        bool McsTaskNewProvSchemeVmwareFactory { get; }

        bool McsTaskNewProvSchemeXenFactory { get; }

        bool McsTaskNewProvVMAWSMachineManagerFactory { get; }

        bool McsTaskNewProvVMAzureRmFactory { get; }

        bool McsTaskNewProvVMGcpPluginFactory { get; }

        bool McsTaskNewProvVMMicrosoftPSFactory { get; }

        bool McsTaskNewProvVMThirdParty { get; }

        bool McsTaskNewProvVMVmwareFactory { get; }

        bool McsTaskNewProvVMXenFactory { get; }

        bool McsTaskRemoveImageDefinition { get; }

        bool McsTaskRemoveImageVersion { get; }

        bool McsTaskSetProvSchemeImage { get; }

        bool McsUpdateProvSchemeTaskAWSMachineManagerFactory { get; }

        bool McsUpdateProvSchemeTaskAzureRmFactory { get; }

        bool McsUpdateProvSchemeTaskGcpPluginFactory { get; }

        bool McsUpdateProvSchemeTaskMicrosoftPSFactory { get; }

        bool McsUpdateProvSchemeTaskThirdParty { get; }

        bool McsUpdateProvSchemeTaskVmwareFactory { get; }

        bool McsUpdateProvSchemeTaskXenFactory { get; }

        bool MisconfigurationCheck { get; }

        bool MisconfiguredZoneBasedTagRestrictions { get; }

        bool MissingVirtualMachineReporting { get; }

        bool monitormicroservice { get; }

        bool MonitorPublishedDesktopNameProcessing { get; }

        bool MoonshotPluginEnabled { get; }

        bool MsixIsolationGroups { get; }

        bool MsixPackagePublishing { get; }

        bool MultiGeo { get; }

        bool MultipleRebootSchedule { get; }

        bool MultiSessionApplications { get; }

        bool MultiSessionDesktops { get; }

        bool MultiSessionRandomPersistentCatalog { get; }

        bool MultiTenantSite { get; }

        bool MultiTypeLicensing { get; }

        bool NewRelicSendAllLogs { get; }

        bool NewRelicSendSplunkLogs { get; }

        bool NFuseAppDataBulkLookup { get; }

        bool NgsProxyForPlugins { get; }

        bool NutanixAhvXiPluginEnabled { get; }

        bool OciPluginEnabled { get; }

        bool odatav4webapi { get; }

        bool OneMonthMonitorDataRetention { get; }

        bool OneTimeCatalogRebootSchedule { get; }

        bool opdataingestion { get; }

        bool OptimizeDirectorApiCalls { get; }

        bool OrchAddMachinesWithAccountSid { get; }

        bool OrchDefaultRequiredResponseFields { get; }

        bool OrchestrationShowJobDetail { get; }

        bool OrchSetManageAndMonitor { get; }

        bool OrchVMWareResetProvVMDisk { get; }

        bool PeakAutoscaleAssignedPowerOnIdleTimeout { get; }

        bool performanceanalytics { get; }

        bool PerformanceAnalyticsDataSanctity { get; }

        bool PollingV2 { get; }

        bool ProactiveNotifications { get; }

        bool ProactiveNotificationsV2 { get; }

        bool ProactiveNotificationsV3 { get; }

        bool ProbeRepetition { get; }

        bool ProfileLoadBreakdown { get; }

        bool ProfileManagement { get; }

        bool ProjectedAutoscaleMachineQuerySupport { get; }

        bool ProvisioningPluginServiceEnabled { get; }

        bool PublishedContent { get; }

        bool PublishPackagedApplicationsAtLogon { get; }

        bool PvsMachineMetrics { get; }

        bool rdsautoscaling { get; }

        bool RDSLicenseCheck { get; }

        bool RDSLicensingHealthDirector { get; }

        bool RebootScheduleAdditionalOptions { get; }

        bool RebootScheduleFrequencyOnce { get; }

        bool RefreshCCAuthCacheAsynchronously { get; }

        bool RegistrationErrors { get; }

        bool RegistrationFailureSinBin { get; }

        bool RegistrationWebhook { get; }

        bool RemoteHclBatchMcsPowerActionCallbacks { get; }

        bool RemoteHclBatchPowerActions { get; }

        bool RemoteHclBatchPowerStates { get; }

        bool RemoteHclConcurrentCalls { get; }

        bool RemoteHclProvider { get; }

        bool RemoteHclProviderBroker { get; }

        bool RemotePC { get; }

        bool RemoteVmwareSDKOnly { get; }

        bool RemoveFMADAInMemoryCache { get; }

        bool RenderJSCapacityManagement { get; }

        bool RenderJSFailures { get; }

        bool RenderJSPanel { get; }

        bool RendezvousConnection { get; }

        bool RendezvousConnectionV2 { get; }

        bool ResourceUtilization { get; }

        bool RestrictPermissionsForPowerManagement { get; }

        bool RestrictToTag { get; }

        bool RetrieveHypervisorOrphanedResource { get; }

        bool SCOMNotifications { get; }

        bool ScopableTags { get; }

        bool SdkApplyMaxDop { get; }

        bool SendAzureMachineRegistrationToCas { get; }

        bool SendBatchUniversalLicensingEvents { get; }

        bool SendLicenseLogonMessage { get; }

        bool SendLongRunningSessionsToCas { get; }

        bool SendUniversalLicensingEvents { get; }

        bool SendUserIdentityInPrepare { get; }

        bool ServerCoreSupport { get; }

        bool ServiceControlViaRest { get; }

        bool SessionHistoryMetrics { get; }

        bool SessionRecordingControl { get; }

        bool ShowAnyScope { get; }

        bool ShowDetailedProvisioningErrorMessage { get; }

        bool SingleAppPerSession { get; }

        bool SingleSessionApplications { get; }

        bool SingleSessionDesktops { get; }

        bool SingleUserMode { get; }

        bool SkywayOrchestrationAPI { get; }

        bool SleepCapabilityEnforcement { get; }

        bool SmartScaleMonitoring { get; }

        bool StaciConfiguration { get; }

        bool StartupMetrics { get; }

        bool StudioRetrieveOrphanedResources { get; }

        bool StudioVMwareMachineProfile { get; }

        bool StudioVMwarePVSMCSCatalog { get; }

        bool SyncConnectorlessZones { get; }

        bool SyncZonesToResourceLocations { get; }

        bool TrustServiceKeysCache { get; }

        bool TrustTokenRegistrations { get; }

        bool TurnOnSuspendedPrivateVdiAtPeak { get; }

        bool UnconfiguredMachinesLog { get; }

        bool UniversalClaims { get; }

        bool UniversalClaimsSync { get; }

        bool UniversalClaimsTenantContext { get; }

        bool Unknown { get; }

        bool UpdateInMemoryNameCacheFromDB { get; }

        bool UpdateNameCacheThrottle { get; }

        bool UseBrokersDesktopIcon { get; }

        bool UseConnectorStateForBrokering { get; }

        bool UseExistingIdentityPoolCreateCatalog { get; }

        bool UseNewEventsAPIForObrotroHypervisor { get; }

        bool UserNotify2SigningKeyRotation { get; }

        bool UserNotifyLogonComplete { get; }

        bool uxvdapayloaddataingestion { get; }

        bool VdaCommandBuffer { get; }

        bool VdaDataCollection { get; }

        bool VdaDataProcessInStreamingApp { get; }

        bool VdaDiagnosticsDataProcessing { get; }

        bool VdaFmaTrustKeyRegistration { get; }

        bool VerticalLoadBalancing { get; }

        bool VmwareCloudOnAwsEnabled { get; }

        bool VmwareCloudOnGcpEnabled { get; }

        bool VmwarePluginBrowseVmFolder { get; }

        bool VmwarePluginCloudDDC { get; }

        bool VmwarePluginMCSPowerManaged { get; }

        bool VmwarePluginSupportsDataDisk { get; }

        bool VusAdditionalComponents { get; }

        bool VusCustomerNetworkShare { get; }

        bool VusEndpoints { get; }

        bool VusExitOnError { get; }

        bool VusPaginatedMachineSync { get; }

        bool W365CloudPCPluginEnabled { get; }

        bool WebAzureProfilePropertiesOverride { get; }

        bool WebsocketsDirectCbp { get; }

        bool WebStudio { get; }

        bool WebStudioNonDomainJoinedMachines { get; }

        bool WebStudioShowHclPluginStatus { get; }

        bool WebStudioSupportGcpMachineProfile { get; }

        bool Win10EvdRegistration { get; }

        bool Win10VdiTag { get; }

        bool Windows365 { get; }

        bool XaXdCloudProxyInContainer { get; }

        bool XDSecurityAnalyticsActions { get; }

        bool XenServerKeepAlive { get; }

        bool XmlIDCredentialsWithPassword { get; }

        bool XmlTrustFromHeaderToken { get; }

        bool XmlTrustFromServiceKey { get; }

        bool ZonePreferenceFeature { get; }

        bool AppDisk { get; }

        bool AppDisksOnSCVMM { get; }

        bool AppDNA { get; }

        bool AppProtectionContextualAccess { get; }

        bool AppVSingleAdminShortcutEnumeration { get; }

        bool AwsCaptureInstanceProperties { get; }

        bool AzureClassicPlugin { get; }

        bool AzureCustomPropertiesCaseInsensitive { get; }

        bool AzureDisableTableStorage { get; }

        bool AzureEnableDiskTypeSelection { get; }

        bool AzureEnableIdentityDiskStorageType { get; }

        bool AzureEnablePersistVMWithMCSIO { get; }

        bool AzureEphemeralOsDiskTempDisk { get; }

        bool AzureImportJsonVMTemplate { get; }

        bool AzureManagedDisks { get; }

        bool AzureStorageTypeAtShutdown { get; }

        bool AzureTempDiskAsWriteBackCacheDisk { get; }

        bool AzureThrottlingDisabled { get; }

        bool CatalogTags { get; }

        bool CustomAzureResourceGroups { get; }

        bool DedicatedFullDiskClone { get; }

        bool LicenseConcurrency { get; }

        bool MCSAWSDirectStorageDownload { get; }

        bool MCSAWSDirectStorageUpload { get; }

        bool MCSAWSMachineProfile { get; }

        bool MCSAzureDedicatedHosts { get; }

        bool MCSBatchPowerActions { get; }

        bool MCSMasterImageNote { get; }

        bool MCSParallelizeBatchPowerActions { get; }

        bool RandomRemotePCCatalogs { get; }

        bool ScheduledNaturalReboot { get; }

        bool StorageOptimization { get; }

        bool UpdateImagePageFileSetting { get; }

        bool VdiHalfHourGranularity { get; }
        bool McsPushImageInformationToBroker { get; }
    }
}
