/*
 * Checks the rules that need no UI, using fixed inputs: command-line parsing and clamping, license
 * tiers and the config paths they gate, spelling alphabets, building device-model names, hotkey
 * parsing, and the update manifest's signature, canonical text, download address and version
 * decision. Each test calls static members directly and compares exact strings or numbers.
 * Changing a message or a limit in those classes therefore breaks these assertions. The only
 * shared pieces are the host list and the manifest builder. The builder produces one fixed
 * manifest, and the caller supplies the signature fragment.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace WinTorravo.Tests
{
    // Die Regeln, die ohne Oberfläche gelten: Aufruf, Lizenzstufe, Buchstabiertafeln,
    // Tastenkürzel und die Prüfung des Update-Manifests.
    public class GrundregelnTests
    {
        [Fact]
        public void AufrufBegrenztSeineSchalter()
        {
            // Out-of-range values are clamped, not rejected. Ring 250 becomes 100, report level 9
            // becomes 4, and scale 12 becomes GROESSTE_SKALIERUNG. An unreadable date leaves
            // Zuletzt at DateTime.MinValue. Without a mode switch the mode is tray.
            Aufruf a = Aufruf.Lies(new[] { "-ring", "250", "-meldung", "9", "-skalierung", "12", "-zuletzt", "gestern" });
            Assert.Equal(100, a.Ring);
            Assert.Equal(4, a.Meldung);
            Assert.Equal(Aufruf.GROESSTE_SKALIERUNG, a.Skalierung);
            Assert.Equal(DateTime.MinValue, a.Zuletzt);
            Assert.Equal("tray", a.Modus);
            // On the low side, ring 0 is raised to 1, a negative report level becomes 0, and scale
            // 0 stays 0. The switch -update-pruefen selects the mode of the same name without its
            // dash.
            a = Aufruf.Lies(new[] { "-ring", "0", "-meldung", "-3", "-skalierung", "0", "-update-pruefen", "m.json" });
            Assert.Equal(1, a.Ring);
            Assert.Equal(0, a.Meldung);
            Assert.Equal(0, a.Skalierung);
            Assert.Equal("update-pruefen", a.Modus);
        }

        [Fact]
        public void LizenzstufeOrdnetPfadeUndStufenZu()
        {
            // An unknown edition name falls back to the free tier. Matching ignores surrounding
            // spaces and letter case.
            Assert.Equal(Lizenzstufe.FREI, Lizenzstufe.Lies("gold"));
            Assert.Equal(Lizenzstufe.PROFESSIONAL, Lizenzstufe.Lies(" Pro "));
            // A path under power maps to the feature energie. A path with no gated feature maps to
            // the empty string.
            Assert.Equal("energie", Lizenzstufe.FunktionZuPfad("power.lidMinutes"));
            Assert.Equal("", Lizenzstufe.FunktionZuPfad("language"));
            // The registered tier does not unlock energie but does unlock touch. A feature name
            // the table does not know counts as free even on the free tier.
            Assert.False(Lizenzstufe.Frei("energie", Lizenzstufe.REGISTRIERT));
            Assert.True(Lizenzstufe.Frei("touch", Lizenzstufe.REGISTRIERT));
            Assert.True(Lizenzstufe.Frei("unbekannt", Lizenzstufe.FREI));
        }

        [Fact]
        public void BuchstabiertMitDenEingebautenTafeln()
        {
            // The space in the input produces no word. The hyphen is spelled as its own word, set
            // off by a slash on each side.
            Assert.Equal("Alfa Bravo Charlie / Strich / Delta", Buchstabiertafeln.Buchstabiert("ab c-d", "nato"));
            // In table de, each of ä and ß is spelled as a single word.
            Assert.Equal("Ärger Anton Eszett", Buchstabiertafeln.Buchstabiert("äaß", "de"));
            // Umlaut, den die Tafel nicht kennt; unbekannte Tafel: NATO
            Assert.Equal("Oscar Umlaut", Buchstabiertafeln.Buchstabiert("ö", "gibtesnicht"));
            // The five-letter input gets a slash before the fifth word. This exact grouping is
            // pinned here, so changing how din5009 separates words means updating this
            // expectation.
            Assert.Equal("Aachen Berlin Chemnitz Düsseldorf / Essen", Buchstabiertafeln.Buchstabiert("ABCDE", "din5009"));
        }

        [Fact]
        public void ModellnamenAusDenEingebautenRegeln()
        {
            // Lade(null) runs first so that Bilde works from the built-in rules only.
            Modellnamen.Lade(null);
            var lenovo = new Dictionary<string, string> { { "SystemManufacturer", "LENOVO" },
                { "SystemProductName", "20XWCTO1WW" }, { "SystemVersion", "ThinkPad T14 Gen 2i" } };
            // A maker written in capitals is shown properly cased and is followed by the version
            // string. The product code does not appear in the result.
            Assert.Equal("Lenovo ThinkPad T14 Gen 2i", Modellnamen.Bilde(lenovo).Anzeige);
            var hp = new Dictionary<string, string> { { "SystemManufacturer", "HP" }, { "SystemProductName", "HP EliteBook 840 G8 Notebook PC" } };
            // A product name that already starts with the maker is not prefixed a second time, and
            // the trailing generic words are dropped.
            Assert.Equal("HP EliteBook 840 G8", Modellnamen.Bilde(hp).Anzeige);
            var vm = new Dictionary<string, string> { { "SystemManufacturer", "VMware, Inc." }, { "SystemProductName", "VMware Virtual Platform" } };
            // A virtual-machine platform is reduced to a short VM label instead of its full
            // product name.
            Assert.Equal("VMware-VM", Modellnamen.Bilde(vm).Anzeige);
            // OhneZusatz strips a legal-form suffix such as GmbH from a company name.
            Assert.Equal("Beispiel", Modellnamen.OhneZusatz("Beispiel GmbH"));
        }

        [Fact]
        public void TastenkuerzelLiestUndZeigt()
        {
            uint mod, taste;
            // Lies splits a hotkey into modifier flags and a key code and returns false when it
            // cannot. For F12 the expected key code is 0x7B.
            Assert.True(Tastenkuerzel.Lies("Ctrl+Alt+F12", out mod, out taste));
            Assert.Equal(0x7Bu, taste);
            // Anzeige accepts lowercase input and shows modifiers with their German labels, so
            // ctrl becomes Strg.
            Assert.Equal("Strg+Alt+F12", Tastenkuerzel.Anzeige("ctrl+alt+f12"));
            Assert.False(Tastenkuerzel.Lies("S", out mod, out taste));      // ohne Zusatztaste
            // F25 is not a recognised function key, so parsing fails.
            Assert.False(Tastenkuerzel.Lies("Ctrl+F25", out mod, out taste));
            // For a key name the parser rejects, Anzeige returns the empty string instead of
            // failing.
            Assert.Equal("", Tastenkuerzel.Anzeige("Ctrl+Pause"));
        }

        /// <summary>
        /// Host allow-list shared by all manifest tests. Download addresses must point at one of
        /// these hosts.
        /// </summary>
        static readonly string[] RECHNER = { "updates.example.org" };

        /// <summary>
        /// Builds a manifest that is complete except for its signature. The argument is inserted
        /// just before the closing brace, so a non-empty one must begin with a comma.
        /// </summary>
        static string Manifest(string signatur)
        {
            return "{\"schema\":1,\"product\":\"Win-TorraVo\",\"channel\":\"stable\",\"version\":\"2.0.0.0\","
                + "\"msi\":\"https://updates.example.org/a.msi\",\"size\":10,\"sha256\":\"" + new string('a', 64) + "\","
                + "\"published\":\"2026-01-01T00:00:00Z\"" + signatur + "}";
        }

        [Fact]
        public void ManifestWirdOhneGueltigeSignaturAbgelehnt()
        {
            string fehler;
            // Each case below has exactly one fault. Lies returns null, and fehler names that
            // fault.
            Assert.Null(WinTorravo.Manifest.Lies(Manifest(""), "stable", RECHNER, out fehler));
            Assert.Equal("Manifest ohne Signatur", fehler);
            Assert.Null(WinTorravo.Manifest.Lies(Manifest(",\"signature\":{\"alg\":\"HS256\",\"keyId\":\"update-2026\",\"value\":\"AA==\"}"), "stable", RECHNER, out fehler));
            Assert.Equal("Signaturverfahren nicht erlaubt: HS256", fehler);
            Assert.Null(WinTorravo.Manifest.Lies(Manifest(",\"signature\":{\"alg\":\"RS256\",\"keyId\":\"fremd\",\"value\":\"AA==\"}"), "stable", RECHNER, out fehler));
            Assert.Equal("Signaturschlüssel unbekannt: fremd", fehler);
            // mit dem Platzhalter als Schlüssel wird jedes Manifest abgelehnt
            Assert.Null(WinTorravo.Manifest.Lies(Manifest(",\"signature\":{\"alg\":\"RS256\",\"keyId\":\"update-2026\",\"value\":\"AA==\"}"), "stable", RECHNER, out fehler));
            // Here the algorithm and the key id are both accepted, so the rejection comes from
            // checking the value. Only the presence of a reason is asserted, not its wording.
            Assert.NotEqual("", fehler);
        }

        [Fact]
        public void ManifestKanonischAdresseUndEntscheidung()
        {
            // Kanonisch flattens nested dictionaries into dotted keys and sorts them, so a.x comes
            // before b. It joins key=value lines with newlines, leaves out the signature entry,
            // and writes booleans in lowercase.
            var d = new Dictionary<string, object> { { "b", 2 }, { "a", new Dictionary<string, object> { { "x", true } } }, { "signature", "weg" } };
            Assert.Equal("a.x=true\nb=2", WinTorravo.Manifest.Kanonisch(d));
            string grund;
            // Only the https address on a listed host with no explicit port passes. Plain http,
            // another host, or port 8443 are each refused; the http case's reason is checked.
            Assert.True(WinTorravo.Manifest.AdresseErlaubt("https://updates.example.org/a.msi", RECHNER, ".msi", out grund));
            Assert.False(WinTorravo.Manifest.AdresseErlaubt("http://updates.example.org/a.msi", RECHNER, ".msi", out grund));
            Assert.Equal("nur https erlaubt", grund);
            Assert.False(WinTorravo.Manifest.AdresseErlaubt("https://anders.example.org/a.msi", RECHNER, ".msi", out grund));
            Assert.False(WinTorravo.Manifest.AdresseErlaubt("https://updates.example.org:8443/a.msi", RECHNER, ".msi", out grund));

            // With rollout at 50 percent, an older installed version gets neuer in ring 10 but is
            // held back as ring in ring 80. An equal version is aktuell. A third argument later
            // than the publication time makes the manifest veraltet.
            var m = new Manifest { Version = new Version(2, 0, 0, 0), Veroeffentlicht = new DateTime(2026, 1, 1), RolloutProzent = 50 };
            Assert.Equal("neuer", WinTorravo.Manifest.Entscheide(m, new Version(1, 0, 0, 0), DateTime.MinValue, 10));
            Assert.Equal("ring", WinTorravo.Manifest.Entscheide(m, new Version(1, 0, 0, 0), DateTime.MinValue, 80));
            Assert.Equal("aktuell", WinTorravo.Manifest.Entscheide(m, new Version(2, 0, 0, 0), DateTime.MinValue, 10));
            Assert.Equal("veraltet", WinTorravo.Manifest.Entscheide(m, new Version(1, 0, 0, 0), new DateTime(2026, 2, 1), 10));
        }
    }
}
