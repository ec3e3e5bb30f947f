// The clients these tests start share process-wide state (the log, the native stand-ins), so the
// test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
