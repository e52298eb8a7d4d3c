namespace TotalScreenCatcher;

/// <summary>
/// NotStarted: neither trial nor licence yet, so the terms must be accepted first.
/// </summary>
internal enum LicenseKind { NotStarted, Trial, Licensed, TrialExpired, ClockBackInvalid, Invalid, Expired, UnsupportedVersion, LocalStateInvalid, LocalStateUnavailable }
