using Xunit;

// The engine stand-in is static (one player loop), so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
