using Xunit;

// The tests start servers, sockets and timers on the shared thread pool; run one test class at a time so that
// one class's waits cannot starve another's callbacks.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
