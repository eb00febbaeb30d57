using Xunit;
namespace Zaldatix.Guncelleyici.Testler
{
    public class Deneme { [Fact] public void Bos() { Assert.Equal("EBOİN", Kurulum.UygulamaAdi); } }
}
