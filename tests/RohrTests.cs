/*
 * Tests the line-based JSON protocol on the service pipe. It covers encoding one request per line,
 * reading a line under a time limit, and FrageSicher, which answers with an error dictionary
 * instead of throwing. A fake server under the pipe's name plays a silent, a garbled and a correct
 * service. Answers are read through Text, Bool and Ok, which also accept null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using WinTorravo;
using Xunit;

namespace WinTorravo.Tests
{
    public class RohrTests
    {
        [Fact]
        public void ZeileHinUndZurueck()
        {
            var s = new MemoryStream();
            var d = new Dictionary<string, object> { { "befehl", "konfig.schreiben" }, { "text", "{\n  \"a\": \"Grüße\"\n}" }, { "an", true } };
            // Kodiere must escape the newlines inside the text value, so the whole request is one
            // line ending in exactly one newline.
            Rohr.SchreibeZeile(s, Rohr.Kodiere(d));
            Assert.Single(Array.FindAll(s.ToArray(), b => b == '\n'));
            s.Position = 0;
            // The decoded text, including its non-ASCII letters and newlines, must match the
            // original exactly.
            var zurueck = Rohr.Dekodiere(Rohr.LiesZeile(s, 1000));
            Assert.Equal(d["text"], Rohr.Text(zurueck, "text"));
            Assert.True(Rohr.Bool(zurueck, "an"));
        }

        // Ohne Dienst, mit einem schweigenden und einem Unsinn redenden: nie eine Ausnahme, stets rechtzeitig.
        [Fact]
        public void FrageSicherOhneBrauchbarenDienst()
        {
            var uhr = Stopwatch.StartNew();
            // With no server on the pipe, the answer is not ok, names the service as unreachable,
            // and arrives well within 3 seconds.
            var a = Rohr.FrageSicher("ping", null, 1500);
            Assert.False(Rohr.Ok(a));
            Assert.Equal("Dienst nicht erreichbar", Rohr.Text(a, "text"));
            Assert.True(uhr.ElapsedMilliseconds < 3000);

            string gehoert = null;
            // The fake service reads the request and then stays silent past the 800 ms limit, so
            // the answer is a timeout. The captured line shows that the command was still sent.
            Assert.Equal("Zeitüberschreitung", Frage(s => { gehoert = Rohr.LiesZeile(s, 2000); Thread.Sleep(1500); }, 800));
            Assert.Equal("touch.set", Rohr.Text(Rohr.Dekodiere(gehoert), "befehl"));
            // A reply that is not JSON, or a JSON object without the answer fields, is reported as
            // no answer. A proper answer built with Antwort(true, null) gives an empty text.
            Assert.Equal("Dienst antwortet nicht", Frage(s => { Rohr.LiesZeile(s, 2000); Rohr.SchreibeZeile(s, "<html>"); }, 2000));
            Assert.Equal("Dienst antwortet nicht", Frage(s => { Rohr.LiesZeile(s, 2000); Rohr.SchreibeZeile(s, "{\"x\":1}"); }, 2000));
            Assert.Equal("", Frage(s => { Rohr.LiesZeile(s, 2000); Rohr.SchreibeZeile(s, Rohr.Kodiere(Rohr.Antwort(true, null))); }, 2000));
        }

        // Ein Dienst zum Schein unter dem Namen der Pipe; liefert den Text der Antwort.
        static string Frage(Action<Stream> dienst, int ms)
        {
            // One server instance per call. Disposing it at the end frees the name for the next
            // fake service.
            using (var server = new NamedPipeServerStream(Rohr.NAME, PipeDirection.InOut, 1))
            {
                // IOException is swallowed because the client may close the pipe while the fake
                // service is still reading or writing.
                var t = new Thread(() => { try { server.WaitForConnection(); dienst(server); } catch (IOException) { } });
                t.Start();
                var uhr = Stopwatch.StartNew();
                var a = Rohr.FrageSicher("touch.set", new Dictionary<string, object> { { "an", true } }, ms);
                // Each call must return within its own limit plus one second.
                Assert.True(uhr.ElapsedMilliseconds < ms + 1000);
                t.Join();
                return Rohr.Text(a, "text");
            }
        }

        // Was der Dienst mit Dekodiere(LiesZeile(...)) als nicht lesbar abweist.
        [Fact]
        public void UnbrauchbareZeilen()
        {
            // Null, empty, non-JSON, an array and a bare string all decode to null; only a JSON
            // object is accepted.
            foreach (string z in new[] { null, "", "kein json", "[1,2]", "\"text\"" })
                Assert.Null(Rohr.Dekodiere(z));

            // A line of 5 MB is refused with null.
            var lang = new MemoryStream(Encoding.ASCII.GetBytes(new string('a', 5 * 1024 * 1024) + "\n"));
            Assert.Null(Rohr.LiesZeile(lang, 5000));
            // An empty stream gives the empty string. Text without a trailing newline is still
            // returned when the stream ends.
            Assert.Equal("", Rohr.LiesZeile(new MemoryStream(), 1000));
            Assert.Equal("{\"ok\":true}", Rohr.LiesZeile(new MemoryStream(Encoding.UTF8.GetBytes("{\"ok\":true}")), 1000));

            // No data is ever written to this anonymous pipe, so LiesZeile must give up with null
            // after about 300 ms instead of blocking.
            using (var aus = new AnonymousPipeServerStream(PipeDirection.Out))
            using (var ein = new AnonymousPipeClientStream(PipeDirection.In, aus.ClientSafePipeHandle))
            {
                var uhr = Stopwatch.StartNew();
                Assert.Null(Rohr.LiesZeile(ein, 300));
                Assert.InRange(uhr.ElapsedMilliseconds, 250, 2000);
            }
            // Text and Ok both accept a null answer.
            Assert.Equal("", Rohr.Text(null, "text"));
            Assert.False(Rohr.Ok(null));
        }
    }
}
