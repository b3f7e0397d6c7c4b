using Xunit;

// The stand-in's form-file folder is one setting for the process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
