// Test-assembly settings: the network and engine singletons are shared, so tests run one at a time.
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
