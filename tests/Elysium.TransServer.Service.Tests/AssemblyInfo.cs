using Xunit;

// Tests share environment variables and the machine's process list, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
