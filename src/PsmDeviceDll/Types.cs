namespace PsmDeviceDll
{
    /// <summary>
    /// Command codes that a client sends first on a connection; the service dispatches on them.
    /// 0 is no command: a connection that closes before its request reads as 0.
    /// </summary>
    public enum Type
    {
        StartService = 1,
        KillService,
        EncryptDirectory,
        CreatePackage,
        ExtractPackage,
        PickFile,
        CompileMetadata,
        ListDevices,
        WaitForDevice,
        Install,
        Uninstall,
        Launch,
        LaunchUnity,
        LaunchDev,
        Kill,
        ListApplications,
        GetDeviceSeed,
        GetDeviceFile,
        DelDeviceFile,
        SetAppExeKey,
        ExistAppExeKey,
        GetPsmAppStatus,
        RequestEndPsmApp,
        ResponseEndPsmApp,
        GetErrStr,
        GetLog,
        ClearLog,
        Version,
        AgentVersion,
        DebugFwd,
        GetPubKey,
        GetPubKeyQA,
        GetHostKdbg,
        GetTargetKdbg,
        GetTargetKdbgQA,
    }

    public static class ConstCommand
    {
        public const int SCE_OK = 0;
    }

    /// <summary>
    /// Key types; DEVELOPER is the application key, every other type takes the QA generators.
    /// </summary>
    public enum ScePsmKeyType
    {
        Application = 0,
        DEVELOPER = Application,
        SWQA,
    }

    public enum ScePsmDrmKpubUploadState
    {
        NEW_REGIST = 0,
        DELTA,
    }
}
