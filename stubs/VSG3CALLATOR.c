/* Stand-in for the vendor's native engine VSG3CALLATOR.dll, which can't be had here.
   It holds only SecurityFlag, the one import of CyleDor.Globals that the code calls:
   it keeps the code the licence check hands it. Built into libVSG3CALLATOR.so by src/CyleDor.csproj. */
#include <string.h>

static char security_code[256];

int SecurityFlag(const char *code)
{
    strncpy(security_code, code ? code : "", sizeof(security_code) - 1);
    return (int)strlen(security_code);
}
