using WinTorravo;
using Xunit;

namespace WinTorravo.Tests
{
    public class AufrufTests
    {
        [Fact]
        public void SchalterWerdenBegrenzt()
        {
            Aufruf a = Aufruf.Lies(new[] { "-ring", "250", "-meldung", "9", "-skalierung", "12", "-zuletzt", "gestern" });
            Assert.Equal(100, a.Ring);
            Assert.Equal(4, a.Meldung);
            Assert.Equal(Aufruf.GROESSTE_SKALIERUNG, a.Skalierung);
            Assert.Equal(System.DateTime.MinValue, a.Zuletzt);
            Assert.Equal("tray", a.Modus);
        }
    }
}
