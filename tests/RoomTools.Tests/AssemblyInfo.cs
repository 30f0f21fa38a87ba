using Xunit;

// Harmony patches and the engine stand-in's registry are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
