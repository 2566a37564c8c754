// The tests share process-wide state (DRASAZA_DATA_DIR, the theme, Windows Forms): run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
