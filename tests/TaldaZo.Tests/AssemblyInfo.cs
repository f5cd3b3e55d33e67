using Xunit;

// The library keeps process-wide state (the plug-in list, the font pool, the on-screen keyboard),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
