using Xunit;

// SecureSettings, ApiClientOptions and VpnConnection are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
