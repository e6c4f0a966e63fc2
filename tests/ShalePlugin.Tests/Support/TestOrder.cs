// Rhino's active document, the plug-in's singletons and the server address are process-wide, as in
// Rhino itself, so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
