// The tests share one database, fixed ports and process-wide settings: they run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
