using TELLERA.Math.Cx;
using Xunit;

public class TranslatorTests
{
    [Fact]
    public void DisposeTwice()
    {
        Translator translator = new Translator();
        translator.Dispose();
        translator.Dispose();
    }
}
