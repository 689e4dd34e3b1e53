using Xunit;

// Die Tests teilen sich Prozessumgebung (die Zustandsdatei des Stellvertreters), Konfigurationsordner
// und die Anzeige von Xvfb: nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
