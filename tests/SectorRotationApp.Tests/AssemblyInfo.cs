using Xunit;

// Tests point process-wide environment variables (local app data, service addresses) at what
// they start, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
