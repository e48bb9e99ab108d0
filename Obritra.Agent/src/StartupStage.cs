namespace Obritra.Agent;

/// <summary>
/// The start-up steps that StartupDiagnostics records, in the order they normally happen.
/// </summary>
internal enum StartupStage
{
    ProcessStarted,
    ComWrappersReady,
    XamlStarting,
    DispatcherReady,
    AppConstructing,
    LanguageReady,
    AppXamlReady,
    ResourcesLoading,
    ResourcesReady,
    ActivationQuery,
    ActivationReceived,
    InstanceRegistering,
    InstanceRegistered,
    InstanceRedirecting,
    InstanceRedirected,
    WindowConstructing,
    WindowXamlLoading,
    WindowXamlReady,
    WindowChromeReady,
    WindowConstructed,
    WindowActivating,
    WindowActivated,
    ServiceConnecting,
    ServiceInitialized,
    ProcessExited,
    UnhandledError,
}
