using Xunit;

// The app's services keep their files in Config/ beside the test assembly and several are
// singletons, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
