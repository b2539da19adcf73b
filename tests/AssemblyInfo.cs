using Xunit;

// Tests share static settings of the program (the program data folder) and fixed board ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
