/* Working replacement for the modulation library (mod_* in h2_api.dll) of the signal generator. */
#include "h2_stub.h"

void mod_forget(device *d)
{
    d->mod = 0;
}
