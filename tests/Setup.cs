using Xunit;

// O plugin guarda estado por processo (portas, links): um teste por vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
