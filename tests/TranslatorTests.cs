/*
 * Exercises Translator through its public members: disposal, finalization without Dispose,
 * arithmetic, nested user functions and error reporting. Each evaluating test owns one translator
 * in a using block. The error test checks code, message and remaining text together through
 * AssertError.
 */
using System;
using System.Threading;
using TELLERA.Math.Cx;
using Xunit;

public class TranslatorTests
{
    [Fact]
    public void DisposeTwice()
    {
        Translator translator = new Translator();
        translator.AddUserFunction("f", arg => arg);
        translator.Dispose();
        // A second Dispose must return without throwing.
        translator.Dispose();
    }

    [Fact]
    public void FinalizerFreesTheFunctionHandles()
    {
        WeakReference function = null;
        // A thread of its own leaves no stale reference on this stack for Mono's conservative GC.
        Thread thread = new Thread(() =>
        {
            // Capturing calls makes a delegate of its own; one that captures nothing is cached.
            int calls = 0;
            UserFunction identity = arg => { calls++; return arg; };
            new Translator().AddUserFunction("f", identity);
            function = new WeakReference(identity);
        });
        thread.Start();
        thread.Join();
        // Several collect-and-finalize rounds let the finalizer run, then let what it released be
        // collected on a later pass.
        for (int i = 0; i < 3; i++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        // The delegate stays alive, and the test fails, if the undisposed translator still roots
        // it after finalization.
        Assert.False(function.IsAlive);
    }

    [Fact]
    public void CalcFollowsPrecedenceUnaryMinusAndImaginarySuffix()
    {
        using (Translator translator = new Translator())
        {
            // (1+2i)(3-i) = 3-i+6i-2i² = 5+5i; 2/(1-i) = 2(1+i)/2 = 1+i; the spaced formula gives
            // -1.5+0.5i+i, so multiplication binds before addition and a unary minus may follow a
            // binary one.
            TCALC product = translator.Calc("(1+2i)*(3-i)");
            Assert.Equal(5, product.real);
            Assert.Equal(5, product.imag);
            TCALC quotient = translator.Calc("2/(1-i)");
            Assert.Equal(1, quotient.real);
            Assert.Equal(1, quotient.imag);
            TCALC mixed = translator.Calc(" -1.5 + 2 * 0.25i - -i ");
            Assert.Equal(-1.5, mixed.real);
            Assert.Equal(1.5, mixed.imag);
        }
    }

    [Fact]
    public void UserFunctionsNest()
    {
        using (Translator translator = new Translator())
        {
            translator.AddUserFunction("conj", arg => new TCALC { real = arg.real, imag = -arg.imag });
            translator.AddUserFunction("twice", arg => new TCALC { real = 2 * arg.real, imag = 2 * arg.imag });
            // conj(3+4i) is 3-4i, twice makes 6-8i, plus 1 gives 7-8i.
            TCALC result = translator.Calc("twice(conj(3+4i)) + 1");
            Assert.Equal(7, result.real);
            Assert.Equal(-8, result.imag);
        }
    }

    [Fact]
    public void FormulaErrorsCarryCodeAndPosition()
    {
        using (Translator translator = new Translator())
        {
            // The expected position is the unparsed rest of the formula where evaluation stopped,
            // empty when the input ran out.
            AssertError(translator, "", 1, "");
            AssertError(translator, "1+*2", 1, "*2");
            AssertError(translator, "(1+2", 2, "");
            AssertError(translator, "2#3", 1, "#3");
            AssertError(translator, "1 + foo(1)", 3, "foo(1)");
            // A failed evaluation leaves the translator usable.
            Assert.Equal(3, translator.Calc("1+2").real);
        }
    }

    private static void AssertError(Translator translator, string formula, int code, string position)
    {
        TranslatorException e = Assert.Throws<TranslatorException>(() => translator.Calc(formula));
        Assert.Equal(code, e.GetErrorCode());
        Assert.Equal(position, e.GetErrorPosition());
        Assert.Equal(new[] { "Syntax error", "')' expected", "Unknown function" }[code - 1], e.Message);
    }
}
