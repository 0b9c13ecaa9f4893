/*
 * Builds one Translator for all arguments and registers conj before any formula runs. Each result
 * prints as a real and imaginary pair. A TranslatorException prints its code, message and
 * remaining text instead, so one bad formula does not stop the rest.
 */
using System;
using System.Globalization;
using TELLERA.Math.Cx;

// Evaluates each command-line argument as a formula, with conj(z) as a user function.
internal static class Program
{
    private static void Main(string[] args)
    {
        using (Translator translator = new Translator())
        {
            translator.AddUserFunction("conj", arg => new TCALC { real = arg.real, imag = -arg.imag });
            foreach (string formula in args)
            {
                try
                {
                    TCALC value = translator.Calc(formula);
                    // Invariant culture keeps the decimal point a period, so the comma separators
                    // stay unambiguous.
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} = ({1}, {2})", formula, value.real, value.imag));
                }
                catch (TranslatorException e)
                {
                    Console.WriteLine("{0}: error {1}: {2} at '{3}'", formula, e.GetErrorCode(), e.Message, e.GetErrorPosition());
                }
            }
        }
    }
}
