/*
 * Declares a single enum of four named values: Allowed, Missing, Blocked and Unknown.
 */
namespace PcLink.Desktop;

internal enum FirewallState { Allowed, Missing, Blocked, Unknown }
