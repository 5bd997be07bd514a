using Xunit;

// The library keeps static state (session, scan settings, registry).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
