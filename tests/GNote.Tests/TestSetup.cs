// Windows created by the tests need one thread at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
