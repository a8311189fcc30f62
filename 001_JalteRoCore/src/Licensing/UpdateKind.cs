namespace JalteRo.Core.Licensing;

/// <summary>The outcome of an update check.</summary>
public enum UpdateKind { UpToDate, UpdateAvailable, NotLoggedIn, CouldNotCheck }
