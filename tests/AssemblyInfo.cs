using Xunit;

// Tests share static settings of the program (the program data folder, the board address and port offset).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
