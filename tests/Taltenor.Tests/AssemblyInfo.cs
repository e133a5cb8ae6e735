// The tests share one server stand-in and its state, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
