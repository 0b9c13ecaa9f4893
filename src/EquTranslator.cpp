// The native engine behind Module1.
#include <new>

typedef void (*ErrorHandler)(int errCode, const char16_t* message, const char16_t* errPosition);

class EquTranslator
{
public:
    ErrorHandler onError = nullptr;
};

extern "C"
{
    EquTranslator* create() { return new EquTranslator(); }

    void ol(EquTranslator* equ) { equ->~EquTranslator(); }

    void release(EquTranslator* equ) { ::operator delete(equ); }

    void setErrorHandler(EquTranslator* equ, ErrorHandler errorHandler) { equ->onError = errorHandler; }
}
