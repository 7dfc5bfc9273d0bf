using Xunit;

// The tests share the board simulator, the stand-in's pipe, the settings and the injected types.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
