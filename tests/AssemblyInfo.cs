// The engine stand-in is static state: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
