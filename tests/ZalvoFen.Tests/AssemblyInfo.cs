using Xunit;

// The accounting engine caches account ids in a static dictionary, one chart per process as in the
// program; each test builds its own database, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
