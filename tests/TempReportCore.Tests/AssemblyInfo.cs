using Xunit;

// The tests share the Database file, the registry and the gateways' ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
