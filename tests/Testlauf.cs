using System;
using System.IO;
using Xunit;

// Die Tests teilen sich Prozessumgebung (die Zustandsdatei des Stellvertreters), Konfigurationsordner
// und die Anzeige von Xvfb: nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinTorravo.Tests
{
    // Die Windows-Programme des Stellvertreters in stubs/: Mono findet sie auf PATH, File.Exists nur im
    // Arbeitsordner, weil SpecialFolder.System hier "" ist. So wie der Startbefehl des README.
    static class Stellvertreter
    {
        public static void Programme()
        {
            // The stubs folder sits four levels above the test output folder.
            string ordner = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            Environment.CurrentDirectory = ordner;
            string pfad = Environment.GetEnvironmentVariable("PATH") ?? "";
            // The folder is prepended only once, so repeated calls do not grow PATH. On Unix the
            // separator is ":".
            if (!pfad.StartsWith(ordner + ":")) Environment.SetEnvironmentVariable("PATH", ordner + ":" + pfad);
        }
    }
}
