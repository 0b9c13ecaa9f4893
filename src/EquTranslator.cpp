// The native engine behind NativeMethods: reads and evaluates a formula of complex numbers in one pass.
// Strings are UTF-16 (char16_t), as the managed side marshals them.
#include <charconv>
#include <complex>
#include <string>
#include <string_view>
#include <utility>
#include <vector>

struct TCALC
{
    double real;
    double imag;
};

typedef void (*ErrorHandler)(int errCode, const char16_t* message, const char16_t* errPosition);
typedef TCALC (*UserFunction)(TCALC arg);
typedef std::complex<double> Cx;

// A formula error: its code and where in the formula it lies.
struct Fault
{
    int code;
    const char16_t* at;
};

static const char16_t* const Messages[] = {u"Syntax error", u"')' expected", u"Unknown function"};

static bool IsDigit(char16_t c) { return c >= u'0' && c <= u'9'; }

static bool IsLetter(char16_t c) { return (c >= u'a' && c <= u'z') || (c >= u'A' && c <= u'Z') || c == u'_'; }

class EquTranslator
{
public:
    ErrorHandler onError = nullptr;

    // Name pointers as the caller gave them; their buffers belong to the caller.
    std::vector<std::pair<const char16_t*, UserFunction>> functions;

    TCALC Calc(const char16_t* formula)
    {
        Fault fault{0, nullptr};
        Cx value;
        try
        {
            p = formula;
            value = Sum();
            if (*Skip())
                throw Fault{1, p};
        }
        catch (const Fault& f)
        {
            fault = f;
        }
        // Outside the catch block: the callback throws a managed exception through this frame.
        if (fault.code != 0)
        {
            onError(fault.code, Messages[fault.code - 1], fault.at);
            return TCALC{0, 0};
        }
        return TCALC{value.real(), value.imag()};
    }

private:
    const char16_t* p = nullptr;

    const char16_t* Skip()
    {
        while (*p == u' ')
            ++p;
        return p;
    }

    // sum := product (('+' | '-') product)*
    Cx Sum()
    {
        Cx value = Product();
        for (char16_t op = *Skip(); op == u'+' || op == u'-'; op = *Skip())
        {
            ++p;
            Cx right = Product();
            value = op == u'+' ? value + right : value - right;
        }
        return value;
    }

    // product := unary (('*' | '/') unary)*
    Cx Product()
    {
        Cx value = Unary();
        for (char16_t op = *Skip(); op == u'*' || op == u'/'; op = *Skip())
        {
            ++p;
            Cx right = Unary();
            value = op == u'*' ? value * right : value / right;
        }
        return value;
    }

    // unary := '-' unary | number ['i'] | 'i' | name '(' sum ')' | '(' sum ')'
    Cx Unary()
    {
        char16_t c = *Skip();
        if (c == u'-')
        {
            ++p;
            return -Unary();
        }
        if (c == u'(')
        {
            ++p;
            return Closed(Sum());
        }
        if (IsDigit(c))
            return Number();
        if (IsLetter(c))
        {
            const char16_t* name = p;
            while (IsLetter(*p) || IsDigit(*p))
                ++p;
            std::u16string_view text(name, p - name);
            if (*Skip() != u'(')
            {
                if (text == u"i")
                    return Cx(0, 1);
                throw Fault{1, name};
            }
            UserFunction fnc = Find(text);
            if (fnc == nullptr)
                throw Fault{3, name};
            ++p;
            Cx arg = Closed(Sum());
            TCALC result = fnc(TCALC{arg.real(), arg.imag()});
            return Cx(result.real, result.imag);
        }
        throw Fault{1, p};
    }

    Cx Closed(Cx value)
    {
        if (*Skip() != u')')
            throw Fault{2, p};
        ++p;
        return value;
    }

    // digits ['.' digits], read as ASCII so that no locale changes it; an 'i' right after makes it imaginary.
    Cx Number()
    {
        std::string text;
        while (IsDigit(*p))
            text += char(*p++);
        if (*p == u'.' && IsDigit(p[1]))
        {
            text += char(*p++);
            while (IsDigit(*p))
                text += char(*p++);
        }
        double value = 0;
        std::from_chars(text.data(), text.data() + text.size(), value);
        if (*p == u'i')
        {
            ++p;
            return Cx(0, value);
        }
        return Cx(value, 0);
    }

    UserFunction Find(std::u16string_view name) const
    {
        for (const auto& entry : functions)
        {
            if (name == entry.first)
                return entry.second;
        }
        return nullptr;
    }
};

extern "C"
{
    EquTranslator* create() { return new EquTranslator(); }

    void destruct(EquTranslator* equ) { equ->~EquTranslator(); }

    void release(EquTranslator* equ) { ::operator delete(equ); }

    void setErrorHandler(EquTranslator* equ, ErrorHandler errorHandler) { equ->onError = errorHandler; }

    void addUserFunction(EquTranslator* equ, const char16_t* name, UserFunction fnc) { equ->functions.emplace_back(name, fnc); }

    TCALC calc(EquTranslator* equ, const char16_t* formula) { return equ->Calc(formula); }
}
