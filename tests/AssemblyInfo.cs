using Xunit;

// The core keeps its configuration, logger and state in statics: tests run one after another.
[assembly: CollectionBehavior (DisableTestParallelization = true)]
