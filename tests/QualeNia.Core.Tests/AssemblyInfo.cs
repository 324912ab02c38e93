// Tests change process-wide state (environment, the data folder), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
