using Xunit;

// The tests share the installed sample package and the FDI runtime's licence switch.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
