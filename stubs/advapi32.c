/* Stand-in for Windows' advapi32.dll, built as libadvapi32.so: this host has no access tokens, so
 * a token is never opened. */
int OpenProcessToken(void *process, unsigned access, void **token)
{
    (void)process; (void)access;
    if (token) *token = 0;
    return 0;
}
