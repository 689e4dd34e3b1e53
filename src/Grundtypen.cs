/*
 * Shared enumerations and a callback delegate used across the WinTorravo namespace.
 */
namespace WinTorravo
{
    public enum Schalter { Aus = 0, An = 1, Auto = 2 }
    public enum Deckelmodus { Windows = 1, Verzoegert = 2, Weiterlaufen = 3 }

    public delegate void Rueckmeldung(string text, int art, bool fertig);
}
