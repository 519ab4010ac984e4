namespace JalnoBex.Client.Core;

/// <summary>How a job or one of its documents ended; its name is what History records.</summary>
public enum JobOutcome { Printed, Partial, Failed, Cancelled, Refused, Ignored }

/// <summary>How a file reached the client: opened by the user, found in Downloads, or named by a link.</summary>
public enum JobOrigin { Opened, Watched, Link }

/// <summary>What <see cref="PrintDispatcher.Enqueue" /> did with a file.</summary>
public enum EnqueueResult { Queued, Duplicate, Busy, Skipped }

/// <summary>What one check of a pending download found.</summary>
public enum Readiness { Waiting, Ready, Gone, TimedOut }
